using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Dmap;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// Remote control of one iTunes over DACP: login, transport, volumes and speakers. Once
    /// logged in, a Status follows what plays and its events reach this client's events.
    /// </summary>
    internal class DacpClient
    {
        private ContentFetcher m_fetcher;
        private Status m_status;

        public event Status.TrackUpdatedEventHandler TrackUpdated;
        public event Status.StateUpdatedEventHandler StateUpdated;
        public event Status.CoverUpdatedEventHandler CoverUpdated;

        public DacpClient(IPAddress address, ushort port)
        {
            Address = address;
            Port = port;
            m_fetcher = new ContentFetcher(address, port);
        }

        public IPAddress Address { get; private set; }

        public ushort Port { get; private set; }

        /// <summary>
        /// Logs in with the pairing guid (16 hex digits) and starts following the play status.
        /// </summary>
        public void Login(string pairingGuid)
        {
            try
            {
                ContentNode response = Fetch("/login", "pairing-guid=0x" + pairingGuid);
                m_fetcher.SessionId = (int)response.GetChild("dmap.sessionid").Value;
            }
            catch (Exception ex)
            {
                throw new LoginException("Login to " + Address + ":" + Port + " failed", ex);
            }
            m_status = new Status(m_fetcher);
            m_status.TrackUpdated += (o, name, artist, album, genre) => TrackUpdated?.Invoke(this, name, artist, album, genre);
            m_status.StateUpdated += (o, play, repeat, shuffle) => StateUpdated?.Invoke(this, play, repeat, shuffle);
            m_status.CoverUpdated += (o, cover) => CoverUpdated?.Invoke(this, cover);
            m_status.Start();
        }

        /// <summary>
        /// Stops following the status and ends the session; iTunes being gone is no error.
        /// </summary>
        public void Logout()
        {
            if (m_status != null)
            {
                m_status.Stop();
            }
            try
            {
                if (IsLogged())
                {
                    m_fetcher.Fetch("/logout", "");
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Logout: " + ex.Message);
            }
            m_fetcher.SessionId = 0;
        }

        /// <summary>
        /// True while a session is open; Status drops it after repeated failures.
        /// </summary>
        public bool IsLogged()
        {
            return m_fetcher.SessionId != 0;
        }

        /// <summary>
        /// Starts playback; it never pauses, so it is checked against the state first.
        /// </summary>
        public void ControlPlay()
        {
            ContentNode status = Fetch("/ctrl-int/1/playstatusupdate", "revision-number=1");
            if ((byte)status.GetChild("dacp.state").Value != Status.STATE_PLAYING)
            {
                Control("playpause", "");
            }
        }

        public void ControlPause()
        {
            Control("pause", "");
        }

        public void ControlPrev()
        {
            Control("previtem", "");
        }

        public void ControlNext()
        {
            Control("nextitem", "");
        }

        public void ControlShuffle(int state)
        {
            Control("setproperty", "dacp.shufflestate=" + state);
        }

        public void ControlRepeat(int state)
        {
            Control("setproperty", "dacp.repeatstate=" + state);
        }

        public double GetMasterVolume()
        {
            return (int)Fetch("/ctrl-int/1/getproperty", "properties=dmcp.volume").GetChild("dmcp.volume").Value;
        }

        public void SetMasterVolume(double volume)
        {
            Control("setproperty", "dmcp.volume=" + Math.Round(volume));
        }

        /// <summary>
        /// The speakers iTunes reports, each with its relative volume and the absolute volume
        /// it gives with the master.
        /// </summary>
        public List<Speaker> GetSpeakers(out double masterVolume)
        {
            masterVolume = GetMasterVolume();
            List<Speaker> speakers = new List<Speaker>();
            foreach (ContentNode node in (ContentNode[])Fetch("/ctrl-int/1/getspeakers", "").Value)
            {
                if (node.Name != "dmap.dictionary")
                {
                    continue;
                }
                ContentNode active = node.GetChild("dacp.isactive");
                Speaker speaker = new Speaker();
                speaker.ID = (long)node.GetChild("dmap.speakermachineaddress").Value;
                speaker.Name = (string)node.GetChild("dmap.itemname").Value;
                speaker.Active = active != null && (byte)active.Value == 1;
                speaker.RelativeVolume = (int)node.GetChild("dmcp.volume").Value;
                speaker.CalculateAbsoluteFromMaster(masterVolume);
                speakers.Add(speaker);
            }
            return speakers;
        }

        /// <summary>
        /// Makes the active speakers of the list the ones iTunes plays on.
        /// </summary>
        public void SetSpeakers(List<Speaker> speakers)
        {
            Control("setspeakers", "speaker-id=" + string.Join(",", speakers.Where(s => s.Active).Select(SpeakerId)));
        }

        /// <summary>
        /// Sets one speaker's absolute volume and answers the master volume. A speaker's level is
        /// relative to the master: raising one above the master raises the master, and the other
        /// active speakers keep their absolute levels.
        /// </summary>
        public double SetSpeakerVolume(List<Speaker> speakers, Speaker speaker, double volume, double masterVolume)
        {
            if (volume > masterVolume)
            {
                SetMasterVolume(volume);
                foreach (Speaker other in speakers)
                {
                    if (other.Active && other.ID != speaker.ID)
                    {
                        other.CalculateRelativeFromMaster(volume);
                        SetRelativeVolume(other);
                    }
                }
                masterVolume = volume;
            }
            speaker.AbsoluteVolume = volume;
            speaker.CalculateRelativeFromMaster(masterVolume);
            SetRelativeVolume(speaker);
            return masterVolume;
        }

        private void SetRelativeVolume(Speaker speaker)
        {
            Control("setproperty", "dmcp.volume=" + Math.Round(speaker.RelativeVolume) + "&include-speaker-id=" + SpeakerId(speaker));
        }

        private static string SpeakerId(Speaker speaker)
        {
            return speaker.IsLocalSpeaker() ? "0" : "0x" + speaker.GetIdAsHex();
        }

        private void Control(string command, string query)
        {
            m_fetcher.Fetch("/ctrl-int/1/" + command, query);
        }

        private ContentNode Fetch(string path, string query)
        {
            return ContentParser.Parse(ContentCodeBag.Default, m_fetcher.Fetch(path, query), false);
        }
    }
}
