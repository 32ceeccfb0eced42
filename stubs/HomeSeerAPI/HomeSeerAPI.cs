// Stand-in for HomeSeer's API (namespaces HomeSeerAPI and HomeSeerAPI.CAPI): only the types and
// members that the plug-in calls, written from those calls. The stand-in HomeSeer program in
// stubs/HomeSeer implements the two interfaces.
using System.Drawing;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.VSVGPairs;

namespace HomeSeerAPI
{
    /// <summary>
    /// What the plug-in asks of HomeSeer itself.
    /// </summary>
    public interface IHSApplication
    {
        void WriteLog(string type, string message);
        string GetINISetting(string section, string key, string defaultValue, string fileName);
        void SaveINISetting(string section, string key, string value, string fileName);
        string GetOSVersion();
        string GetOSType();
        string Version();
        bool IsLicensed();
        bool IsRegistered();
        void RegisterPage(string page, string plugIn, string instance);
        int NewDeviceRef(string name);
        void SaveEventsDevices();
        object GetDeviceByRef(int dvRef);
        object GetDeviceEnumerator();
        void DeleteDevice(int dvRef);
        void SetDeviceString(int dvRef, string text, bool reset);
        void SetDeviceValueByRef(int dvRef, double value, bool trigger);
        void DeviceVSP_AddPair(int dvRef, VSPair pair);
        void DeviceVGP_AddPair(int dvRef, VGPair pair);
        void DeviceVGP_Clear(int dvRef, double value);
        CAPIControl CAPIGetSingleControl(int dvRef, bool singleRange, string label, bool matchCase, bool wholeLabel);
        void CAPIControlHandler(CAPIControl control);
        void WriteHTMLImage(Image image, string fileName, bool overwrite);
        void DeleteImageFile(string fileName);
        void SpeakProxy(int device, string text, bool wait, string host);
        bool IsSpeakerBusy(string host);
    }

    /// <summary>
    /// HomeSeer's registrations for a plug-in.
    /// </summary>
    public interface IAppCallbackAPI
    {
        void RegisterLink(WebPageDesc page);
        void RegisterConfigLink(WebPageDesc page);
        void RegisterEventCB(Enums.HSEvent eventType, string plugIn, string instance);
        void RegisterProxySpeakPlug(string plugIn, string instance);
        void UnRegisterProxySpeakPlug(string plugIn, string instance);
    }

    public class Enums
    {
        public enum HSEvent
        {
            VALUE_CHANGE = 1024
        }

        public enum CAPIControlType
        {
            Button = 1,
            ValuesRangeSlider = 2
        }

        public enum dvMISC
        {
            SHOW_VALUES = 1
        }

        public enum eRelationship
        {
            Not_Set = 0,
            Parent_Root = 2,
            Child = 4
        }
    }

    /// <summary>
    /// A page link that a plug-in registers.
    /// </summary>
    public class WebPageDesc
    {
        public string link;
        public string linktext;
        public string page_title;
        public string plugInName;
        public string plugInInstance;
    }

    public enum ePairStatusControl
    {
        Status = 1,
        Control = 2,
        Both = 3
    }
}

namespace HomeSeerAPI.CAPI
{
    /// <summary>
    /// One control of a device, as HomeSeer hands it to the plug-in.
    /// </summary>
    public class CAPIControl
    {
        public int Ref { get; set; }
        public string Label { get; set; }
        public Enums.CAPIControlType ControlType { get; set; }
        public double ControlValue { get; set; }
    }
}
