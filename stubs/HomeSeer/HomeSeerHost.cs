// Stand-in for HomeSeer: implements the two interfaces that the plug-in calls, over devices held
// in memory, ini files under Config/, and web files under html/ (both in the current folder).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using HomeSeerAPI;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.VSVGPairs;
using HSPI_ITUNES_DAAP;
using Scheduler.Classes;

namespace HomeSeerStandIn
{
    internal class HomeSeerHost : IHSApplication, IAppCallbackAPI
    {
        private readonly object m_lock = new object();
        private readonly SortedDictionary<int, DeviceClass> m_devices = new SortedDictionary<int, DeviceClass>();
        private readonly Dictionary<int, List<VSPair>> m_statusPairs = new Dictionary<int, List<VSPair>>();
        private readonly Dictionary<int, List<VGPair>> m_graphicPairs = new Dictionary<int, List<VGPair>>();
        private readonly HashSet<Enums.HSEvent> m_events = new HashSet<Enums.HSEvent>();
        private int m_nextRef = 1;
        private DateTime m_speakingUntil;

        /// <summary>
        /// The plug-in that HomeSeer runs.
        /// </summary>
        public HSPI Plugin { get; set; }

        /// <summary>
        /// The pages the plug-in registered, by name.
        /// </summary>
        public HashSet<string> Pages { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool ProxySpeaker { get; private set; }

        public List<DeviceClass> Devices
        {
            get { lock (m_lock) { return m_devices.Values.ToList(); } }
        }

        public void WriteLog(string type, string message)
        {
            Console.WriteLine("{0:HH:mm:ss} {1}: {2}", DateTime.Now, type, message);
        }

        public string GetINISetting(string section, string key, string defaultValue, string fileName)
        {
            lock (m_lock)
            {
                string value;
                return ReadIni(fileName).TryGetValue(section + "\n" + key, out value) ? value : defaultValue;
            }
        }

        public void SaveINISetting(string section, string key, string value, string fileName)
        {
            lock (m_lock)
            {
                var settings = ReadIni(fileName);
                settings[section + "\n" + key] = value;
                var lines = new List<string>();
                foreach (var group in settings.GroupBy(s => s.Key.Split('\n')[0]))
                {
                    lines.Add("[" + group.Key + "]");
                    lines.AddRange(group.Select(s => s.Key.Split('\n')[1] + "=" + s.Value));
                }
                Directory.CreateDirectory("Config");
                File.WriteAllLines(Path.Combine("Config", fileName), lines);
            }
        }

        /// <summary>
        /// The settings of an ini file, keyed by section and key.
        /// </summary>
        private static Dictionary<string, string> ReadIni(string fileName)
        {
            var settings = new Dictionary<string, string>();
            var path = Path.Combine("Config", fileName);
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                }
                else if (line.Contains("="))
                {
                    settings[section + "\n" + line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                }
            }
            return settings;
        }

        public string GetOSVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        public string GetOSType()
        {
            return Environment.OSVersion.Platform.ToString();
        }

        public string Version()
        {
            // A fixed string in this stub, whereas HomeSeer reports the version it is running.
            return "3.0 (stand-in)";
        }

        public bool IsLicensed()
        {
            // Always false in this stub, whereas HomeSeer reports its own licence state.
            return false;
        }

        public bool IsRegistered()
        {
            return false;
        }

        public void RegisterPage(string page, string plugIn, string instance)
        {
            Pages.Add(page);
        }

        public void RegisterLink(WebPageDesc page)
        {
            Console.WriteLine("Link \"{0}\": /{1}", page.linktext, page.link);
        }

        public void RegisterConfigLink(WebPageDesc page)
        {
            Console.WriteLine("Config link \"{0}\": /{1}", page.linktext, page.link);
        }

        public void RegisterEventCB(Enums.HSEvent eventType, string plugIn, string instance)
        {
            // The plugIn and instance arguments are ignored in this stub, so the callback always
            // goes to Plugin; HomeSeer routes it to the plug-in instance named.
            m_events.Add(eventType);
        }

        public void RegisterProxySpeakPlug(string plugIn, string instance)
        {
            ProxySpeaker = true;
            Console.WriteLine("Proxy speaker: {0} {1}", plugIn, instance);
        }

        public void UnRegisterProxySpeakPlug(string plugIn, string instance)
        {
            ProxySpeaker = false;
            Console.WriteLine("Proxy speaker removed: {0} {1}", plugIn, instance);
        }

        public int NewDeviceRef(string name)
        {
            lock (m_lock)
            {
                var dvRef = m_nextRef++;
                var device = new DeviceClass(dvRef);
                device.set_Name(this, name);
                m_devices.Add(dvRef, device);
                m_statusPairs[dvRef] = new List<VSPair>();
                m_graphicPairs[dvRef] = new List<VGPair>();
                return dvRef;
            }
        }

