/*
 * Serves as the entry point the HomeSeer host calls. Construction stores the host, its callback
 * and the instance name in the shared ITunesApp, and later calls are passed straight on to it.
 * Capabilities, access level and interface status are fixed answers. Posted device controls are
 * split into slider changes and button presses.
 */
using System.Collections.Generic;
using HomeSeerAPI;
using HomeSeerAPI.CAPI;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// The class HomeSeer calls; it hands each call on to the ITunesApp singleton.
    /// </summary>
    public class HSPI
    {
        /// <summary>
        /// This comes from the singleton, so every HSPI object forwards to the same ITunesApp, and
        /// constructing a second one overwrites HS, HSCallback and Instance.
        /// </summary>
        private ITunesApp m_app = ITunesApp.GetInstance();

        public HSPI(IHSApplication hs, IAppCallbackAPI callback, string instance)
        {
            m_app.HS = hs;
            m_app.HSCallback = callback;
            m_app.Instance = instance;
        }

        public string Name
        {
            get { return ITunesApp.PLUGIN_IN_NAME_SHORT; }
        }

        public string InstanceFriendlyName()
        {
            return m_app.Instance;
        }

        public int Capabilities()
        {
            return HomeSeer.CA_IO;
        }

        public int AccessLevel()
        {
            return HomeSeer.AL_FREE;
        }

        public int InterfaceStatus()
        {
            // Always ERR_NONE, whatever the state of the connection to iTunes.
            return HomeSeer.ERR_NONE;
        }

        /// <summary>
        /// Starts the plug-in; an empty answer means it started.
        /// </summary>
        public string InitIO(string port)
        {
            // If Init throws, the exception reaches the caller and this method returns no text.
            m_app.Init();
            return "";
        }

        public void ShutdownIO()
        {
            m_app.Shutdown();
        }

        public string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            return m_app.GetPagePlugin(page, user, userRights, queryString);
        }

        public string PostBackProc(string page, string data, string user, int userRights)
        {
            return m_app.PostBackProc(page, data, user, userRights);
        }

        public void HSEvent(Enums.HSEvent eventType, object[] parms)
        {
            m_app.HSEvent(eventType, parms);
        }

        public void SpeakIn(int device, string text, bool wait, string host)
        {
            m_app.SpeakIn(device, text, wait, host);
        }

        /// <summary>
        /// A range slider sets a value; every other control is a button pressed by its label.
        /// </summary>
        public void SetIOMulti(List<CAPIControl> controls)
        {
            // The controls are handled in list order, one call to ITunesApp for each.
            foreach (CAPIControl control in controls)
            {
                if (control.ControlType == Enums.CAPIControlType.ValuesRangeSlider)
                {
                    // Only the slider passes on a value; a button passes only its label and device
                    // ref, so its action is chosen by the label text.
                    m_app.SliderChange(control.Ref, control.ControlValue);
                }
                else
                {
                    m_app.ButtonPress(control.Label, control.Ref);
                }
            }
        }
    }
}
