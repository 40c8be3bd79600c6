/*
 * Produces, for one web session, an XML file that holds only what that session's user level may
 * see, and returns the file's bytes. ReadTempWeb picks one of two selections. For authentication,
 * it loads the full template into tempWeb, copies the variables whose access is within the user's
 * level into a fresh accessTempWeb, and serializes that. For user selection, TWebAuthentication
 * writes the users below the caller's level, plus the caller, with passwords blanked. Both paths
 * use one output file under BaseDir\..\config\temp, so each call overwrites the previous result.
 * The user level comes from getAccessLevel, which gives -1 for an unknown session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace NVMDebugger
{
    public class TManageTempleteweb
    {
        /// <summary>
        /// Full template from the last successful ReadFileTempWeb; it starts as an empty Template,
        /// so a failed read leaves the empty or previous template in place.
        /// </summary>
        private Template tempWeb = new Template();
        /// <summary>
        /// Filtered subset that saveCfgFile serializes as it stands; it only reflects the current
        /// session after the authentication path has recreated and refilled it.
        /// </summary>
        Template accessTempWeb;

        public byte[] ReadTempWeb(string filename, string BaseDir, string cFileName, string sessID, TWebAuthentication TMyWebAuth, TypeOfSelection sel)
        {
            
                // The temp directory is created first because the writers that produce the output
                // file need the folder to exist.
                string fileXmlReadOut=BaseDir+"\\..\\config\\temp";
                if (!Directory.Exists(fileXmlReadOut)) 
                    Directory.CreateDirectory(fileXmlReadOut);

                // One fixed file name is shared by all sessions and both selections; the bytes
                // returned are whatever the last write left there.
                fileXmlReadOut = BaseDir + "\\..\\config\\temp\\test.xml";


            switch (sel)
            {
                case TypeOfSelection.userslection:
                    {

                            copyAccessSelectedData(sessID, TMyWebAuth, fileXmlReadOut);

                        break;
                    }

                case TypeOfSelection.authentication:
                    {
                        int retVal = ReadFileTempWeb(filename);

                        // tempWeb only changes through deserialization, so it is null here only
                        // when that produced null; null tells the caller that no file was made.
                        if (tempWeb == null) return null;  //AppData.xml not correctly updated when compile,error 

                        // Recreated on each call so that variables selected for earlier sessions
                        // do not accumulate.
                        accessTempWeb = new Template();

                        copyAccessData(sessID, TMyWebAuth);

                        saveCfgFile(fileXmlReadOut);
                        break;
                    }
            }

            // Read back from disk on both paths; on the user-selection path the file was written
            // by TWebAuthentication.saveCfgFile.
            return File.ReadAllBytes(fileXmlReadOut);
        }


        /// <summary>
        /// Deletes any old file, then serializes accessTempWeb as UTF-8 XML indented by 4 spaces;
        /// an error is shown in a message box and rethrown, so ReadTempWeb does not go on to return
        /// the file's bytes.
        /// </summary>
        void saveCfgFile(string filename)
        {
            XmlTextWriter textWriter = null;

                    try
                    {

                        if (File.Exists(filename))
                            File.Delete(filename);

                        textWriter = new XmlTextWriter(filename, System.Text.Encoding.UTF8);
                        textWriter.Formatting = Formatting.Indented;
                        textWriter.Indentation = 4;

                        XmlSerializer UserxmlSer = new XmlSerializer(typeof(Template));
                        UserxmlSer.Serialize(textWriter, accessTempWeb);

                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show("Serialize: " + ex.Message);
                        throw;
                    }
                    finally
                    {
                        if (textWriter != null) textWriter.Close();

                    }
            


        }

        /// <summary>
        /// Scans the sessions for a matching id, then parses that entry's level string through
        /// getLevelBySessionID; it returns -1 when the id is unknown or the level is not an
        /// integer.
        /// </summary>
        public int getAccessLevel(string ssID, TWebAuthentication TMyWebAuth)
        {
            int i = 0;
            int level=-1;
            for (i=0;i<TMyWebAuth.UserListSessionId.Count;i++)
            {
                if (TMyWebAuth.UserListSessionId[i].sSessionID.ToString() == ssID) //only registreds users
                {
                    int intLevel;
                    if (Int32.TryParse(TMyWebAuth.getLevelBySessionID(TMyWebAuth.UserListSessionId[i].sSessionID.ToString()),out intLevel))
                        level = intLevel;
                    break;
                }

           }
           return level;
        }

        /// <summary>
        /// select data according user level. Create a tempory file with only data that this user can see
        /// </summary>
        /// <param name="ssID"></param>
        /// <param name="TMyWebAuth"></param>
        /// <param name="cPathName"></param>
        public void copyAccessSelectedData(string ssID, TWebAuthentication TMyWebAuth, string cPathName)
        {
            int i = 0;
            int level=-1;
            
            List<TWebAuthentication.User> sUserList = new List<TWebAuthentication.User>();        
            level = getAccessLevel(ssID, TMyWebAuth);
            // session is null for an unknown id; level is then -1, so only users whose level
            // parses below -1 pass the level test.
            TWebAuthentication.UserWithSessionID session = TMyWebAuth.UserListSessionId.Find(u => u.sSessionID.ToString() == ssID);

            //on assume que ce pointeur existe deja ou au premier appel 
            while (i < TMyWebAuth.UserList.Count)
            {

               int intLevel;

                if (Int32.TryParse(TMyWebAuth.UserList[i].Level, out intLevel))
                {
                    // Strictly below the caller's level, plus the caller's own entries by name:
                    // with level 3, users at 0, 1 and 2 are listed, while other users at level 3
                    // are left out; users with non-numeric levels are skipped, even the caller.
                    if (intLevel < level || (session != null && TMyWebAuth.UserList[i].Name == session.Name)) //only registreds users
                    {
                       sUserList.Add(TMyWebAuth.UserList[i]);
                    }
                }

              i++;
            }

            // false makes every Password element in the written file empty.
            TMyWebAuth.saveCfgFile(cPathName,sUserList,false);

        }


        /// <summary>
        /// Select the template variables that this user can see
        /// </summary>
        /// <param name="ssID"></param>
        /// <param name="TMyWebAuth"></param>
        public void copyAccessData(string ssID, TWebAuthentication TMyWebAuth)
        {
            int i = 0;
            int level = -1;

             
            level = getAccessLevel(ssID, TMyWebAuth);


            //on assume que ce pointeur existe deja ou au premier appel   
            
        
            while (i < tempWeb.VarList.Count)
            {

                    int intLevel;

                    if (Int32.TryParse(tempWeb.VarList[i].VarAccess, out intLevel))
                    {
                        // Inclusive, unlike the strict test for users: with level 2, variables
                        // with access 0, 1 or 2 are added, and variables whose access is not an
                        // integer are never added; the same Var objects are shared, not copied.
                        if (intLevel<=level) //only registreds users
                        {
                           accessTempWeb.VarList.Add(tempWeb.VarList[i]); 
                        }
                    }
            
                 i++;
            }

                   
        }

        /// <summary>
        /// Returns 1 when the file deserializes as a Template and 0 otherwise. A missing file or
        /// folder, bad XML and serializer errors are caught and leave tempWeb unchanged; a null
        /// XmlResolver keeps external resources from being fetched.
        /// </summary>
        private int ReadFileTempWeb(string filename)
        {
            int retVal = 0;

            XmlTextReader textReader = null;
            try
            {
                textReader = new XmlTextReader(filename);
                textReader.XmlResolver = null;

                XmlSerializer UserxmlSer = new XmlSerializer(typeof(Template));
                if (UserxmlSer.CanDeserialize(textReader) == true)
                {//check for old version
                    retVal = 1;
                    tempWeb = (Template)UserxmlSer.Deserialize(textReader);
                }
                else 
                {
                    retVal = 0; 
                }
                
            }
            catch (FileNotFoundException /*e*/)
            {
                retVal = 0;   //not correct formated xml file or file not found 
            }
            catch (DirectoryNotFoundException /*e*/)
            {
                retVal = 0;
            }
            catch (XmlException /*e*/)
            {
                retVal = 0;
            }
            catch (InvalidOperationException /*e*/)
            {
                retVal = 0;
            }
            finally
            {
                textReader.Close();
            }

            return retVal;

        }
        



        public enum TypeOfSelection
        {
            authentication=0,
            userslection=1
        }

    }

    /// <summary>
    /// Root of the template XML: application info plus the list of variables.
    /// </summary>
    public class Template
    {   //variables like CALTATRA
        public TAppInfo AppInfo = new TAppInfo();

        public List<Var> VarList = new List<Var>();


    }
    public class Var
    {
        public string VarName;
        public string VarCat;
        public string VarAddr;
        public string VarType;
        public string VarLabel;
        public string VarDescr;
        public string VarBitMask;
        public string VarShift;
        public string VarScale;
        public string VarOffset;
        public string VarDecimal;
        public string VarMax;
        public string VarMin;

        public string VarDefault;

        /// <summary>
        /// Parsed as an integer and compared with the session's user level in copyAccessData.
        /// </summary>
        public string VarAccess;
        public string VarRW;

        public string VarVisibility;
        public string VarConstant;

        /// <summary>
        /// Each list entry is written as a VarEnum element, and in VarGroupList below as a VarGroup
        /// element.
        /// </summary>
        [XmlArrayItem("VarEnum")]
        public List<string> VarEnumList = new List<string>();

        [XmlArrayItem("VarGroup")]
        public List<string> VarGroupList = new List<string>();

    }

    public class VarGroup
    {
        public string dVarGroup;
    }

    public class TAppInfo
    {
        public string AppName;
        public string AppDescr;
        public string AppID;
        public string AppVer;
        public string TemplateVer;
    }
}