        /// <summary>
        /// Devices live in memory only, so there is nothing to save.
        /// </summary>
        public void SaveEventsDevices()
        {
        }

        public object GetDeviceByRef(int dvRef)
        {
            lock (m_lock)
            {
                DeviceClass device;
                return m_devices.TryGetValue(dvRef, out device) ? device : null;
            }
        }

        public object GetDeviceEnumerator()
        {
            return new clsDeviceEnumeration(Devices);
        }

        public void DeleteDevice(int dvRef)
        {
            lock (m_lock)
            {
                m_devices.Remove(dvRef);
            }
        }

        public void SetDeviceString(int dvRef, string text, bool reset)
        {
            lock (m_lock)
            {
                m_devices[dvRef].set_devString(this, text);
            }
        }

        /// <summary>
        /// Sets the value; a change is told to the plug-in as VALUE_CHANGE when it registered for it.
        /// </summary>
        public void SetDeviceValueByRef(int dvRef, double value, bool trigger)
        {
            double old;
            DeviceClass device;
            lock (m_lock)
            {
                device = m_devices[dvRef];
                old = device.get_devValue(this);
                device.set_devValue(this, value);
            }
            if (old != value && m_events.Contains(Enums.HSEvent.VALUE_CHANGE))
            {
                Plugin.HSEvent(Enums.HSEvent.VALUE_CHANGE, new object[] { Enums.HSEvent.VALUE_CHANGE, device.get_Name(this), value, old, dvRef });
            }
        }

        public void DeviceVSP_AddPair(int dvRef, VSPair pair)
        {
            lock (m_lock)
            {
                m_statusPairs[dvRef].Add(pair);
            }
        }

        public void DeviceVGP_AddPair(int dvRef, VGPair pair)
        {
            lock (m_lock)
            {
                m_graphicPairs[dvRef].Add(pair);
            }
        }

        public void DeviceVGP_Clear(int dvRef, double value)
        {
            lock (m_lock)
            {
                m_graphicPairs[dvRef].RemoveAll(p => p.Set_Value == value);
            }
        }

        /// <summary>
        /// The labels of a device's controls.
        /// </summary>
        public List<string> ControlLabels(int dvRef)
        {
            lock (m_lock)
            {
                return ControlPairs(dvRef).Select(Label).ToList();
            }
        }

        /// <summary>
        /// The device's control whose label is the one given, or null.
        /// </summary>
        public CAPIControl CAPIGetSingleControl(int dvRef, bool singleRange, string label, bool matchCase, bool wholeLabel)
        {
            lock (m_lock)
            {
                // This stub ignores singleRange and wholeLabel and always requires the whole label
                // to match; HomeSeer also accepts a partial label match when wholeLabel is false.
                var pair = ControlPairs(dvRef).FirstOrDefault(p => string.Equals(Label(p), label, matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
                return pair == null ? null : new CAPIControl { Ref = dvRef, Label = Label(pair), ControlType = pair.Render, ControlValue = pair.Value };
            }
        }

        private IEnumerable<VSPair> ControlPairs(int dvRef)
        {
            return m_statusPairs[dvRef].Where(p => p.ControlStatus != ePairStatusControl.Status);
        }

        /// <summary>
        /// A button's label is its status; a range's is its prefix + "(value)" + suffix.
        /// </summary>
        private static string Label(VSPair pair)
        {
            return pair.PairType == VSVGPairType.Range ? pair.RangeStatusPrefix + "(value)" + pair.RangeStatusSuffix : pair.Status;
        }

        public void CAPIControlHandler(CAPIControl control)
        {
            Plugin.SetIOMulti(new List<CAPIControl> { control });
        }

        public void WriteHTMLImage(Image image, string fileName, bool overwrite)
        {
            var path = Path.Combine("html", "images", fileName);
            if (overwrite || !File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                image.Save(path, ImageFormat.Jpeg);
            }
        }

        public void DeleteImageFile(string fileName)
        {
            var path = Path.Combine("html", "images", fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Speaks by printing the text; the speaker stays busy for a while, as a voice would.
        /// </summary>
        public void SpeakProxy(int device, string text, bool wait, string host)
        {
            Console.WriteLine("Speaking: {0}", text);
            m_speakingUntil = DateTime.Now.AddMilliseconds(1000 + 50 * text.Length);
            while (wait && IsSpeakerBusy(host))
            {
                Thread.Sleep(100);
            }
        }

        public bool IsSpeakerBusy(string host)
        {
            // The host argument is ignored, so one busy period covers every host; HomeSeer tracks
            // the speaker client of each host separately.
            return DateTime.Now < m_speakingUntil;
        }
    }
}
