/*
 * Bridges one iTunes player, reached over DACP, to HomeSeer, through one shared instance. It
 * registers the plug-in's web pages and keeps a set of HomeSeer devices that mirror the player's
 * state, track data, cover art, master volume and speakers. It also turns device button presses
 * and slider moves into DACP commands. HomeSeer sets HS, HSCallback and Instance and then calls
 * Init, which reads the ini file, logs in to the saved host, finds or creates devices by the id
 * kept in their plug extra data, and polls the speakers. Player events from the DacpClient flow
 * back through OnTrackUpdated, OnStateUpdated and OnCoverUpdated into device strings and the
 * player page, while PollDevicesAndSpeakers rebuilds the id-to-speaker map that SliderChange and
 * the speaker helpers read. SpeakIn pauses playback around HomeSeer speech and resumes it on a
 * background thread.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using HomeSeerAPI;
using HomeSeerAPI.CAPI;
using HomeSeerAPI.VSVGPairs;
using HomeSeerAPI.PlugExtraData;
using HomeSeerAPI.DeviceTypeInfo_m;
using Scheduler.Classes;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// ITunesApp singleton
    /// </summary>
    public class ITunesApp 
    {
        /// <summary>
        /// The one shared instance, created lazily by GetInstance; s_objLock guards only its
        /// creation.
        /// </summary>
        private static ITunesApp s_objSingletonInstance = null;
        private static readonly object s_objLock = new object();

        /// <summary>
        /// A speaker device value from 0 to 100 is a volume, and these negative codes stand for
        /// states, so they never clash with a volume. SliderChange reads ON as "use the speaker's
        /// own volume" and OFF as inactive, and PollDevicesAndSpeakers writes UNKNOWN for a device
        /// whose speaker the player did not report.
        /// </summary>
        public const int SPEAKER_STATUS_ON = -1;
        public const int SPEAKER_STATUS_OFF = -2;
        public const int SPEAKER_STATUS_UNKNOWN = -1000;

        /// <summary>
        /// Values of the "-" and "+" control pairs built in CreateSpeakerDevice; ButtonPress acts
        /// on the button label, not on these values.
        /// </summary>
        public const int SPEAKER_CONTROL_VOLUME_UP = -1001;
        public const int SPEAKER_CONTROL_VOLUME_DOWN = -1002;

        /// <summary>
        /// Interface name stamped on every device this class creates; both device scans skip any
        /// device whose interface or instance differs. It is also the base of the ini file name,
        /// the page names and the image folder.
        /// </summary>
        public const string PLUGIN_IN_NAME_SHORT = "iTunesDAAP";
        public const string IMAGES_DIR = "images/" + PLUGIN_IN_NAME_SHORT + "/";
        public const string INI_SECTION_GENERAL = "GENERAL";
        public const string INI_SECTION_DAAP_SERVER = "DAAP_SERVER";
        private const string DEV_LOCATION = "iTunes DAAP"; // this string goes into the Location property of the device (Location,Location2,Location3)
        private const string DEV_TYPE = "iTunes DAAP";     // this string will be used as the device type string description of the device
        /// <summary>
        /// Passed to DacpClient.Login on every login attempt.
        /// </summary>
        private const string PAIRING_GUID = "0000000000000002";
        /// <summary>
        /// Port used when the ini file holds no port for the DAAP server.
        /// </summary>
        private const ushort DACP_SERVER_PORT = 3689;

        // interface to homeseer
        private IAppCallbackAPI m_hsCallback = null;
        /// <summary>
        /// Both host references are set before Init and cleared by Shutdown; nearly every method
        /// reads m_hs.
        /// </summary>
        private IHSApplication m_hs = null;

        /// <summary>
        /// Null until a host is saved, and replaced on each LogInToITunes. After a failed login it
        /// exists but is not logged in, so use IsLoggedToITunes to test for a live session.
        /// </summary>
        private DacpClient m_DacpClient = null;

        /// <summary>
        /// Page handlers; m_forumPage stays null for a named instance because Init creates it only
        /// for the default instance.
        /// </summary>
        private WebConfig m_configPage = null;
        private WebPlayer m_playerPage = null;
        private WebRedirect m_forumPage = null;

        /// <summary>
        /// Pairs a HomeSeer speaker device with the speaker record the player last reported for it.
        /// </summary>
        private class SpeakerDevice
        {
            public DeviceClass device;
            public Speaker speaker;
        }

        /// <summary>
        /// Keyed by the speaker id in hex, which is also the id stored in the device's plug extra
        /// data. PollDevicesAndSpeakers clears and refills it, so Speaker objects taken from it
        /// earlier go stale after a poll.
        /// </summary>
        private Dictionary<string, SpeakerDevice> m_speakerDevices = new Dictionary<string, SpeakerDevice>();

        /// <summary>
        /// Mirrors the ini setting; while true the plug-in is registered as HomeSeer's speak proxy,
        /// so speech goes through SpeakIn.
        /// </summary>
        private bool m_pauseWhenHSIsSpeaking = false;
        /// <summary>
        /// Set by SpeakIn before it starts the resume thread, and cleared in that thread's finally
        /// block.
        /// </summary>
        private bool m_resumePlayThreadRunning = false;

        private ITunesDiscoverer m_discoverer = null;

        /// <summary>
        /// Devices found or created by CreatePlayerDevices and matched by their stored id. Any of
        /// them stays null if its creation failed, which is why the event handlers test them.
        /// </summary>
        private DeviceClass m_rootDev = null;
        private DeviceClass m_statusDev = null;
        private DeviceClass m_shuffleDev = null;
        private DeviceClass m_repeatDev = null;
        private DeviceClass m_trackDev = null;
        private DeviceClass m_artistDev = null;
        private DeviceClass m_albumDev = null;
        private DeviceClass m_genreDev = null;
        private DeviceClass m_coverDev = null;
        private DeviceClass m_masterVolumeDev = null;
        /// <summary>
        /// Number in the current cover file name; each new cover raises it by one after deleting
        /// the file with the old number.
        /// </summary>
        private int m_coverCount = 0;

        /// <summary>
        /// Double-checked locking: the first test skips the lock once the instance exists, and the
        /// second test, inside the lock, stops two threads that both saw null from building two
        /// instances.
        /// </summary>
        public static ITunesApp GetInstance()
        {
            if (s_objSingletonInstance == null)
            {
                lock (s_objLock)     // this is a mutual exclusion lock to prevent a possible race condition
                {
                    // make sure once more before constructing an object
                    // in case another thread created an instance before we got the lock.
                    if (s_objSingletonInstance == null)
                    {
                        s_objSingletonInstance = new ITunesApp();
                    }
                }
            }
            return s_objSingletonInstance;
        }


        // ini file stuff

        private string m_instance = "";
        /// <summary>
        /// Ini name for the unnamed instance; the Instance setter replaces it for a named one.
        /// </summary>
        private string m_iniFile = PLUGIN_IN_NAME_SHORT + ".ini";

        /// <summary>
        /// Private, so GetInstance is the only way to obtain an object.
        /// </summary>
        private ITunesApp()
        {
        }

        ~ITunesApp()
        {
        }

        #region PublicProperties
        public Triggers Triggers { get; protected set; }
        public Actions Actions { get; protected set; }

        /// <summary>
        /// Set by the host before Init, which registers pages, links, events and the speak proxy
        /// through it.
        /// </summary>
        public IAppCallbackAPI HSCallback
        {
            get { return m_hsCallback; }
            set { m_hsCallback = value; }
        }

        public IHSApplication HS
        {
            get { return m_hs; }
            set { m_hs = value; }
        }

        /// <summary>
        /// Must be set before Init, which uses it in page names, device filtering and the ini file
        /// name. Example: "Living Room" gives the ini file "iTunesDAAP_LivingRoom.ini". Setting ""
        /// leaves the ini name as it was.
        /// </summary>
        public string Instance
        {
            get { return m_instance; }
            set
            {
                m_instance = value;
                if (m_instance != "")
                {
                    m_iniFile = PLUGIN_IN_NAME_SHORT + "_" + RemoveNonAlphanum(m_instance) + ".ini";
                }
            }
        }

        /// <summary>
        /// Every ini read and write goes through this name, so the instance decides which file
        /// holds the settings.
        /// </summary>
        public string IniFile
        {
            get { return m_iniFile; }
        }

        internal DacpClient DacpClient
        {
            get { return m_DacpClient; }
        }

        public string Name
        {
            get { return "ITunesApp"; }
        }

        /// <summary>
        /// Builds a new list from the map filled by the last poll; DacpClient.SetSpeakers and
        /// SetSpeakerVolume receive this whole list.
        /// </summary>
        public List<Speaker> Speakers
        {
            get 
            {
                List<Speaker> speakers = new List<Speaker>();
                foreach (SpeakerDevice sp in m_speakerDevices.Values)
                {
                    speakers.Add(sp.speaker);
                }
                return speakers;
            }
        }

        public bool PauseWhenHSIsSpeaking 
        { 
            get 
            { 
                return m_pauseWhenHSIsSpeaking; 
            }
            set
            {
                // The old value is kept so the proxy is registered or unregistered only when the
                // setting flips; setting the same value twice saves the ini again but makes no
                // proxy call.
                bool prev = m_pauseWhenHSIsSpeaking;
                m_pauseWhenHSIsSpeaking = value;
                m_hs.SaveINISetting(INI_SECTION_GENERAL, "pause_when_hs_is_speaking", m_pauseWhenHSIsSpeaking.ToString(), IniFile);
                if (m_pauseWhenHSIsSpeaking && !prev)
                {
                    m_hsCallback.RegisterProxySpeakPlug(PLUGIN_IN_NAME_SHORT, m_instance);
                }
                else if (!m_pauseWhenHSIsSpeaking && prev)
                {
                    m_hsCallback.UnRegisterProxySpeakPlug(PLUGIN_IN_NAME_SHORT, m_instance);
                }
            }
        }
        #endregion PublicProperties

        /// <summary>
        /// Order matters here. CreatePlayerDevices must run before PollDevicesAndSpeakers, which
        /// writes the master volume device, and the login must come before the poll so it can ask
        /// the player for speakers. Any exception is logged and skips every remaining step.
        /// </summary>
        public void Init()
        {
            try
            {
                Logger.Init();
                Logger.LogInfo("{0} version {1}", PLUGIN_IN_NAME_SHORT, System.Reflection.Assembly.GetEntryAssembly().GetName().Version);

                Triggers = new Triggers();
                Actions = new Actions();

                // create web pages
                var page = PLUGIN_IN_NAME_SHORT.ToLower() + "config";

                // Page objects are keyed by the name plus ":instance", while HomeSeer registers
                // the bare name. GetPagePlugin and PostBackProc append the instance to match them.
                m_configPage = new WebConfig(page + (m_instance != "" ? ":" + m_instance : ""));
                m_hs.RegisterPage(page, PLUGIN_IN_NAME_SHORT, m_instance);

                // This description is registered both as the config link and as a menu link; the
                // Player page further down gets only a menu link.
                var wpd = new WebPageDesc();
                wpd.link = page;
                wpd.linktext = "Config";
                if (m_instance != "")
                {
                    wpd.linktext += " - " + m_instance;
                }
                wpd.page_title = "iTunes DAAP Plug-In Configuration";
                wpd.plugInName = PLUGIN_IN_NAME_SHORT;
                wpd.plugInInstance = m_instance;
                m_hsCallback.RegisterConfigLink(wpd);
                m_hsCallback.RegisterLink(wpd);

                page = PLUGIN_IN_NAME_SHORT.ToLower() + "player";
                // Keyed like the config page, name plus ":instance", so GetPagePlugin can tell the
                // pages apart.
                m_playerPage = new WebPlayer(page + (m_instance != "" ? ":" + m_instance : ""));
                m_hs.RegisterPage(page, PLUGIN_IN_NAME_SHORT, m_instance);

                wpd = new WebPageDesc();
                wpd.link = page;
                wpd.linktext = "Player";
                if (m_instance != "")
                {
                    wpd.linktext += " - " + m_instance;
                }
                wpd.page_title = "iTunes DAAP Player";
                wpd.plugInName = PLUGIN_IN_NAME_SHORT;
                wpd.plugInInstance = m_instance;
                m_hsCallback.RegisterLink(wpd);

                // The forum redirect page and its link exist only for the default instance.
                if (String.IsNullOrEmpty(m_instance))
                {
                    page = PLUGIN_IN_NAME_SHORT.ToLower() + "forum";
                    m_forumPage = new WebRedirect(page, "http://board.homeseer.com/forumdisplay.php?f=1147");
                    m_hs.RegisterPage(page, PLUGIN_IN_NAME_SHORT, m_instance);

                    wpd = new WebPageDesc();
                    wpd.link = page;
                    wpd.linktext = "Forum";
                    wpd.page_title = "iTunes DAAP Forum";
                    wpd.plugInName = PLUGIN_IN_NAME_SHORT;
                    wpd.plugInInstance = m_instance;
                    m_hsCallback.RegisterLink(wpd);
                }

                // load ini settings
                m_pauseWhenHSIsSpeaking = Convert.ToBoolean(m_hs.GetINISetting(INI_SECTION_GENERAL, "pause_when_hs_is_speaking", "false", IniFile));
                // Reads the ini directly rather than using the property setter, so no ini write
                // happens and the proxy registration is made here by hand. Ini text other than
                // true or false makes Convert.ToBoolean throw, which ends Init in the catch below.
                if (m_pauseWhenHSIsSpeaking)
                {
                    m_hsCallback.RegisterProxySpeakPlug(PLUGIN_IN_NAME_SHORT, m_instance);
                }

                // register for hs events
                m_hsCallback.RegisterEventCB(Enums.HSEvent.VALUE_CHANGE, PLUGIN_IN_NAME_SHORT, m_instance);

                // On the first Init the root device is not yet known, so the status text written
                // during login is skipped and CreatePlayerDevices writes it afterwards.
                LogInToITunes();

                // create devices
                CreatePlayerDevices();

                // poll all devices (including speakers)
                PollDevicesAndSpeakers();

                // discover iTunes instances automatically
                m_discoverer = new ITunesDiscoverer();
                // Only added players are handled; a player that comes online after Init is logged
                // in to through OnITunesAdded.
                m_discoverer.ITunesAdded += new ITunesDiscoverer.ITunesAddedEventHandler(OnITunesAdded);
                m_discoverer.Start();

                Oss.Fire();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Acts only when there is no live session and the announced address, as text, equals the
        /// saved host. The login then takes host and port from the ini, not from the announcement.
        /// </summary>
        private void OnITunesAdded(Object o, string name, IPAddress ip, UInt16 port)
        {
            string savedHost = m_hs.GetINISetting(INI_SECTION_DAAP_SERVER, "host", "", IniFile);
            if (!IsLoggedToITunes() && savedHost == ip.ToString())
            {
                LogInToITunes();
                // As after SetITunesServer, the poll brings the master volume and the speaker
                // devices in line with the player just logged in to.
                PollDevicesAndSpeakers();
            }
        }

        /// <summary>
        /// Drops any earlier client first, then builds a new one from the ini host and port; with
        /// no port saved the port is 3689. The three handlers are attached before Login is called.
        /// A failed login is logged and leaves the new client in place but not logged in.
        /// </summary>
        public void LogInToITunes()
        {
            if (m_DacpClient != null)
            {
                m_DacpClient.Logout();
                m_DacpClient = null;
            }
            var host = m_hs.GetINISetting(INI_SECTION_DAAP_SERVER, "host", "", IniFile);
            var port = Convert.ToUInt16(m_hs.GetINISetting(INI_SECTION_DAAP_SERVER, "port", DACP_SERVER_PORT.ToString(), IniFile));
            // An empty host means no player has been chosen yet; SetITunesServer is what saves
            // one.
            if (host != "")
            {
                // IPAddress.Parse accepts only a literal address, so the saved host must be an
                // address, as SetITunesServer stores it.
                m_DacpClient = new DacpClient(IPAddress.Parse(host), port);
                m_DacpClient.TrackUpdated += new Status.TrackUpdatedEventHandler(OnTrackUpdated);
                m_DacpClient.StateUpdated += new Status.StateUpdatedEventHandler(OnStateUpdated);
                m_DacpClient.CoverUpdated += new Status.CoverUpdatedEventHandler(OnCoverUpdated);
            
                try
                {
                    m_DacpClient.Login(PAIRING_GUID);
                    SetRootDevStatus();
                }
                catch (Dmap.LoginException ex)
                {
                    Logger.LogWarning("Failed to login. Make sure iTunes is running on " + host);
                    Logger.LogDebug("Message: " + ex.InnerException.Message);
                    Logger.LogDebug("Stack: " + ex.StackTrace);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to login. Make sure iTunes is running on " + host);
                    Logger.LogDebug("Message: " + ex.Message);
                    Logger.LogDebug("Stack: " + ex.StackTrace);
                }
            }
            else
            {
                Logger.LogInfo("iTunes plugin is not paired with any iTunes instance. Please go to iTunes plugin config page");
            }
        }

        /// <summary>
        /// True only when a client exists and it reports an active login.
        /// </summary>
        public bool IsLoggedToITunes()
        {
            if (m_DacpClient == null)
            {
                return false;
            }
            return m_DacpClient.IsLogged();
        }

        /// <summary>
        /// Raised by the DacpClient. An empty field shows as "Unknown" on its device, while the
        /// player page receives the raw strings.
        /// </summary>
        public void OnTrackUpdated(Object o, string trackName, string trackArtist, string trackAlbum, string trackGenre)
        {         

            Logger.LogDebug("Track updated: " + trackName + " " + trackArtist + " " + trackAlbum + " " + trackGenre);                      

            if (m_trackDev != null)
            {
                m_hs.SetDeviceString(m_trackDev.get_Ref(m_hs), trackName == "" ? "Unknown" : trackName, true);
            }
            if (m_artistDev != null)
            {
                m_hs.SetDeviceString(m_artistDev.get_Ref(m_hs), trackArtist == "" ? "Unknown" : trackArtist, true);
            }
            if (m_albumDev != null)
            {
                m_hs.SetDeviceString(m_albumDev.get_Ref(m_hs), trackAlbum == "" ? "Unknown" : trackAlbum, true);
            }
            if (m_genreDev != null)
            {
                m_hs.SetDeviceString(m_genreDev.get_Ref(m_hs), trackGenre == "" ? "Unknown" : trackGenre, true);
            }
            m_playerPage.OnTrackUpdated(trackName, trackArtist, trackAlbum, trackGenre);
        }

        /// <summary>
        /// Writes the three raw state values to their devices, then SetStatusString turns the play
        /// state just stored into text. The player page is told in every case, even when devices
        /// are missing.
        /// </summary>
        public void OnStateUpdated(Object o, int playStatus, int repeatStatus, int shuffleStatus)
        {
            Logger.LogDebug("State Updated");

            if (m_statusDev != null)
            {
                m_hs.SetDeviceValueByRef(m_statusDev.get_Ref(m_hs), playStatus, true);
                SetStatusString();
            }
            if (m_repeatDev != null)
            {
                m_hs.SetDeviceValueByRef(m_repeatDev.get_Ref(m_hs), repeatStatus, true);
            }
            if (m_shuffleDev != null)
            {
                m_hs.SetDeviceValueByRef(m_shuffleDev.get_Ref(m_hs), shuffleStatus, true);
            }
            m_playerPage.OnStateUpdated(playStatus, repeatStatus, shuffleStatus);
        }

        /// <summary>
        /// Each new cover gets a new file name: with m_coverCount at 3, cover3.jpg is deleted and
        /// cover4.jpg written. A named instance uses its own folder, so "Living Room" gives
        /// "/covers_LivingRoom". A null cover gives the player page the placeholder image and the
        /// device empty bold tags.
        /// </summary>
        public void OnCoverUpdated(Object o, System.Drawing.Image cover)
        {
            Logger.LogDebug("Cover Updated");

            string path;
            if (cover != null)
            {
                var coverDir = "/covers" + (m_instance != "" ? "_" + RemoveNonAlphanum(m_instance) : "");
                m_hs.DeleteImageFile(PLUGIN_IN_NAME_SHORT + coverDir + "/cover" + m_coverCount + ".jpg");
                ++m_coverCount;
                m_hs.WriteHTMLImage(cover, PLUGIN_IN_NAME_SHORT + coverDir + "/cover" + m_coverCount + ".jpg", true);
                path = IMAGES_DIR + coverDir + "/cover" + m_coverCount + ".jpg";

                m_hs.SetDeviceString(m_coverDev.get_Ref(m_hs), "<img align=\"absmiddle\" src=\"" + path + "\"  width=\"128\" height=\"128\">", true);
            }
            else
            {
                path = IMAGES_DIR + "nocover.png";

                m_hs.SetDeviceString(m_coverDev.get_Ref(m_hs), "<b></b>", true);
            }
            m_playerPage.OnCoverUpdated(path);
        }

        /// <summary>
        /// Reads back the value just stored on the status device; only the playing and paused
        /// states get text, and any other state clears the string.
        /// </summary>
        public void SetStatusString()
        {
            var status = "";
            var state = (int)m_statusDev.get_devValue(m_hs);
            if (state == Status.STATE_PLAYING)
            {
                status = "Playing";
            }
            else if (state == Status.STATE_PAUSED)
            {
                status = "Paused";
            }
            m_hs.SetDeviceString(m_statusDev.get_Ref(null), status, true);          
        }

        /// <summary>
        /// Shows "Connected to address:port" while logged in and "Disconnected" otherwise; it does
        /// nothing until the root device exists.
        /// </summary>
        void SetRootDevStatus()
        {
            if (m_rootDev != null)
            {
                m_hs.SetDeviceString(m_rootDev.get_Ref(m_hs), IsLoggedToITunes() ? "Connected to " + m_DacpClient.Address + ":" + m_DacpClient.Port : "Disconnected", true);
            }
        }

        /// <summary>
        /// Logs out, undoes the speak proxy registration made by Init or the setter, and drops both
        /// host references.
        /// </summary>
        public void Shutdown()
        {
            if (m_DacpClient != null)
            {
                m_DacpClient.Logout();
                m_DacpClient = null;
            }
            if (m_pauseWhenHSIsSpeaking)
            {
                m_hsCallback.UnRegisterProxySpeakPlug(PLUGIN_IN_NAME_SHORT, m_instance);
            }
            m_hsCallback = null;
            m_hs = null;
        }

        /// <summary>
        /// HomeSeer passes the bare page name; appending ":instance" makes it equal the PageName
        /// the page objects got in Init. Any page that is neither the player nor the forum page
        /// goes to the config page.
        /// </summary>
        public string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            if (m_instance != "")
            {
                page += ":" + m_instance;
            }
            if (m_playerPage != null && page == m_playerPage.PageName)
            {
                return m_playerPage.GetPagePlugin(page, user, userRights, queryString);
            }
            else if (m_forumPage != null && page == m_forumPage.PageName)
            {
                return m_forumPage.GetPagePlugin(page, user, userRights, queryString);
            }
            else
            {
                return m_configPage.GetPagePlugin(page, user, userRights, queryString);
            }
        }

        /// <summary>
        /// Same routing as GetPagePlugin, for form posts.
        /// </summary>
        public string PostBackProc(string page, string data, string user, int userRights)
        {
            if (m_instance != "")
            {
                page += ":" + m_instance;
            }
            if (m_playerPage != null && page == m_playerPage.PageName)
            {
                return m_playerPage.postBackProc(page, data, user, userRights);
            }
            else if (m_forumPage != null && page == m_forumPage.PageName)
            {
                return m_forumPage.postBackProc(page, data, user, userRights);
            }
            else
            {
                return m_configPage.postBackProc(page, data, user, userRights);
            }
        }

        /// <summary>
        /// The names tested here are the Status labels of the pairs built in CreatePlayerDevices
        /// and CreateSpeakerDevice. Nothing happens without a DACP client. Type 4 devices, the
        /// speakers and the master volume, are routed to SliderChange; the others are chosen by
        /// their stored id.
        /// </summary>
        public void ButtonPress(string buttonName, int dvref)
        {
            var dev = (DeviceClass)m_hs.GetDeviceByRef(dvref);
            var id = GetDeviceID(dev);
            if (m_DacpClient != null)
            {
                var deviceType = dev.get_DeviceType_Get(null);
                if (deviceType != null && deviceType.Device_Type == 4)
                {
                    if (buttonName == "On")
                    {
                        SliderChange(dvref, SPEAKER_STATUS_ON);
                    }
                    if (buttonName == "Off")
                    {
                        SliderChange(dvref, SPEAKER_STATUS_OFF);
                    }
                    // Steps 5 down, clamped at 0: 3 gives 0. A speaker that is off at -2 also
                    // gives 0, which SliderChange then treats as on at volume 0.
                    if (buttonName == "-")
                    {
                        double value = dev.get_devValue(null);
                        double newValue = Math.Max(0, value - 5);
                        SliderChange(dvref, newValue);
                    }
                    // Steps 5 up, clamped at 100: 98 gives 100, and a speaker that is off at -2
                    // gives 3.
                    if (buttonName == "+")
                    {
                        double value = dev.get_devValue(null);
                        double newValue = Math.Min(100, value + 5);
                        SliderChange(dvref, newValue);
                    }
                }
                else if (id == "status") 
                {
                    if (buttonName == "Play")
                    {
                        m_DacpClient.ControlPlay();
                    }
                    if (buttonName == "Pause")
                    {
                        m_DacpClient.ControlPause();
                    }
                    if (buttonName == "Previous")
                    {
                        m_DacpClient.ControlPrev();
                    }
                    if (buttonName == "Next")
                    {
                        m_DacpClient.ControlNext();
                    }
                }
                else if (id == "shuffle")
                {
                    if (buttonName == "Shuffle On")
                    {
                        m_DacpClient.ControlShuffle(Status.SHUFFLE_ON);
                    }
                    if (buttonName == "Shuffle Off")
                    {
                        m_DacpClient.ControlShuffle(Status.SHUFFLE_OFF);
                    }
                }
                else if (id == "repeat")
                {
                    if (buttonName == "Repeat Off")
                    {
                        m_DacpClient.ControlRepeat(Status.REPEAT_OFF);
                    }
                    if (buttonName == "Repeat One")
                    {
                        m_DacpClient.ControlRepeat(Status.REPEAT_SINGLE);
                    }
                    if (buttonName == "Repeat All")
                    {
                        m_DacpClient.ControlRepeat(Status.REPEAT_ALL);
                    }
                }
            }
        }

        /// <summary>
        /// Handles volume sliders and the speaker buttons passed on by ButtonPress. The master
        /// volume is set directly, and then every speaker is re-read. For a speaker, the poll runs
        /// first so the Speaker object is the one the player reports now. The on/off state and the
        /// volume then go out as separate DACP calls.
        /// </summary>
        public void SliderChange(int dvref, double value)
        {
            var dev = (DeviceClass)m_hs.GetDeviceByRef(dvref);
            var id = GetDeviceID(dev);
            if (m_DacpClient != null)
            {
                var deviceType = dev.get_DeviceType_Get(m_hs);
                if (deviceType != null && deviceType.Device_Type == 4)
                {
                    if (id == "master_volume")
                    {
                        m_DacpClient.SetMasterVolume(value);
                        PollDevicesAndSpeakers();
                    }
                    else
                    {
                        PollDevicesAndSpeakers();
                        SpeakerDevice spkDev;
                        if (m_speakerDevices.TryGetValue(id, out spkDev))
                        {
                            // ON means restore the volume the player holds for this speaker, for
                            // example 40, so from here value is either a volume or OFF.
                            if (value == SPEAKER_STATUS_ON)
                            {
                                value = spkDev.speaker.AbsoluteVolume;
                            }
                            var wasActive = spkDev.speaker.Active;
                            // Any value from 0 up counts as on, and OFF (-2) counts as off; the
                            // device shows the new value at once.
                            spkDev.speaker.Active = value >= 0;
                            m_hs.SetDeviceValueByRef(dvref, value, true);
                            // The XOR is true only when the on/off state changed. The whole
                            // speaker list is then sent, because SetSpeakers takes every speaker
                            // at once.
                            if (spkDev.speaker.Active ^ wasActive) 
                            {
                                m_DacpClient.SetSpeakers(Speakers);
                            }
                            // Volume is sent only for a speaker that is on and whose requested
                            // volume differs from its current one, both compared as whole numbers.
                            // SetSpeakerVolume returns the master volume after the change, and
                            // when that differs the master device and player page follow it.
                            if (value >= 0 && value != (int)spkDev.speaker.AbsoluteVolume)
                            {
                                double masterVolume = m_DacpClient.GetMasterVolume();
                                double newMasterVolume = m_DacpClient.SetSpeakerVolume(Speakers, spkDev.speaker, value, masterVolume);
                                if (newMasterVolume != masterVolume)
                                {
                                    m_hs.SetDeviceValueByRef(m_masterVolumeDev.get_Ref(m_hs), (int)newMasterVolume, true);
                                    m_playerPage.OnVolumeUpdated((int)newMasterVolume);                        
                                }                              
                            }
                            m_playerPage.OnSpeakersUpdated();
                        }
                        else
                        {
                            Logger.LogError("SliderChange: cannot find speaker device " + id);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the speaker list and master volume from the player when logged in, and otherwise
        /// an empty list and 0. It rebuilds m_speakerDevices from this instance's devices, matching
        /// each by its stored hex id, then creates devices for speakers that had none. An exception
        /// is logged and ends the poll early, which can leave the map partly filled.
        /// </summary>
        void PollDevicesAndSpeakers()
        {
            try
            {
                double masterVolume = 0;
                List<Speaker> speakers;
                if (m_DacpClient != null && m_DacpClient.IsLogged())
                {
                    speakers = m_DacpClient.GetSpeakers(out masterVolume);
                }
                else
                {
                    speakers = new List<Speaker>();
                }
                m_speakerDevices.Clear();

                // The enumerator walks all HomeSeer devices; the filter below keeps those of this
                // plug-in and instance.
                var deviceEnumerator = (clsDeviceEnumeration)m_hs.GetDeviceEnumerator();
                if (deviceEnumerator != null)
                {
                    while (!deviceEnumerator.Finished)
                    {
                        var device = deviceEnumerator.GetNext();
                        if (device.get_Interface(null) != PLUGIN_IN_NAME_SHORT || device.get_InterfaceInstance(null) != m_instance)
                        {
                            continue;
                        }
                        var deviceType = device.get_DeviceType_Get(null);
                        // Devices without type info are treated as speakers too; the master volume
                        // device is also type 4 but is left out by its id.
                        if (deviceType == null || deviceType.Device_Type == 4) 
                        {
                            string id = GetDeviceID(device);
                            if (id != "master_volume") 
                            {
                                Logger.LogDebug("Speaker Device Found: " + id);

                                Speaker sp = speakers.Find(speaker => speaker.GetIdAsHex() == id);
                                if (sp != null)
                                {
                                    SpeakerDevice spkDev = new SpeakerDevice();
                                    spkDev.device = device;
                                    spkDev.speaker = sp;
                                    // Add throws on a second device with the same id, and the
                                    // catch below then ends the poll.
                                    m_speakerDevices.Add(id, spkDev);
                                    // A speaker that is on shows its volume cut to a whole number;
                                    // a speaker that is off shows OFF.
                                    m_hs.SetDeviceValueByRef(device.get_Ref(m_hs), sp.Active ? (int)sp.AbsoluteVolume : SPEAKER_STATUS_OFF, true);
                                }
                                else
                                {
                                    // A device whose speaker the player did not report is kept but
                                    // marked UNKNOWN, a value outside both graphic pairs.
                                    m_hs.SetDeviceValueByRef(device.get_Ref(m_hs), SPEAKER_STATUS_UNKNOWN, true);
                                }
                            }
                        }
                    }
                }
                // Speakers seen for the first time get a device here; this method never deletes
                // the device of a speaker that disappears.
                foreach (Speaker sp in speakers)
                {
                    if (!m_speakerDevices.ContainsKey(sp.GetIdAsHex()))
                    {
                        DeviceClass device = CreateSpeakerDevice(sp.Name, sp.GetIdAsHex());
                        SpeakerDevice spkDev = new SpeakerDevice();
                        spkDev.device = device;
                        spkDev.speaker = sp;
                        m_speakerDevices.Add(sp.GetIdAsHex(), spkDev);
                        m_hs.SetDeviceValueByRef(device.get_Ref(m_hs), sp.Active ? (int)sp.AbsoluteVolume : SPEAKER_STATUS_OFF, true);
                    }
                }

                // With no session this sets the master volume device to 0.
                m_hs.SetDeviceValueByRef(m_masterVolumeDev.get_Ref(m_hs), masterVolume, true);
                m_playerPage.OnVolumeUpdated((int)masterVolume);
                m_playerPage.OnSpeakersUpdated();
            }
            catch (Exception ex)
            {
                Logger.LogError("PollDevicesAndSpeakers. " + ex.Message);
                Logger.LogDebug("Stack: " + ex.StackTrace);
            }
        }

        public void HSEvent(HomeSeerAPI.Enums.HSEvent eventType, object[] parms)
        {
            try
            {
                if (eventType != Enums.HSEvent.VALUE_CHANGE)
                {
                    return;
                }
                if (parms.Length < 5)
                {
                    return;
                }

                string ev = (string)parms[1];
                double dbValue = (double)parms[3];
                int dvRef = (int)parms[4];
            }
            catch (Exception ex)
            {
                Logger.LogError("HSEvent callback. " + ex.Message);
                Logger.LogDebug("Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Stores the chosen player's address, logs in anew, and re-reads speakers and master
        /// volume; the port in the ini stays as it was.
        /// </summary>
        public void SetITunesServer(IPAddress host)
        {
            m_hs.SaveINISetting(INI_SECTION_DAAP_SERVER, "host", host.ToString(), IniFile);
            LogInToITunes();
            PollDevicesAndSpeakers();
        }

        #region HomeSeer Devices

        /// <summary>
        /// Scans this instance's devices, keeps those with known ids, and creates only the missing
        /// ones, so value and graphic pairs are added once, at creation, and later starts do not
        /// change them. The root is created before the others so SetDeviceAttributes can link each
        /// new child to it.
        /// </summary>
        void CreatePlayerDevices()
        {
            try
            {
                var deviceEnumerator = (clsDeviceEnumeration)m_hs.GetDeviceEnumerator();
                DeviceClass dev;
                if (deviceEnumerator != null)
                {
                    while (!deviceEnumerator.Finished)
                    {
                        dev = deviceEnumerator.GetNext();
                        if (dev.get_Interface(m_hs) != PLUGIN_IN_NAME_SHORT || dev.get_InterfaceInstance(m_hs) != m_instance)
                        {
                            continue;
                        }
                        string id = GetDeviceID(dev);
                        if (id == "status")
                        {
                            m_statusDev = dev;
                        }
                        else if (id == "shuffle")
                        {
                            m_shuffleDev = dev;
                        }
                        else if (id == "repeat")
                        {
                            m_repeatDev = dev;
                        }
                        else if (id == "track")
                        {
                            m_trackDev = dev;
                        }
                        else if (id == "artist")
                        {
                            m_artistDev = dev;
                        }
                        else if (id == "album")
                        {
                            m_albumDev = dev;
                        }
                        else if (id == "genre")
                        {
                            m_genreDev = dev;
                        }
                        else if (id == "cover")
                        {
                            m_coverDev = dev;
                        }
                        else if (id == "root")
                        {
                            m_rootDev = dev;
                        }
                        else if (id == "master_volume")
                        {
                            m_masterVolumeDev = dev;
                        }
                    }
                }
                if (m_rootDev == null)
                {
                    m_rootDev = CreateDevice("Root", "root", 99, false, true);
                }
                // Written for a found root too, which still holds the text of the last run.
                SetRootDevStatus();
                if (m_statusDev == null)
                {
                    // Play and Pause act as both status and control. Previous and Next are
                    // control-only with values -1 and -2; ButtonPress dispatches by label, so
                    // those values are never read.
                    m_statusDev = CreateDevice("Status", "status", 1, true);
                    if (m_statusDev != null)
                    {
                        int dvref = m_statusDev.get_Ref(m_hs);

                        var pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Play";
                        pair.Value = Status.STATE_PLAYING;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Pause";
                        pair.Value = Status.STATE_PAUSED;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        pair = new VSPair(ePairStatusControl.Control);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Previous";
                        pair.Value = -1;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        pair = new VSPair(ePairStatusControl.Control);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Next";
                        pair.Value = -2;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        // Graphic pairs exist only for the playing and paused values.
                        var vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "playing.gif";
                        vgpair.Set_Value = Status.STATE_PLAYING;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);

                        vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "paused.gif";
                        vgpair.Set_Value = Status.STATE_PAUSED;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);
                    }
                }
                // The pair values come from Status, so the raw shuffle value written by
                // OnStateUpdated selects the matching label and graphic.
                if (m_shuffleDev == null)
                {
                    m_shuffleDev = CreateDevice("Shuffle", "shuffle", 5, true);
                    if (m_shuffleDev != null)
                    {
                        int dvref = m_shuffleDev.get_Ref(m_hs);

                        var pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Shuffle On";
                        pair.Value = Status.SHUFFLE_ON;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Shuffle Off";
                        pair.Value = Status.SHUFFLE_OFF;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        var vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "shuffleon.gif";
                        vgpair.Set_Value = Status.SHUFFLE_ON;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);

                        vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "shuffleoff.gif";
                        vgpair.Set_Value = Status.SHUFFLE_OFF;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);
                    }
                }
                // Three pairs, one for each repeat value OnStateUpdated can store from Status.
                if (m_repeatDev == null)
                {
                    m_repeatDev = CreateDevice("Repeat", "repeat", 6, true);
                    if (m_repeatDev != null)
                    {
                        int dvref = m_repeatDev.get_Ref(m_hs);

                        var pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Repeat Off";
                        pair.Value = Status.REPEAT_OFF;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Repeat One";
                        pair.Value = Status.REPEAT_SINGLE;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        pair = new VSPair(ePairStatusControl.Both);
                        pair.PairType = VSVGPairType.SingleValue;
                        pair.Render = Enums.CAPIControlType.Button;
                        pair.Status = "Repeat All";
                        pair.Value = Status.REPEAT_ALL;
                        m_hs.DeviceVSP_AddPair(dvref, pair);

                        var vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "repeatoff.gif";
                        vgpair.Set_Value = Status.REPEAT_OFF;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);

                        vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "repeatone.gif";
                        vgpair.Set_Value = Status.REPEAT_SINGLE;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);

                        vgpair = new VGPair();
                        vgpair.PairType = VSVGPairType.SingleValue;
                        vgpair.Graphic = IMAGES_DIR + "repeatall.gif";
                        vgpair.Set_Value = Status.REPEAT_ALL;
                        m_hs.DeviceVGP_AddPair(dvref, vgpair);
                    }
                }
                // Text-only devices; OnTrackUpdated and OnCoverUpdated write their device strings.
                if (m_trackDev == null)
                {
                    m_trackDev = CreateDevice("Track", "track", 10);
                }
                if (m_artistDev == null)
                {
                    m_artistDev = CreateDevice("Artist", "artist", 9);
                }
                if (m_albumDev == null)
                {
                    m_albumDev = CreateDevice("Album", "album", 8);
                }
                if (m_genreDev == null)
                {
                    m_genreDev = CreateDevice("Genre", "genre", 7);
                }
                if (m_coverDev == null)
                {
                    m_coverDev = CreateDevice("Cover", "cover", 8);
                }
                if (m_masterVolumeDev == null)
                {
                    // The master volume uses the speaker layout without the On and Off buttons.
                    m_masterVolumeDev = CreateSpeakerDevice("Master Volume", "master_volume", true);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("CreatePlayerDevices: " + e.Message);
                Logger.LogDebug("Stack: " + e.StackTrace);
            }
        }

        bool HasMethod(string method)
        {
            var t = m_hs.GetType();
            return t.GetMethod(method) != null;
        }

        /// <summary>
        /// Returns "" for a device without plug extra data. This id is what ties a HomeSeer device
        /// to its role across restarts.
        /// </summary>
        string GetDeviceID(DeviceClass dev)
        {
            var id = "";
            var pedata = dev.get_PlugExtraData_Get(m_hs);
            if (pedata != null)
            {
                id = (string)pedata.GetNamed("id");
            }
            return id;
        }

        /// <summary>
        /// Keeps any other named data already on the device, adds the id, and writes the data back.
        /// </summary>
        void SetDeviceID(DeviceClass dev, string id)
        {
            var ed = dev.get_PlugExtraData_Get(m_hs);
            if (ed == null)
            {
                ed = new clsPlugExtraData();
            }
            ed.AddNamed("id", id);
            dev.set_PlugExtraData_Set(m_hs, ed);
        }

        /// <summary>
        /// Builds a type 4 device that shows its value. For a speaker, Off and On sit in row 1,
        /// columns 1 and 2, the 0 to 100 slider follows at column 3 spanning two columns, and "-"
        /// and "+" sit in row 2, columns 3 and 4. For the master, column stays 1, so the slider
        /// starts at column 1 and the buttons sit at columns 1 and 2.
        /// </summary>
        DeviceClass CreateSpeakerDevice(string deviceName, string deviceID, bool master = false)
        {
            var device = CreateDevice(deviceName, deviceID, 4, true);
            if (device != null)
            {
                int dvref = device.get_Ref(m_hs);
                VSPair pair;
                VGPair vgpair;

                int column = 1;
                if (!master)
                {
                    pair = new VSPair(ePairStatusControl.Both);
                    pair.PairType = VSVGPairType.SingleValue;
                    pair.Render = Enums.CAPIControlType.Button;
                    pair.Status = "Off";
                    pair.Value = SPEAKER_STATUS_OFF;
                    pair.Render_Location.Row = 1;
                    pair.Render_Location.Column = column++;
                    m_hs.DeviceVSP_AddPair(dvref, pair);

                    pair = new VSPair(ePairStatusControl.Both);
                    pair.PairType = VSVGPairType.SingleValue;
                    pair.Render = Enums.CAPIControlType.Button;
                    pair.Status = "On";
                    pair.Value = SPEAKER_STATUS_ON;
                    pair.Render_Location.Row = 1;
                    pair.Render_Location.Column = column++;
                    m_hs.DeviceVSP_AddPair(dvref, pair);
                }

                // Range labels read like "Volume=40%"; ControlVolume finds this control by the
                // label "Volume=(value)%".
                pair = new VSPair(ePairStatusControl.Both);
                pair.PairType = VSVGPairType.Range;
                pair.RangeStart = 0;
                pair.RangeEnd = 100;
                pair.RangeStatusPrefix = "Volume=";
                pair.RangeStatusSuffix = "%";
                pair.IncludeValues = true;
                pair.Render = Enums.CAPIControlType.ValuesRangeSlider;
                pair.Render_Location.Row = 1;
                pair.Render_Location.Column = column;
                pair.Render_Location.ColumnSpan = 2;
                m_hs.DeviceVSP_AddPair(dvref, pair);

                pair = new VSPair(ePairStatusControl.Control);
                pair.PairType = VSVGPairType.SingleValue;
                pair.Render = Enums.CAPIControlType.Button;
                pair.Status = "-";
                pair.Value = SPEAKER_CONTROL_VOLUME_DOWN;
                pair.Render_Location.Row = 2;
                pair.Render_Location.Column = column;
                m_hs.DeviceVSP_AddPair(dvref, pair);

                pair = new VSPair(ePairStatusControl.Control);
                pair.PairType = VSVGPairType.SingleValue;
                pair.Render = Enums.CAPIControlType.Button;
                pair.Status = "+";
                pair.Value = SPEAKER_CONTROL_VOLUME_UP;
                pair.Render_Location.Row = 2;
                pair.Render_Location.Column = column + 1;
                m_hs.DeviceVSP_AddPair(dvref, pair);

                // OFF (-2) gets the muted graphic, and the range from ON (-1) to 100 covers ON and
                // every volume; UNKNOWN (-1000) falls in neither pair.
                vgpair = new VGPair();
                vgpair.PairType = VSVGPairType.SingleValue;
                vgpair.Graphic = IMAGES_DIR + "muted.gif";
                vgpair.Set_Value = SPEAKER_STATUS_OFF;
                m_hs.DeviceVGP_AddPair(dvref, vgpair);

                vgpair = new VGPair();
                vgpair.PairType = VSVGPairType.Range;
                vgpair.Graphic = IMAGES_DIR + "notmuted.gif";
                vgpair.RangeStart = SPEAKER_STATUS_ON;
                vgpair.RangeEnd = 100;
                m_hs.DeviceVGP_AddPair(dvref, vgpair);
            }
            return device;
        }

        void SetDeviceGraphic(DeviceClass dev, string graphicPath, double value)
        {
            if (dev == null)
            {
                return;
            }
            int dvref = dev.get_Ref(m_hs);

            var vgpair = new VGPair();
            vgpair.PairType = VSVGPairType.SingleValue;
            vgpair.Graphic = graphicPath;
            vgpair.Set_Value = value;
            m_hs.DeviceVGP_Clear(dvref, value);
            m_hs.DeviceVGP_AddPair(dvref, vgpair);
            m_hs.SetDeviceString(dvref, dev.get_devString(m_hs), true);
        }

        /// <summary>
        /// Creates the device in HomeSeer, saves, then sets its attributes and id. On an exception
        /// it logs and returns what it has: null if the device was never fetched, or else a device
        /// that may lack its id and so is not matched on the next scan.
        /// </summary>
        DeviceClass CreateDevice(string deviceName, string deviceID, int deviceType, bool showValues = false, bool root = false)
        {
            DeviceClass dev = null;
            int dvref = -1;
            try
            {
                dvref = m_hs.NewDeviceRef(deviceName);
                m_hs.SaveEventsDevices();
                dev = (DeviceClass)m_hs.GetDeviceByRef(dvref);
                SetDeviceAttributes(dev, deviceName, deviceType, showValues, root);
                SetDeviceID(dev, deviceID);
            }
            catch (Exception ex)
            {
                Logger.LogError("while creating device " + deviceName + ": " + ex.Message);
                Logger.LogDebug("Stack: " + ex.StackTrace);
            }
            return dev;
        }

        void DeleteDevice(DeviceClass dev)
        {
            if (dev != null)
            {
                m_hs.DeleteDevice(dev.get_Ref(m_hs));
            }
        }

        /// <summary>
        /// Stamps the device with this plug-in's interface and instance, which both device scans
        /// filter on. A child is linked both ways to the root when the root exists: the root gains
        /// the child, and the child's links are replaced by the root alone.
        /// </summary>
        void SetDeviceAttributes(DeviceClass dev, string deviceName, int deviceType, bool showValues = false, bool root = false)
        {
            DeviceTypeInfo dt = new DeviceTypeInfo();
            dt.Device_API = DeviceTypeInfo.eDeviceAPI.Media;
            dt.Device_Type = deviceType;
            dev.set_DeviceType_Set(m_hs, dt);
            dev.set_Address(m_hs, "HOME");
            dev.set_Interface(m_hs, PLUGIN_IN_NAME_SHORT);
            dev.set_InterfaceInstance(m_hs, m_instance);
            // new DateTime() is DateTime.MinValue.
            dev.set_Last_Change(m_hs, new DateTime());
            dev.set_Name(m_hs, deviceName);
            dev.set_Location(m_hs, DEV_LOCATION);
            dev.set_Location2(m_hs, m_instance);
            dev.set_Device_Type_String(m_hs, DEV_TYPE);
            dev.set_ImageLarge(m_hs, IMAGES_DIR + "itunes.png");
            if (showValues)
            {
                dev.MISC_Set(m_hs, HomeSeerAPI.Enums.dvMISC.SHOW_VALUES); // make sure our value gets shown on the device page
            }
            if (root)
            {
                dev.set_Relationship(m_hs, Enums.eRelationship.Parent_Root);
            }
            else
            {
                dev.set_Relationship(m_hs, Enums.eRelationship.Child);
                if (m_rootDev != null)
                {
                    m_rootDev.AssociatedDevice_Add(m_hs, dev.get_Ref(m_hs));
                    dev.AssociatedDevice_ClearAll(m_hs);
                    dev.AssociatedDevice_Add(m_hs, m_rootDev.get_Ref(m_hs));
                }
            }
        }

        #endregion HomeSeer Devices

        /// <summary>
        /// Keeps only ASCII letters and digits, so "Living Room #2" gives "LivingRoom2"; used for
        /// the ini and cover folder names.
        /// </summary>
        private static string RemoveNonAlphanum(string str)
        {
            System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
            return rgx.Replace(str, "");            
        }

        /// <summary>
        /// Looks only at speakers from the last poll and returns true at the first non-local
        /// speaker that is on.
        /// </summary>
        public bool AnyAirplaySpeakerActivated()
        {
            foreach (SpeakerDevice spkDev in m_speakerDevices.Values)
            {
                if (!spkDev.speaker.IsLocalSpeaker() && spkDev.speaker.Active)
                {
                    return true;
                }
            }
            return false;
        }

        public void ToggleSpeakerOnOff(string id)
        {
            SpeakerDevice spkDev;
            if (m_speakerDevices.TryGetValue(id, out spkDev))
            {
                // An active speaker gets its "Off" control and an inactive one its "On" control,
                // matched by label; the control is handed to HomeSeer's control handler rather
                // than sent to the DACP client here.
                var actImg = spkDev.speaker.Active ? "Off" : "On";
                CAPIControl ctrl = m_hs.CAPIGetSingleControl(spkDev.device.get_Ref(m_hs), true, actImg, true, false);
                m_hs.CAPIControlHandler(ctrl);
            }
            else
            {
                Logger.LogError("ToggleSpeakerOnOff: cannot find speaker device " + id);
            }
        }

        void ControlVolume(DeviceClass dev, double volume)
        {
            // This label pattern matches the slider pair from CreateSpeakerDevice; the wanted
            // volume is set on the control before it is handed to HomeSeer.
            var cmd = "Volume=(value)%";
            var ctrl = m_hs.CAPIGetSingleControl(dev.get_Ref(m_hs), true, cmd, true, false);
            ctrl.ControlValue = volume;
            m_hs.CAPIControlHandler(ctrl);
        }

        public void ControlSpeakerVolume(string id, double volume)
        {
            SpeakerDevice spkDev;
            if (m_speakerDevices.TryGetValue(id, out spkDev))
            {
                ControlVolume(spkDev.device, volume);
            }
            else
            {
                Logger.LogError("ControlSpeakerVolume: cannot find speaker device " + id);
            }
        }

        /// <summary>
        /// Does nothing until the master volume device exists.
        /// </summary>
        public void ControlMasterVolume(double volume)
        {
            if (m_masterVolumeDev == null)
            {
                return;
            }
            ControlVolume(m_masterVolumeDev, volume);
        }

        /// <summary>
        /// Runs for speech while this plug-in is the speak proxy. Playback is paused only when the
        /// status device shows playing, and the resume runs on a background thread, so this call
        /// returns once SpeakProxy returns.
        /// </summary>
        public void SpeakIn(int device, string text, bool wait, string host = "")
        {
            bool resumePlay = false;
            if (m_statusDev != null)
            {
                var state = (int)m_statusDev.get_devValue(m_hs);
                if (state == Status.STATE_PLAYING)
                {
                    ButtonPress("Pause", m_statusDev.get_Ref(m_hs));
                    resumePlay = true;
                }
            }


            m_hs.SpeakProxy(device, text, wait, host);
            // Only one resume thread runs at a time. A call that finds one running starts none and
            // leaves the resume to that thread. The flag is set before the thread starts, so a call
            // right after this one already sees it.
            if (resumePlay && !m_resumePlayThreadRunning)
            {
                m_resumePlayThreadRunning = true;
                new Thread(() =>
                {
                    try
                    {
                        // wait while it's still busy speaking
                        while (m_hs.IsSpeakerBusy(host))
                        {
                            Thread.Sleep(200);                            
                        }

                        // increase volume little by little then start the iTunes
                        int masterVolume = (int)m_DacpClient.GetMasterVolume();
                        // Ramps in tenths of the saved master volume, at least 1. With 45, delta
                        // is 4, so the volume goes 4, 8 and so on to 44 and then 45, one step
                        // every 200 ms, about 2.2 seconds in all; Play is pressed at the first,
                        // quiet step.
                        int delta = Math.Max(1, masterVolume / 10);
                        int volume = delta;

                        m_DacpClient.SetMasterVolume(volume);
                        ButtonPress("Play", m_statusDev.get_Ref(m_hs));

                        while (volume < masterVolume)
                        {
                            Thread.Sleep(200);
                            volume = Math.Min(masterVolume, volume + delta);
                            m_DacpClient.SetMasterVolume(volume);
                        }
                        // Brings the devices and player page in line with the final volume and
                        // speakers.
                        PollDevicesAndSpeakers();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("ResumePlayThread. " + ex.Message);
                        Logger.LogDebug("Stack: " + ex.StackTrace);
                    }
                    finally
                    {
                        // Cleared even after an error, so a later SpeakIn can start a new resume
                        // thread.
                        m_resumePlayThreadRunning = false;
                    }
                }).Start();               
            }
        }
    }
}
