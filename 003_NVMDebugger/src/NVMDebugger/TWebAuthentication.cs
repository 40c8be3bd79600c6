/*
 * Keeps the web users loaded from authentication.xml and the live sessions, and issues, looks up
 * and expires session ids. UserListSessionId starts with baseAut slot entries, one per configured
 * user, which carry credentials and are skipped by expiry. Each successful login through
 * getSessionID appends a session after them, copying a matching entry's name, password and level.
 * Session ids are random nonzero 32-bit values compared as decimal strings. A one-second timer
 * from InitCheckSessID drops expired sessions, so list access is guarded by sessionLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Timers;
using System.Security.Cryptography;

namespace NVMDebugger
{
    public class TWebAuthentication
    {

        public long BaseSessionID = 2864434397;    //uint bigger than a signed int ELTELORWeb
        /// <summary>
        /// Number of slot entries at the front of UserListSessionId; entries at index baseAut or
        /// above are login sessions.
        /// </summary>
        public int baseAut=0;     //index to save the users with IP authenticated new on the UserList and UserListSessionId

        public List<User> UserList = new List<User>();
        public List<UserWithSessionID> UserListSessionId = new List<UserWithSessionID>();
        private readonly object sessionLock = new object();


        private System.Timers.Timer aTimer;

        private static readonly RandomNumberGenerator sessionRng = new RNGCryptoServiceProvider();

        /// <summary>
        /// Turns 4 random bytes into an unsigned 32-bit value (0 to 4294967295) kept in a long,
        /// retrying on 0 or on an id already listed. getSessionID calls it while holding
        /// sessionLock; Monitor locks are reentrant, so the nested lock in getIndexSessionID does
        /// not block.
        /// </summary>
        private long NewSessionID()
        {
            byte[] buf = new byte[4];
            long id;
            do
            {
                lock (sessionRng) sessionRng.GetBytes(buf);
                id = BitConverter.ToUInt32(buf, 0);
            } while (id == 0 || getIndexSessionID(id.ToString()) >= 0);
            return id;
        }

        public void InitCheckSessID()
        {
            //check sessionID
            aTimer = new System.Timers.Timer();

            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += new ElapsedEventHandler(CheckAndClearInactiveSessionID);

            // Set the Interval to 1 seconds (set on milliseconds 1000.).
            aTimer.Interval = 1000;
            // Elapsed fires on a thread-pool thread, which is why the handler takes sessionLock.
            aTimer.Enabled = true;
        }


        /// <summary>
        /// Matches name and password against any entry, slot or session. On a match it appends a
        /// new session with that entry's level and the current time, and returns the new id; it
        /// returns an empty string when nothing matches. Each successful call adds one more entry.
        /// </summary>
        public string getSessionID(string name, string Passwd)
        {
            int i = 0;
            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
                if (UserListSessionId[i].Name == name && UserListSessionId[i].Password == Passwd)  //find a user with the same name and password
                {
                    long newSessionID = NewSessionID();

                    UserWithSessionID tmp = new UserWithSessionID();
                    tmp.Name = name;
                    tmp.Password = Passwd;
                    tmp.Level = UserListSessionId[i].Level;
                    tmp.inactiveTime = DateTime.Now;
                    tmp.sSessionID = newSessionID;


                    UserListSessionId.Add(tmp);
                    return tmp.sSessionID.ToString();
                }
                i++;
            }

            return "";

        }

        public string getLevelBySessionID(string sessID)
        {
            int i = 0;
            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
                if (UserListSessionId[i].sSessionID.ToString() == sessID)
                {
                    
                    return UserListSessionId[i].Level;
                }
                i++;
            }

            // An unknown id gives an empty string, which getAccessLevel cannot parse and so turns
            // into -1.
            return "";
        }


        public bool checkSessionID(string sessID)
        {
            int i = 0;
            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
                if ( UserListSessionId[i].sSessionID.ToString() == sessID ) 
                {
                    return true;
                }
                i++;
            }

            return false;

        }

        /// <summary>
        /// Removes the entries with that id and returns true whether or not one was found.
        /// </summary>
        public bool removeSessionID(string sessID)
        {
            int i = 0;
            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
                if ( UserListSessionId[i].sSessionID.ToString() == sessID ) 
                {
                    UserListSessionId.Remove(UserListSessionId[i]);
                }
                i++;
            }

            return true;

        }



        /// <summary>
        /// Position of the first entry with the id, or -1; NewSessionID relies on -1 to know an id
        /// is free.
        /// </summary>
        public int getIndexSessionID(string sessID)
        {
            int i = 0;
            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
                if ( UserListSessionId[i].sSessionID.ToString() == sessID ) 
                {
                    return i;
                }
                i++;
            }

            return -1;

        }


        public class UserWithSessionID
        {
            public string Name;
            public string Password;
            public string Level;
            //----------
            public long sSessionID;

            /// <summary>
            /// Point from which expiry is measured; getSessionID sets it to the creation time.
            /// </summary>
            public DateTime inactiveTime;
        }


        /// <summary>
        /// Works in whole seconds and removes a session once now is more than 60 + 30 = 90 s past
        /// its inactiveTime; a session stamped at second 0 goes at the first tick at second 91 or
        /// later. Each tick removes at most one entry, so several expired sessions leave one per
        /// second.
        /// </summary>
        private void CheckAndClearInactiveSessionID(Object source, ElapsedEventArgs e)
        {
            int i = 0;
            long t0,t1;

            DateTime dt = DateTime.Now;

            DateTime inactiveTime=dt;

            lock (sessionLock)
            while (i < UserListSessionId.Count)
            {
              // Same as i >= baseAut: slot entries are never expired.
              if (i>(baseAut-1))  //do not remove users authenticated on BeforeRequest(webProxy.cs)
              {
                // If it's been over 90 seconds since the session was inactive, remove
                inactiveTime = UserListSessionId[i].inactiveTime;
                inactiveTime = inactiveTime.AddSeconds(60);
                
                t0= inactiveTime.Ticks / TimeSpan.TicksPerSecond;
                t1=dt.Ticks / TimeSpan.TicksPerSecond;
                
                if(t0+30<t1)
                {
                    if(i<UserListSessionId.Count) UserListSessionId.Remove(UserListSessionId[i]);
                    return;
                }
              }
              i++;
            }
        }

        [Serializable]
        public class User
        {
            public string Name;
            public string Password;
            public string Mail;
            public string Phone;
            public string Level;
            public int MaxSessionTime;
            public int Groups;

        }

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

        public void ReadAuthParams(string BaseDir)
        {

            // If loading fails, UserList keeps its current contents, and each of them still gets a
            // slot; calling this again adds further slots for the same users.
            LoadCfgFile(BaseDir + "\\..\\config\\authentication.xml");

            if (UserList == null)
            {

            }
            else
            {
                int i = 0;

                while (i < UserList.Count)
                {
                    AddUserSlot(UserList[i]);
                    i++;

                }
            }
        }

        /// <summary>Gives a configured or saved user its slot at baseAut in UserListSessionId, with a new session id.</summary>
        public void AddUserSlot(User user)
        {
            UserWithSessionID tmp = new UserWithSessionID();
            tmp.Name = user.Name;
            tmp.Password = user.Password;
            tmp.Level = user.Level;
            tmp.inactiveTime = new DateTime();

            tmp.sSessionID = NewSessionID();
            lock (sessionLock)
            UserListSessionId.Insert(baseAut, tmp);
            baseAut++;



        }


        /// <summary>
        /// Writes a UserList root with one User element per user, the shape LoadCfgFile reads back.
        /// Formatting is turned off inside each User so its fields sit on one line. With
        /// withPasswords false every Password is written empty; errors go to a message box and are
        /// not rethrown.
        /// </summary>
        public void saveCfgFile(string filename,List<TWebAuthentication.User> sUserList, bool withPasswords = true)
        {
            XmlTextWriter textWriter = null;
            int i = 0;
            try
            {

                if (File.Exists(filename))
                    File.Delete(filename);

                XmlAttributeOverrides xmlOverrides = new XmlAttributeOverrides();
                XmlAttributes attrs = new XmlAttributes();
                attrs.XmlRoot = new XmlRootAttribute("UserList");
                xmlOverrides.Add(typeof(System.Collections.Generic.List<User>), attrs);

                textWriter = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
                textWriter.Formatting = Formatting.Indented;
                textWriter.Indentation = 0;

                textWriter.WriteStartDocument();
                textWriter.WriteStartElement("UserList");
                while (i < sUserList.Count)
                {
                    textWriter.WriteStartElement("User");
                    textWriter.Formatting = Formatting.None;

                    textWriter.WriteElementString("Name", sUserList[i].Name);
                    textWriter.WriteElementString("Password", withPasswords ? sUserList[i].Password : "");
                    textWriter.WriteElementString("Mail", sUserList[i].Mail);
                    textWriter.WriteElementString("Phone", sUserList[i].Phone);
                    textWriter.WriteElementString("Level", sUserList[i].Level);
                    textWriter.WriteElementString("MaxSessionTime", sUserList[i].MaxSessionTime.ToString());
                    textWriter.WriteElementString("Groups", sUserList[i].Groups.ToString());

                    textWriter.WriteEndElement();

                    textWriter.Formatting = Formatting.Indented;
                    textWriter.Indentation = 0;
                    i++;
                }

                textWriter.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show("Serialize: " + e.Message);
            }
            finally
            {
                if (textWriter != null) textWriter.Close();

            }

        }

        /// <summary>
        /// Deserializes a List&lt;User&gt; whose root element is renamed UserList through attribute
        /// overrides. It returns 1 on success and 0 on any failure, which leaves UserList
        /// unchanged; the null XmlResolver keeps external resources from being fetched.
        /// </summary>
        private int LoadCfgFile(string filename)
        {
            int retVal = 0;
            XmlTextReader textReader = null;
            try
            {

                XmlAttributeOverrides xmlOverrides = new XmlAttributeOverrides();
                XmlAttributes attrs = new XmlAttributes();
                attrs.XmlRoot = new XmlRootAttribute("UserList");
                xmlOverrides.Add(typeof(System.Collections.Generic.List<User>), attrs);
                textReader = new XmlTextReader(filename);
                textReader.XmlResolver = null;
                XmlSerializer UserxmlSer = new XmlSerializer(typeof(System.Collections.Generic.List<User>), xmlOverrides);
                if (UserxmlSer.CanDeserialize(textReader) == true)
                {//check for old version
                    retVal = 1;
                    UserList = (List<User>)UserxmlSer.Deserialize(textReader);
                }
                else
                {
                    retVal = 0;
                }
            }
            catch (Exception /*e*/)
            {
                retVal = 0;   //not correct formated xml file or file not found 
            }
            finally
            {
                textReader.Close();
            }
            return retVal;
        }

    }
}
