using System;
using System.Drawing;
using System.IO;
using System.Net;

namespace Dmap
{
    /// <summary>
    /// Fetches DMAP content over HTTP from one host and port, adding the session id once one is
    /// set.
    /// </summary>
    public class ContentFetcher
    {
        private IPAddress m_address;
        private ushort m_port;

        public ContentFetcher(IPAddress address, ushort port)
        {
            m_address = address;
            m_port = port;
        }

        /// <summary>
        /// The session id sent with each request; 0 means none.
        /// </summary>
        public int SessionId { get; set; }

        public byte[] Fetch(string path, string query)
        {
            return Fetch(path, query, null, 0);
        }

        /// <summary>
        /// GETs the path with the query; a requestId other than 0 is sent as the
        /// Client-DAAP-Request-ID header.
        /// </summary>
        public byte[] Fetch(string path, string query, WebHeaderCollection extraHeaders, int requestId)
        {
            if (SessionId != 0)
            {
                query = (string.IsNullOrEmpty(query) ? "" : query + "&") + "session-id=" + SessionId;
            }
            UriBuilder uri = new UriBuilder("http", m_address.ToString(), m_port, path);
            uri.Query = query;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            if (extraHeaders != null)
            {
                request.Headers.Add(extraHeaders);
            }
            if (requestId != 0)
            {
                request.Headers.Add("Client-DAAP-Request-ID", requestId.ToString());
            }
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                MemoryStream content = new MemoryStream();
                stream.CopyTo(content);
                return content.ToArray();
            }
        }

        public Image FetchImage(string path, string query, WebHeaderCollection extraHeaders, int requestId)
        {
            return Image.FromStream(new MemoryStream(Fetch(path, query, extraHeaders, requestId)));
        }
    }
}
