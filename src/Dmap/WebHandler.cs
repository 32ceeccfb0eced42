using System.Net.Sockets;
using System.Collections.Specialized;
using ICSharpCode.SharpZipLib.Zip;

namespace Dmap
{
    /// <summary>
    /// A delegate for the RequestReceived event. This event happen when DAAP Sharing has been started and client request a file.
    /// </summary>
    internal delegate bool WebHandler(Socket client, string user, string path, NameValueCollection query, int range);
}
