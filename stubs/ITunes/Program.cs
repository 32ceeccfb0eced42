// Stand-in for iTunes: a console program that answers DACP (iTunes' remote-control protocol) on a
// port, from a player state of its own, and announces itself over mDNS as iTunes does.
// Arguments: --port 3689 --name iTunes --guid 0000000000000002 --tracks tracks.txt --address IP
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Makaretu.Dns;

namespace ITunesStandIn
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var settings = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                settings[args[i].TrimStart('-')] = args[i + 1];
            }
            Func<string, string, string> setting = (key, fallback) => settings.ContainsKey(key) ? settings[key] : fallback;

            var port = ushort.Parse(setting("port", "3689"));
            var name = setting("name", "iTunes");
            var tracksFile = setting("tracks", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tracks.txt"));
            var tracks = File.ReadAllLines(tracksFile).Where(l => l.Trim() != "").Select(l => l.Split('|')).ToList();

            var server = new DacpServer(tracks, setting("guid", "0000000000000002"));
            server.Start(port);
            Console.WriteLine("iTunes stand-in \"{0}\" answers DACP on port {1}", name, port);

            // Announced on every interface's addresses, or on the one address given.
            var address = setting("address", null);
            var mdns = new MulticastService();
            var discovery = new ServiceDiscovery(mdns);
            mdns.Start();
            var profile = new ServiceProfile(name, "_touch-able._tcp", port, address == null ? MulticastService.GetIPAddresses() : new[] { IPAddress.Parse(address) });
            discovery.Advertise(profile);
            discovery.Announce(profile);
            Console.WriteLine("Announced as {0} at {1}", profile.FullyQualifiedName, string.Join(", ", profile.Resources.OfType<AddressRecord>().Select(a => a.Address)));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
