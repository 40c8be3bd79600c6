/*
 * Data classes serialized as a test definition: the devices under test and the timed steps. The
 * ShouldSerialize methods make XmlSerializer leave out ParamI1 when it is 0 and Value when it is
 * NaN. The step image is excluded from the XML and stored as a separate file named in ValueS.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NVMDebugger
{
    public class Device
    {
        public string DeviceName;
        public string PkFileName;
        public int CanID;
        public string DeviceType;
        public bool VirtualDevice;
    }
    public class Step
    {
        public TActionType ActionType;

        public double StepDelay;

        public long Time;
        /// <summary>
        /// Whole seconds, truncated: Time 2300 gives 2.
        /// </summary>
        public long TimeSec { get { return Time / 1000; } }

        public int ParamI1;
        public bool ShouldSerializeParamI1() { return ParamI1 != 0; }

        public double Value = double.NaN;
        public bool ShouldSerializeValue() { return !double.IsNaN(Value); }

        public string ValueS;

        [XmlIgnore]
        public System.Drawing.Image MatchUI_Image;
    }


    public class TTestDefinition
    {
        public List<Step> TestStepList = new List<Step>();
        public List<Device> TestDeviceList = new List<Device>();

    }
}
