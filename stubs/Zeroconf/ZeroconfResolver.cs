// Stand-in for the Zeroconf NuGet package (not served here). It holds only what ASLConnector.cs
// uses: ZeroconfResolver.BrowseDomainsAsync and ResolveAsync, and a host's IPAddress, IPAddresses
// and Services (each with Name, ServiceName and Port). The mDNS itself is done by the served
// Makaretu.Dns.Multicast package.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    /// <summary>One service instance that a host announces.</summary>
    public class ZeroconfService
    {
        /// <summary>The service type, e.g. "_http._tcp.local." (with the trailing dot).</summary>
        public string Name { get; internal set; }
        /// <summary>The instance's full name, e.g. "Printer._http._tcp.local.".</summary>
        public string ServiceName { get; internal set; }
        public int Port { get; internal set; }
    }

    /// <summary>A host that answered, with its addresses (IPv4 first) and the services it announced.</summary>
    public class ZeroconfHost
    {
        public string IPAddress => IPAddresses.FirstOrDefault();
        public IReadOnlyList<string> IPAddresses { get; internal set; }
        /// <summary>Keyed by the instance's full name (ZeroconfService.ServiceName).</summary>
        public IReadOnlyDictionary<string, ZeroconfService> Services { get; internal set; }
    }

    public static class ZeroconfResolver
    {
        /// <summary>How long a call listens for answers when no scan time is given.</summary>
        public static readonly TimeSpan DefaultScanTime = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Asks the network which service types are announced ("_services._dns-sd._udp.local").
        /// Each key is a service type ("_x._tcp.local."); its elements are the addresses that
        /// answered with it. Empty when nothing answers within the scan time.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime = default,
            CancellationToken cancellationToken = default)
        {
            var found = new ConcurrentQueue<KeyValuePair<string, string>>();
            await ScanAsync(scanTime, cancellationToken,
                mdns => mdns.SendQuery(ServiceDiscovery.ServiceName, type: DnsType.PTR),
                (mdns, e) =>
                {
                    foreach (var ptr in Records(e.Message).OfType<PTRRecord>())
                        if (ptr.Name == ServiceDiscovery.ServiceName)
                            found.Enqueue(new(Dotted(ptr.DomainName), e.RemoteEndPoint?.Address.ToString()));
                });
            return found.ToLookup(p => p.Key, p => p.Value);
        }

        /// <summary>
        /// Asks for the instances of each service type in <paramref name="protocols"/>, follows them to
        /// their SRV (port, target host) and A/AAAA (address) records, and returns one host per
        /// target host. An instance whose SRV record did not come is left out. No protocols: empty at once.
        /// </summary>
        public static async Task<IReadOnlyList<ZeroconfHost>> ResolveAsync(IEnumerable<string> protocols,
            TimeSpan scanTime = default, CancellationToken cancellationToken = default)
        {
            var types = new HashSet<string>(protocols.Select(p => Dotted(p)), StringComparer.OrdinalIgnoreCase);
            if (types.Count == 0)
                return Array.Empty<ZeroconfHost>();
            var records = new ConcurrentQueue<(ResourceRecord Record, string From)>();
            var asked = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            await ScanAsync(scanTime, cancellationToken,
                mdns => { foreach (var t in types) mdns.SendQuery(t.TrimEnd('.'), type: DnsType.PTR); },
                (mdns, e) =>
                {
                    foreach (var r in Records(e.Message))
                    {
                        records.Enqueue((r, e.RemoteEndPoint?.Address.ToString()));
                        // Ask once for what an answer points at and was not sent along with it.
                        if (r is PTRRecord ptr && types.Contains(Dotted(ptr.Name)) && asked.TryAdd("SRV " + ptr.DomainName, true))
                            mdns.SendQuery(ptr.DomainName, type: DnsType.SRV);
                        else if (r is SRVRecord srv && asked.TryAdd("A " + srv.Target, true))
                            mdns.SendQuery(srv.Target, type: DnsType.A);
                    }
                });

            var all = records.ToArray();
            var hosts = new Dictionary<string, (List<string> Ips, Dictionary<string, ZeroconfService> Services)>();
            var instances = all.Select(x => x.Record).OfType<PTRRecord>().Where(p => types.Contains(Dotted(p.Name)))
                .Select(p => (Type: Dotted(p.Name), Instance: p.DomainName)).Distinct();
            foreach (var (type, instance) in instances)
            {
                var srvFrom = all.Where(x => x.Record is SRVRecord && x.Record.Name == instance).ToList();
                if (srvFrom.Count == 0)
                    continue;
                var srv = (SRVRecord)srvFrom[0].Record;
                var ips = all.Select(x => x.Record).OfType<AddressRecord>().Where(a => a.Name == srv.Target)
                    .Select(a => a.Address).OrderBy(a => a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).ToList();
                if (ips.Count == 0) // no address record: take the address the SRV answer came from
                    ips.AddRange(srvFrom.Select(x => x.From).Where(a => a != null));
                var key = Dotted(srv.Target);
                if (!hosts.TryGetValue(key, out var host))
                    hosts[key] = host = (new List<string>(), new Dictionary<string, ZeroconfService>());
                host.Ips.AddRange(ips.Except(host.Ips).ToList());
                host.Services[Dotted(instance)] = new ZeroconfService { Name = type, ServiceName = Dotted(instance), Port = srv.Port };
            }
            return hosts.Values.Where(h => h.Ips.Count > 0)
                .Select(h => new ZeroconfHost { IPAddresses = h.Ips, Services = h.Services }).ToList();
        }

        // Starts mDNS, sends the first queries, hands every answer to onAnswer for the scan time, stops.
        static async Task ScanAsync(TimeSpan scanTime, CancellationToken cancellationToken,
            Action<MulticastService> query, Action<MulticastService, MessageEventArgs> onAnswer)
        {
            using var mdns = new MulticastService();
            mdns.AnswerReceived += (s, e) =>
            {
                try { onAnswer(mdns, e); }
                catch (Exception) { } // a malformed or late answer is ignored, as if never heard
            };
            mdns.Start();
            try
            {
                query(mdns);
                await Task.Delay(scanTime > TimeSpan.Zero ? scanTime : DefaultScanTime, cancellationToken);
            }
            finally
            {
                mdns.Stop();
            }
        }

        static IEnumerable<ResourceRecord> Records(Message m) => m.Answers.Concat(m.AdditionalRecords);

        // Names as the callers write them: "_x._tcp.local." with the trailing dot.
        static string Dotted(object name) => name.ToString().TrimEnd('.') + ".";
    }
}
