/*
 * Serves a page that sends the browser on to a fixed address through a zero-delay meta refresh,
 * with a plain link as well. A post gets the same page, because GetPagePlugin ignores all its
 * arguments.
 */
using System.Net;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// A page that sends the browser on to another address.
    /// </summary>
    internal class WebRedirect
    {
        private string m_url;

        public WebRedirect(string pageName, string url)
        {
            PageName = pageName;
            m_url = url;
        }

        public string PageName { get; private set; }

        public string GetPagePlugin(string page, string user, int userRights, string queryString)
        {
            // Encoded once, then used for the refresh target, the link href and the link text.
            var url = WebUtility.HtmlEncode(m_url);
            return "<html><head><meta http-equiv=\"refresh\" content=\"0; url=" + url + "\"></head><body><a href=\"" + url + "\">" + url + "</a></body></html>";
        }

        public string postBackProc(string page, string data, string user, int userRights)
        {
            return GetPagePlugin(page, user, userRights, "");
        }
    }
}
