using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;

namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// Browses mDNS for iTunes' DACP service and tells of each instance as it is resolved.
    /// </summary>
    internal class ITunesDiscoverer
    {
        public const string SERVICE_TYPE = "_touch-able._tcp";

        public delegate void ITunesAddedEventHandler(object o, string name, IPAddress ip, UInt16 port);

        public event ITunesAddedEventHandler ITunesAdded;

        private MulticastService m_mdns;
        private ServiceDiscovery m_serviceDiscovery;

        /// <summary>
        /// Starts listening and asks the network for the iTunes instances there.
        /// </summary>
        public void Start()
        {
            m_mdns = new MulticastService();
            m_serviceDiscovery = new ServiceDiscovery(m_mdns);
            m_serviceDiscovery.ServiceInstanceDiscovered += (o, e) => m_mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
            m_mdns.AnswerReceived += OnAnswerReceived;
            m_mdns.Start();
            m_serviceDiscovery.QueryServiceInstances(SERVICE_TYPE);
        }

        /// <summary>
        /// Raises ITunesAdded for each service record of an answer whose host has an IPv4
        /// address in it, and asks for that address when it is missing.
        /// </summary>
        private void OnAnswerReceived(object sender, MessageEventArgs e)
        {
            var records = e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList();
            foreach (SRVRecord srv in records.OfType<SRVRecord>())
            {
                if (!srv.Name.ToString().EndsWith("." + SERVICE_TYPE + ".local", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var addresses = records.OfType<ARecord>().Where(a => a.Name == srv.Target).ToList();
                if (addresses.Count == 0)
                {
                    m_mdns.SendQuery(srv.Target, type: DnsType.A);
                }
                foreach (ARecord address in addresses)
                {
                    Logger.LogDebug("iTunes found: " + srv.Name + " at " + address.Address + ":" + srv.Port);
                    // Answers arrive on each interface's own thread; one at a time, a handler that
                    // logs in sees the login of the one before.
                    lock (this)
                    {
                        ITunesAdded?.Invoke(this, srv.Name.Labels[0], address.Address, srv.Port);
                    }
                }
            }
        }
    }
}
