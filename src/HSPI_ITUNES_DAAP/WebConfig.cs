/*
 * Serves the plug-in's configuration page and handles the two forms it posts. Both a plain GET and
 * each post rebuild the whole page through BuildPage, and a post adds a result message. The host,
 * the speech setting and the connection state all come from the ITunesApp singleton, so the page
 * always shows the state as it is after the post.
 */
using System.Net;
using System.Text;
using System.Web;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// The configuration page: the iTunes host, pausing while HomeSeer speaks, and the
    /// connection as it stands.
    /// </summary>
    internal class WebConfig
    {
        public WebConfig(string pageName)
        {
            PageName = pageName;
        }

        public string PageName { get; private set; }

        public string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            // A plain visit shows the page with no message.
            return BuildPage("");
        }

        /// <summary>
        /// A post of the host form saves a valid IP address and logs in to it; a post of the
        /// speech form saves the checkbox.
        /// </summary>
        public string postBackProc(string page, string data, string user, int userRights)
        {
            var app = ITunesApp.GetInstance();
            // The hidden form field tells which form was posted; any other value leaves settings
            // untouched and shows the page without a message.
            var form = HttpUtility.ParseQueryString(data);
            var message = "";
            if (form["form"] == "host")
            {
                // A missing host field becomes empty text, which then fails to parse.
                var host = (form["host"] ?? "").Trim();
                IPAddress address;
                // The saved text must be the address as iTunes announces it, or discovery will
                // not match it.
                if (IPAddress.TryParse(host, out address) && address.ToString() == host)
                {
                    app.SetITunesServer(address);
                    // The message reports whether a session is open once SetITunesServer has
                    // returned.
                    message = app.IsLoggedToITunes() ? "Connected to iTunes at " + host : "Saved, but iTunes does not answer at " + host;
                }
                else
                {
                    message = "Not saved: \"" + host + "\" is not an IP address such as 192.168.1.20.";
                }
            }
            else if (form["form"] == "speech")
            {
                // A browser leaves an unchecked box out of the post, so form["pause"] is null and
                // the setting becomes false.
                app.PauseWhenHSIsSpeaking = form["pause"] == "on";
                message = "Saved.";
            }
            return BuildPage(message);
        }

        private string BuildPage(string message)
        {
            var app = ITunesApp.GetInstance();
            // The field shows the saved host, so after a refused post it still holds the earlier
            // value.
            var host = app.HS.GetINISetting(ITunesApp.INI_SECTION_DAAP_SERVER, "host", "", app.IniFile);
            var client = app.DacpClient;
            var sb = new StringBuilder();
            sb.Append("<html><head><title>iTunes DAAP Plug-In Configuration</title></head><body>");
            sb.Append("<h1>iTunes DAAP Configuration</h1>");
            if (message != "")
            {
                // The message can carry the posted host text, so it is encoded to show as plain
                // text.
                sb.Append("<p id=\"message\"><b>" + WebUtility.HtmlEncode(message) + "</b></p>");
            }
            // client is read only when logged in.
            sb.Append("<p id=\"connection\">" + (app.IsLoggedToITunes() ? "Connected to " + client.Address + ":" + client.Port : "Not connected") + "</p>");
            sb.Append("<form method=\"post\"><input type=\"hidden\" name=\"form\" value=\"host\">");
            sb.Append("iTunes host (IP address): <input name=\"host\" value=\"" + WebUtility.HtmlEncode(host) + "\"> ");
            sb.Append("<input type=\"submit\" value=\"Save\"></form>");
            sb.Append("<form method=\"post\"><input type=\"hidden\" name=\"form\" value=\"speech\">");
            // The checkbox starts checked when the setting is on.
            sb.Append("<label><input type=\"checkbox\" name=\"pause\" value=\"on\"" + (app.PauseWhenHSIsSpeaking ? " checked" : "") + "> Pause iTunes while HomeSeer speaks</label> ");
            sb.Append("<input type=\"submit\" value=\"Save\"></form>");
            sb.Append("</body></html>");
            return sb.ToString();
        }
    }
}
