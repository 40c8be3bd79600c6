/*
 * Keeps a list of configured users loaded from an XML file, and a list of session entries that
 * hand out random numeric session IDs. ReadAuthParams must run first: it loads the users and gives
 * each one a permanent entry, and getSessionID only issues a new ID when a name and password match
 * an existing entry. Later calls check, look up the level of, or remove an ID by comparing its
 * decimal text. InitCheckSessID starts a one-second timer that drops issued sessions left idle too
 * long; because the timer and callers share the entry list, every access to it goes through
 * sessionLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Xml;
using System.Resources;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Timers;

using GarneTra;

namespace GarneTra
{
    public class TWebAuthentication
    {

        #region Main

        /// <summary>
        /// Also marks where issued sessions begin in UserListSessionId: entries at indexes below
        /// baseAut come from ReadAuthParams and are never expired by the timer.
        /// </summary>
        public int baseAut = 0;//number of user in UserList

        //Structure for Web Users
        public class WebUser
        {
            public string Name;
            public string Password;
            public string Mail;
            public string Phone;
            public string Level;
            public int MaxSessionTime;
            public int Groups;
            public int action;
        }
        /*
        Structure for Users
        */
        [Serializable]
        public class User
        {
            /// <summary>
            /// saveCfgFile writes these fields as child elements with the same names, and
            /// LoadCfgFile reads them back through XmlSerializer, so renaming a field changes the
            /// file format.
            /// </summary>
            public string Name;
            public string Password;
            public string Mail;
            public string Phone;
            public string Level;
            public int MaxSessionTime;
            public int Groups;

        }

        //List of Users
        public List<User> UserList = new List<User>();
        /// <summary>
        /// One session entry: the credentials it was issued for, the level copied from the matching
        /// entry, the numeric ID, and the time from which idleness is measured.
        /// </summary>
        public class UserWithSessionID
        {
          public string  Name;
          public string  Password;
          public string Level;
          public long  sSessionID;
          public DateTime  inactiveTime;

        }
        public List<UserWithSessionID> UserListSessionId = new List<UserWithSessionID>();
        /// <summary>
        /// Guards UserListSessionId against the timer callback, which runs on a thread-pool thread.
        /// The C# lock is reentrant on the same thread, so a method holding it can call
        /// getIndexSessionID, which takes it again.
        /// </summary>
        private readonly object sessionLock = new object();
        public long BaseSessionID = 2864434397;//0xAABBCCDD

        /// <summary>
        /// One static generator is shared by all instances.
        /// </summary>
        private static readonly RNGCryptoServiceProvider sessionRng = new RNGCryptoServiceProvider();

        //Create a random session ID that is not already in use
        private long NewSessionID()
        {
            byte[] bytes = new byte[8];
            long id;
            do
            {
                sessionRng.GetBytes(bytes);
                // Clearing the sign bit keeps IDs non-negative, so their decimal text has no minus
                // sign. Zero, and any ID already present in the list, is rejected and drawn again.
                id = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
            } while (id == 0 || getIndexSessionID(id.ToString()) >= 0);
            return id;
        }

        private System.Timers.Timer aTimer;
        /// <summary>
        /// The timer fires every 1000 ms and runs CheckAndClearInactiveSessionID on each tick.
        /// </summary>
        public void InitCheckSessID()
        {
            aTimer = new System.Timers.Timer();
            aTimer.Elapsed += new ElapsedEventHandler(CheckAndClearInactiveSessionID);
            aTimer.Interval = 1000;
            aTimer.Enabled = true;
        }


        //Get the session ID of the user with this username and password
        public string getSessionID(string name, string Passwd)
        {
            // Scans entries in list order and uses the first one whose name and password both
            // match, which is the configured entry when ReadAuthParams has run. A match appends a
            // new entry with a fresh ID and the current time, and returns that ID as decimal text;
            // no match returns an empty string. Each successful call adds one more entry.
            lock (sessionLock)
            for (int i = 0; i < UserListSessionId.Count; i++)
                if ((UserListSessionId[i].Name == name) && (UserListSessionId[i].Password == Passwd))
                {
                    //get a new random SessionID that is not in use
                    long sessionID = NewSessionID();

                    //add the session ID with the user in the list
                    UserWithSessionID user = new UserWithSessionID();
                    user.Name = name;
                    user.Password = Passwd;
                    user.Level = UserListSessionId[i].Level;
                    user.inactiveTime = DateTime.Now;
                    user.sSessionID = sessionID;
                    UserListSessionId.Add(user);

                    //return the SessionID
                    return user.sSessionID.ToString(); ;
                }

            return "";
        }

        //Get the level associated to a session ID
        public string getLevelBySessionID(string sessID)
        {
           
            // Returns the level of the first entry whose ID text equals sessID exactly (digits
            // only, with no padding or sign), or an empty string when no entry matches.
            lock (sessionLock)
            for (int i = 0; i < UserListSessionId.Count; i++)
             if (UserListSessionId[i].sSessionID.ToString() == sessID)
            {
               return UserListSessionId[i].Level;
             }
            return "";
        }
            

        //Check if this session ID is defined by a user
        public bool checkSessionID(string sessID)
        {
            // True when any entry, configured or issued, has this ID.
            lock (sessionLock)
            for (int i = 0; i < UserListSessionId.Count; i++)
                if (UserListSessionId[i].sSessionID.ToString() == sessID)
                {
                    return true;
                }

            return false;
        }

        //Remove a session ID from the list
        public bool removeSessionID(string sessID)
        {
            // Returns true whether or not an entry matched.
            lock (sessionLock)
            for (int i = 0; i < UserListSessionId.Count; i++)
                if (UserListSessionId[i].sSessionID.ToString() == sessID)
                {
                    UserListSessionId.Remove(UserListSessionId[i]);
                }
                       
            return true;
        }

        //Get the index of this session in UserListSessionId
        public int getIndexSessionID(string sessID)
        {
            // Returns the position of the first matching entry, or -1. NewSessionID uses this to
            // reject IDs already in use.
            lock (sessionLock)
            for (int i = 0; i < UserListSessionId.Count; i++)
                if (UserListSessionId[i].sSessionID.ToString() == sessID)
                { return i; }

            return -1;
        }

        //Check if the user session timout is over
        private void CheckAndClearInactiveSessionID(object source, ElapsedEventArgs e)
        {
            int i = 0;
            long timeOfInactivity1, timeOfInactivity2;
            DateTime t2 = DateTime.Now;
            DateTime t1 = t2;

            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
                // Configured entries sit at indexes 0 to baseAut-1 and are skipped, so only IDs
                // from getSessionID expire.
                if (i  > baseAut - 1) //Keep the session IDs of the configured users
                {
                    t1 = UserListSessionId[i].inactiveTime;
                    t1 = t1.AddSeconds(60);

                    timeOfInactivity1 = t1.Ticks / TimeSpan.TicksPerSecond;
                    timeOfInactivity2 = t2.Ticks / TimeSpan.TicksPerSecond;
                    // An entry expires once more than 90 seconds (60 plus 30) have passed since
                    // its inactiveTime, compared in whole seconds. For example, an entry stamped
                    // at second 1000 is removed on the first tick after second 1090.
                    if ((timeOfInactivity1 + 30) < timeOfInactivity2)
                    {
                        if (i < UserListSessionId.Count)
                            UserListSessionId.Remove(UserListSessionId[i]);
                       
                        // Returns after one removal, so each tick deletes at most one expired
                        // session; several sessions that expire together are cleared over
                        // consecutive ticks.
                        return;
                    }
                }
                i++;
            }
        }
       

        //Read the authentication parameters
        public void ReadAuthParams(string BaseDir)
        {
            // The path goes one directory up from BaseDir into a config folder, using backslash
            // separators. If loading fails, UserList keeps its previous contents, which start as
            // an empty list.
            LoadCfgFile(BaseDir + "\\..\\config\\authentication.xml");
    
            if (UserList == null) return;
            UserWithSessionID user;
            int i = 0;
            while (i<UserList.Count)
            {
              user = new UserWithSessionID();
              user.Name = UserList[i].Name;
              user.Password = UserList[i].Password;
              user.Level = UserList[i].Level;
              // The default DateTime lies far in the past, but the index check in
              // CheckAndClearInactiveSessionID keeps these entries from expiring.
              user.inactiveTime = new DateTime();
              user.sSessionID = NewSessionID();

             
              lock (sessionLock)
              UserListSessionId.Add(user);
              i++;
             // baseAut grows by one per configured user. A second call appends another set of
             // entries and raises it again.
             baseAut++;
           }

        }

        //Save the list of users in authentication.xml file
        public void saveCfgFile(string filename, List<User> sUserList, bool withPasswords = true)
        {
            // Writes the list by hand with XmlTextWriter; the element layout matches what
            // LoadCfgFile deserializes with its "UserList" root override.
            XmlTextWriter writer=null;
            int i = 0;

            try
            {
                // Any existing file is deleted before writing starts.
                if (File.Exists(filename))
                    File.Delete(filename);

                XmlAttributeOverrides xOver = new XmlAttributeOverrides();
                XmlAttributes attrs = new XmlAttributes();
                attrs.XmlRoot = new XmlRootAttribute("UserList");
                xOver.Add(typeof(List<User>), attrs);
                writer = new XmlTextWriter(filename, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                writer.Indentation = 0;

                writer.WriteStartDocument();
                writer.WriteStartElement("UserList");
                for (i=0;i<sUserList.Count;i++)
                {
                    writer.WriteStartElement("User");
                    // Formatting is switched to None inside each User element and back to Indented
                    // after it, so each user is written on one line with its child elements run
                    // together.
                    writer.Formatting = Formatting.None;
                    writer.WriteElementString("Name", sUserList[i].Name);
                    // When withPasswords is false, the Password element is still written, but
                    // empty.
                    writer.WriteElementString("Password", withPasswords ? sUserList[i].Password : "");
                    writer.WriteElementString("Mail", sUserList[i].Mail);
                    writer.WriteElementString("Phone", sUserList[i].Phone);
                    writer.WriteElementString("Level", sUserList[i].Level);
                    writer.WriteElementString("MaxSessionTime", sUserList[i].MaxSessionTime.ToString());
                    writer.WriteElementString("Groups", sUserList[i].Groups.ToString());
                    writer.WriteEndElement();
                    writer.Formatting = Formatting.Indented;
                    writer.Indentation = 0;

                }

                writer.Close();

            }
            catch (Exception e)
            {
                // Shows the error in a message box, then rethrows the original exception to the
                // caller; the finally block still closes the writer.
                MessageBox.Show("Serialize: "+e.Message);
                throw;
            }

            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        //Load and deserialize authentication.xml
        private int LoadCfgFile(string filename)
        {
            int val=0;
            XmlTextReader reader = null;
            try
            {
                XmlAttributeOverrides xOver = new XmlAttributeOverrides();
                XmlAttributes attrs = new XmlAttributes();
                attrs.XmlRoot = new XmlRootAttribute("UserList");
                xOver.Add(typeof(List<User>), attrs);
                reader = new XmlTextReader(filename);
                // A null resolver stops the reader from fetching external resources, such as DTDs,
                // that the file refers to.
                reader.XmlResolver = null;
                XmlSerializer serializer = new XmlSerializer(typeof(List<User>), xOver);
                // CanDeserialize checks that the root element is "UserList", and only then is
                // UserList replaced. The method returns 1 on success, and 0 if the root differs or
                // any exception occurs (for example a missing file or malformed XML); in the
                // failure cases UserList is left unchanged.
                if (serializer.CanDeserialize(reader))
                {
                    val = 1;
                    UserList = (List<User>)serializer.Deserialize(reader);
                    
                }
                else
                    val = 0;

             }
            catch (Exception)
           {
            val = 0;
            }
            finally
              {
	              reader.Close();
          }
            return val;
        }

    }
#endregion Main
}
