// Stand-in for HomeSeer's device type info (HomeSeerAPI.DeviceTypeInfo_m).
namespace HomeSeerAPI.DeviceTypeInfo_m
{
    public class DeviceTypeInfo
    {
        public enum eDeviceAPI
        {
            No_API = 0,
            Media = 5
        }

        public eDeviceAPI Device_API;
        public int Device_Type;
    }
}
