/*
 * Types that XmlSerializer maps to and from the template XML. Every value is kept as a string, and
 * the access filter parses VarAccess as an integer.
 */
using System.Xml.Serialization;
using System.Collections.Generic;

namespace GarneTra
{
    public class Template
    {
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
        public string VarAccess;
        public string VarRW;        
        public string VarVisibility;
        /// <summary>
        /// XmlArrayItem makes each list entry serialize as a VarEnum or VarGroup element inside the
        /// list element.
        /// </summary>
        [XmlArrayItem("VarEnum")]
        public List<string> VarEnumList = new List<string>();
        [XmlArrayItem("VarGroup")]
        public List<string> VarGroupList = new List<string>();
        public string VarConstant;
        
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
