/*
 * Renders the plug-in's player page as HTML from state cached in fields, which the On...Updated
 * methods overwrite as the plug-in receives news from iTunes. A post is parsed as URL-encoded form
 * data and dispatched by its action field to the DacpClient or to ITunesApp. The answer is the
 * page rebuilt from the cache as it stands at that moment. Speaker forms name a speaker by its hex
 * id, which postBackProc hands back to ITunesApp as a string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// The player page: what plays, its state, cover, master volume and speakers, as the plug-in
    /// last told it, with buttons and fields that act on iTunes.
    /// </summary>
    internal class WebPlayer
    {
        /// <summary>
        /// These four fields stay empty until the first OnTrackUpdated.
        /// </summary>
        private string m_trackName = "";
        private string m_trackArtist = "";
        private string m_trackAlbum = "";
        private string m_trackGenre = "";
        /// <summary>
        /// Shown until OnCoverUpdated supplies a path; the path becomes the img src, HTML-encoded
        /// but otherwise unchanged.
        /// </summary>
        private string m_coverPath = ITunesApp.IMAGES_DIR + "nocover.png";
        /// <summary>
        /// Until OnStateUpdated runs, this starting value decides the State row; that row reads
        /// Playing or Paused only for the matching Status constants and Stopped for any other
        /// value.
        /// </summary>
        private int m_playStatus = -1;
        private int m_repeatStatus = Status.REPEAT_OFF;
        private int m_shuffleStatus = Status.SHUFFLE_OFF;
        /// <summary>
        /// Stays 0 until OnVolumeUpdated runs; the value is used both as the slider position and as
        /// the percentage text.
        /// </summary>
        private int m_volume;
        /// <summary>
        /// Empty until the first speaker update, so no speaker rows are drawn before it.
        /// </summary>
        private List<Speaker> m_speakers = new List<Speaker>();
        private bool m_airplayActivated;

        public WebPlayer(string pageName)
        {
            PageName = pageName;
        }

        public string PageName { get; private set; }

        public void OnTrackUpdated(string trackName, string trackArtist, string trackAlbum, string trackGenre)
        {
            m_trackName = trackName;
            m_trackArtist = trackArtist;
            m_trackAlbum = trackAlbum;
            m_trackGenre = trackGenre;
        }

        public void OnStateUpdated(int playStatus, int repeatStatus, int shuffleStatus)
        {
            m_playStatus = playStatus;
            m_repeatStatus = repeatStatus;
            m_shuffleStatus = shuffleStatus;
        }

        public void OnCoverUpdated(string path)
        {
            m_coverPath = path;
        }

        public void OnVolumeUpdated(int volume)
        {
            m_volume = volume;
        }

        /// <summary>
        /// Takes the speakers of the poll that has just ended.
        /// </summary>
        public void OnSpeakersUpdated()
        {
            // Reads the speakers and the AirPlay flag from the app at call time, not from
            // arguments, so this must run after the app has stored the results of the poll.
            var app = ITunesApp.GetInstance();
            m_speakers = app.Speakers;
            m_airplayActivated = app.AnyAirplaySpeakerActivated();
        }

        public string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            return BuildPage();
        }

        /// <summary>
        /// Acts on the button or field posted, then answers the page as it now stands. Without a
        /// client (no host saved) nothing is done.
        /// </summary>
        public string postBackProc(string page, string data, string user, int userRights)
        {
            var app = ITunesApp.GetInstance();
            // A field that is missing gives null; a null action matches no case, and a null volume
            // makes TryParse fail.
            var form = HttpUtility.ParseQueryString(data);
            var client = app.DacpClient;
            double volume;
            // Parsed with the invariant culture, so "42.5" reads the same whatever the server's
            // locale. When parsing fails, hasVolume is false, volume is 0, and both volume cases
            // do nothing.
            bool hasVolume = double.TryParse(form["volume"], NumberStyles.Float, CultureInfo.InvariantCulture, out volume);
            // A null client skips every action, but the page is still built and returned below.
            if (client != null)
            {
                // A string switch compares ordinally, so the action must match the button value
                // exactly, case included.
                switch (form["action"])
                {
                    case "Play":
                        client.ControlPlay();
                        break;
                    case "Pause":
                        client.ControlPause();
                        break;
                    case "Previous":
                        client.ControlPrev();
                        break;
                    case "Next":
                        client.ControlNext();
                        break;
                    case "volume":
                        if (hasVolume)
                        {
                            app.ControlMasterVolume(volume);
                        }
                        break;
                    case "toggle":
                        // The speaker field holds the hex id that BuildPage wrote into the form;
                        // it is passed on as a string, or as null when it is missing.
                        app.ToggleSpeakerOnOff(form["speaker"]);
                        break;
                    case "speakervolume":
                        if (hasVolume)
                        {
                            // The slider this value comes from was drawn at the speaker's absolute
                            // volume, not its volume relative to the master.
                            app.ControlSpeakerVolume(form["speaker"], volume);
                        }
                        break;
                }
            }
            return BuildPage();
        }

        private string BuildPage()
        {
            var app = ITunesApp.GetInstance();
            var sb = new StringBuilder();
            sb.Append("<html><head><title>iTunes DAAP Player</title></head><body>");
            sb.Append("<h1>iTunes DAAP Player</h1>");
            // The notice is added in front of the page, and the cached values are still drawn
            // below it.
            if (app.DacpClient == null)
            {
                sb.Append("<p>No iTunes host is saved: set one on the Config page.</p>");
            }
            // Encoded because the path is placed inside a quoted attribute.
            sb.Append("<img id=\"cover\" src=\"" + WebUtility.HtmlEncode(m_coverPath) + "\" width=\"128\" height=\"128\">");
            sb.Append("<table>");
            AppendRow(sb, "Track", m_trackName);
            AppendRow(sb, "Artist", m_trackArtist);
            AppendRow(sb, "Album", m_trackAlbum);
            AppendRow(sb, "Genre", m_trackGenre);
            AppendRow(sb, "State", m_playStatus == Status.STATE_PLAYING ? "Playing" : m_playStatus == Status.STATE_PAUSED ? "Paused" : "Stopped");
            AppendRow(sb, "Shuffle", m_shuffleStatus == Status.SHUFFLE_ON ? "On" : "Off");
            // Any repeat value other than REPEAT_ALL and REPEAT_SINGLE reads Off, REPEAT_OFF
            // included.
            AppendRow(sb, "Repeat", m_repeatStatus == Status.REPEAT_ALL ? "All" : m_repeatStatus == Status.REPEAT_SINGLE ? "One" : "Off");
            AppendRow(sb, "AirPlay", m_airplayActivated ? "On" : "Off");
            sb.Append("</table>");
            sb.Append("<form method=\"post\">");
            // Each button posts action set to its own label, which is the exact string that
            // postBackProc's switch looks for.
            foreach (var action in new[] { "Previous", "Play", "Pause", "Next" })
            {
                sb.Append("<button name=\"action\" value=\"" + action + "\">" + action + "</button> ");
            }
            sb.Append("</form>");
            sb.Append("<form method=\"post\"><input type=\"hidden\" name=\"action\" value=\"volume\">");
            // The volume is an int, so it is written into the markup without encoding.
            sb.Append("Master volume: <input type=\"range\" name=\"volume\" min=\"0\" max=\"100\" value=\"" + m_volume + "\"> " + m_volume + "% ");
            sb.Append("<input type=\"submit\" value=\"Set\"></form>");
            sb.Append("<table><tr><th>Speaker</th><th></th><th>Volume</th></tr>");
            foreach (Speaker speaker in m_speakers)
            {
                // The same hex id goes into both forms of the row as the speaker field.
                var id = speaker.GetIdAsHex();
                sb.Append("<tr><td>" + WebUtility.HtmlEncode(speaker.Name) + "</td><td>");
                sb.Append("<form method=\"post\"><input type=\"hidden\" name=\"action\" value=\"toggle\"><input type=\"hidden\" name=\"speaker\" value=\"" + id + "\">");
                sb.Append("<input type=\"submit\" value=\"" + (speaker.Active ? "On" : "Off") + "\"></form></td><td>");
                sb.Append("<form method=\"post\"><input type=\"hidden\" name=\"action\" value=\"speakervolume\"><input type=\"hidden\" name=\"speaker\" value=\"" + id + "\">");
                // The cast truncates, so an absolute volume of 37.9 is shown as 37 and is posted
                // as 37 if the slider is not moved.
                sb.Append("<input type=\"range\" name=\"volume\" min=\"0\" max=\"100\" value=\"" + (int)speaker.AbsoluteVolume + "\"> " + (int)speaker.AbsoluteVolume + "% ");
                sb.Append("<input type=\"submit\" value=\"Set\"></form></td></tr>");
            }
            sb.Append("</table></body></html>");
            return sb.ToString();
        }

        private static void AppendRow(StringBuilder sb, string label, string value)
        {
            // The label also becomes the cell id in lower case, so "Track" gives id "track"; only
            // the value is HTML-encoded.
            sb.Append("<tr><th>" + label + "</th><td id=\"" + label.ToLower() + "\">" + WebUtility.HtmlEncode(value) + "</td></tr>");
        }
    }
}
