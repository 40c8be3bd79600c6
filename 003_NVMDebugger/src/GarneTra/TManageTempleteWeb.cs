/*
 * Builds the XML sent to a web session from a variable template or the user list, filtered by the
 * session's access level. ReadTempWeb writes the filtered result to config\temp\test.xml under the
 * parent of BaseDir and returns that file's bytes. The level comes from the session's entry in
 * TWebAuthentication.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GarneTra
{
    public class TManageTempleteweb
    {
        /// <summary>
        /// Full template loaded from disk; it keeps its previous contents when a read fails.
        /// </summary>
        private Template tempWeb = new Template();
        /// <summary>
        /// Filtered copy that is serialized; it is recreated before each authentication request.
        /// </summary>
        private Template accessTempWeb;

        
       
       /// <summary>
       /// Both branches write test.xml, which is then read back as the response bytes. Any other
       /// selection value returns whatever test.xml already holds.
       /// </summary>
       public byte[] ReadTempWeb (string filename, string BaseDir, string cFileName, string sessID, TWebAuthentication TMyWebAuth, TypeOfSelection sel)        
        {
            // The folder is created if missing so the writers below can create the file.
            string newPath = BaseDir + "\\..\\config\\temp";
            if(!System.IO.Directory.Exists(newPath))
                System.IO.Directory.CreateDirectory(newPath);
            newPath = BaseDir + "\\..\\config\\temp\\test.xml";
            
            switch (sel)
            {
                // invio di userselectList
                case TypeOfSelection.userslection:
                    copyAccessSelectedData(sessID, TMyWebAuth, newPath);
                    break;
                // invio di variables list filtrata  
                case TypeOfSelection.authentication:
                    // Only the variable list is filtered; AppInfo stays the new Template's empty
                    // default.
                    ReadFileTempWeb(filename);
                    if (tempWeb == null)
                        return null;
                    accessTempWeb = new Template();
                    copyAccessData(sessID, TMyWebAuth);
                    saveCfgFile(newPath);
                    break;
               
            };
            return System.IO.File.ReadAllBytes(newPath);
        }

       /// <summary>
       /// Replaces any existing file with indented UTF-8 XML, 4 spaces per level. On failure it
       /// shows the error and rethrows to the caller.
       /// </summary>
       private void saveCfgFile(string filename)
        {
            System.Xml.XmlTextWriter myWriter = null;
            try
            {
                if (System.IO.File.Exists(filename))
                    System.IO.File.Delete(filename);
                // Initiates a reference to the XmlTextWriter
                myWriter = new System.Xml.XmlTextWriter(filename, System.Text.Encoding.UTF8);

                // Sets the formatting
                myWriter.Formatting = System.Xml.Formatting.Indented;
                // Sets the indent level   
                myWriter.Indentation = 4;

                // Creates a new XmlSerializer
                System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(Template));
                // Does the serialization
                mySerializer.Serialize(myWriter, accessTempWeb);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Serialize: " + ex.Message);
                throw;
            }
            finally
            {
                if (myWriter != null)
                    myWriter.Close();
            }
        }
       /// <summary>
       /// Returns -1 when the session id is not found or its level does not parse as an integer;
       /// the first matching session wins.
       /// </summary>
       public int getAccessLevel(string ssID, TWebAuthentication TMyWebAuth)
        {
            int i, iiLevel;
            int sLevel = -1;

            for (i = 0; i < TMyWebAuth.UserListSessionId.Count; i++)
            {
                if (TMyWebAuth.UserListSessionId[i].sSessionID.ToString() == ssID)
                {
                    if (!int.TryParse(TMyWebAuth.getLevelBySessionID(TMyWebAuth.UserListSessionId[i].sSessionID.ToString()), out iiLevel))
                        break;
                    sLevel = iiLevel;
                    break;
                }
            }
            return sLevel;
        }
       /// <summary>
       /// Users whose level is strictly below the caller's are kept, plus the caller's own entry by
       /// name. For example, a caller at level 3 gets users at levels 0-2 and themselves. Users
       /// with a non-numeric level are skipped, including the caller.
       /// </summary>
       public void copyAccessSelectedData(string ssID, TWebAuthentication TMyWebAuth, string cPathName)
        {
            int i;
            int sLevel = -1;
            List<TWebAuthentication.User> templates = new List<TWebAuthentication.User>();
            
            sLevel = getAccessLevel(ssID, TMyWebAuth);
            TWebAuthentication.UserWithSessionID session = TMyWebAuth.UserListSessionId.Find(u => u.sSessionID.ToString() == ssID);

            int iiLevel;
            for (i = 0; i < TMyWebAuth.UserList.Count; i++)
            {
                if (int.TryParse(TMyWebAuth.UserList[i].Level, out iiLevel))
                {
                    if (iiLevel < sLevel || (session != null && TMyWebAuth.UserList[i].Name == session.Name))
                        templates.Add(TMyWebAuth.UserList[i]);
                }
            }
            TMyWebAuth.saveCfgFile(cPathName, templates, false);
        }
       /// <summary>
       /// Variables with access at or below the caller's level are appended to accessTempWeb. An
       /// unknown session gives -1, so only variables with access -1 or lower pass, and non-numeric
       /// access values are skipped.
       /// </summary>
       public void copyAccessData(string ssID, TWebAuthentication TMyWebAuth)
        {
            int i;
            int sLevel = -1;

            sLevel = getAccessLevel(ssID, TMyWebAuth);

            int iiAccess;
            for (i = 0; i < tempWeb.VarList.Count; i++)
            {
                if (int.TryParse(tempWeb.VarList[i].VarAccess, out iiAccess))
                {
                    if (iiAccess <= sLevel)
                        accessTempWeb.VarList.Add(tempWeb.VarList[i]);
                }
            }
        }
       /// <summary>
       /// Returns 1 when the file deserializes as a Template and 0 otherwise, including on any
       /// exception.
       /// </summary>
       private int ReadFileTempWeb(string filename)
       {
           int iRetVal = 0;
           System.Xml.XmlTextReader myReader = null;
           try
           {
               myReader = new System.Xml.XmlTextReader(filename);
               // With no resolver, external entities and DTDs in the file are not fetched.
               myReader.XmlResolver = null;
               System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(Template));
               if (mySerializer.CanDeserialize(myReader))
               {
                   iRetVal = 1;
                   tempWeb = (Template)mySerializer.Deserialize(myReader);
               }
               else
                   iRetVal = 0;

           }
           catch (Exception)
           {
               iRetVal = 0;
           }
           finally
           {
               myReader.Close();
           }
           return iRetVal;
       }
       /// <summary>
       /// Selects which list ReadTempWeb produces.
       /// </summary>
       public enum TypeOfSelection
        {
            authentication,
            userslection

        }
    }


}
