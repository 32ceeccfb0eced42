// Stand-in for HomeSeer's device classes (Scheduler.Classes): a device holds what is set on it;
// the enumeration walks a snapshot of HomeSeer's devices.
using System;
using System.Collections.Generic;
using HomeSeerAPI;
using HomeSeerAPI.DeviceTypeInfo_m;
using HomeSeerAPI.PlugExtraData;

namespace Scheduler.Classes
{
    public class DeviceClass
    {
        private readonly int m_ref;
        private readonly List<int> m_associatedDevices = new List<int>();
        private double m_value;
        private string m_string = "";
        private string m_name = "";
        private string m_interface = "";
        private string m_interfaceInstance = "";
        private string m_address;
        private string m_location;
        private string m_location2;
        private string m_deviceTypeString;
        private string m_imageLarge;
        private DateTime m_lastChange;
        private Enums.dvMISC m_misc;
        private Enums.eRelationship m_relationship;
        private DeviceTypeInfo m_deviceType;
        private clsPlugExtraData m_extraData;

        public DeviceClass(int dvRef)
        {
            m_ref = dvRef;
        }

        public int get_Ref(IHSApplication hs) { return m_ref; }
        public double get_devValue(IHSApplication hs) { return m_value; }
        public void set_devValue(IHSApplication hs, double value) { m_value = value; }
        public string get_devString(IHSApplication hs) { return m_string; }
        public void set_devString(IHSApplication hs, string value) { m_string = value; }
        public string get_Name(IHSApplication hs) { return m_name; }
        public void set_Name(IHSApplication hs, string value) { m_name = value; }
        public string get_Interface(IHSApplication hs) { return m_interface; }
        public void set_Interface(IHSApplication hs, string value) { m_interface = value; }
        public string get_InterfaceInstance(IHSApplication hs) { return m_interfaceInstance; }
        public void set_InterfaceInstance(IHSApplication hs, string value) { m_interfaceInstance = value; }
        public DeviceTypeInfo get_DeviceType_Get(IHSApplication hs) { return m_deviceType; }
        public void set_DeviceType_Set(IHSApplication hs, DeviceTypeInfo value) { m_deviceType = value; }
        public clsPlugExtraData get_PlugExtraData_Get(IHSApplication hs) { return m_extraData; }
        public void set_PlugExtraData_Set(IHSApplication hs, clsPlugExtraData value) { m_extraData = value; }
        public void set_Address(IHSApplication hs, string value) { m_address = value; }
        public void set_Location(IHSApplication hs, string value) { m_location = value; }
        public void set_Location2(IHSApplication hs, string value) { m_location2 = value; }
        public void set_Device_Type_String(IHSApplication hs, string value) { m_deviceTypeString = value; }
        public void set_ImageLarge(IHSApplication hs, string value) { m_imageLarge = value; }
        public void set_Last_Change(IHSApplication hs, DateTime value) { m_lastChange = value; }
        public void set_Relationship(IHSApplication hs, Enums.eRelationship value) { m_relationship = value; }
        public void MISC_Set(IHSApplication hs, Enums.dvMISC misc) { m_misc |= misc; }
        public void AssociatedDevice_Add(IHSApplication hs, int dvRef) { m_associatedDevices.Add(dvRef); }
        public void AssociatedDevice_ClearAll(IHSApplication hs) { m_associatedDevices.Clear(); }
    }

    public class clsDeviceEnumeration
    {
        private readonly List<DeviceClass> m_devices;
        private int m_next;

        public clsDeviceEnumeration(IEnumerable<DeviceClass> devices)
        {
            m_devices = new List<DeviceClass>(devices);
        }

        public bool Finished
        {
            get { return m_next >= m_devices.Count; }
        }

        public DeviceClass GetNext()
        {
            return m_devices[m_next++];
        }
    }
}
