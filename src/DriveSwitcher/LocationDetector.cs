using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DriveSwitcher
{
    /// <summary>
    /// Unknown means the settings can't be checked, for example no server or a bad IP. Away means
    /// they were checked and the server wasn't reachable.
    /// </summary>
    public enum NetLocation { Unknown, Home, Away }

    public static class LocationDetector
    {
        /// <summary>
        /// A full round at 1500 ms, then all addresses again at 2500 ms. With no answer, a
        /// detection takes about 4 s of probing, plus up to 4 s for each DNS lookup.
        /// </summary>
        private const int ProbeMs = 1500;
        private const int SlowProbeMs = 2500;

        /// <summary>Which location the machine is standing at, and why.</summary>
        public static NetLocation Detect(SiteConfig site, out string reason)
        {
            return Detect(site.ServerName, site.ServerIps, site.Port, site.RequireNameMatch, out reason);
        }

        public static NetLocation Detect(string serverName, IList<string> serverIps,
                                         int port, bool requireNameMatch, out string reason)
        {
            serverName = (serverName ?? "").Trim();
            // Blank entries are dropped, so a trailing comma in the list is harmless.
            var ips = (serverIps ?? new List<string>()).Select(s => s.Trim())
                                                       .Where(s => s.Length > 0).ToList();

            if (serverName.Length == 0 && ips.Count == 0)
            {
                reason = "Server name and IP address are not set";
                return NetLocation.Unknown;
            }

            var addresses = new List<IPAddress>();
            foreach (string text in ips)
            {
                IPAddress ip;
                // One bad address makes the whole result Unknown rather than being skipped, so a
                // typo can't quietly narrow the check.
                if (!IPAddress.TryParse(text, out ip))
                {
                    reason = "'" + text + "' is not a valid IP address";
                    return NetLocation.Unknown;
                }
                addresses.Add(ip);
            }

            bool addressGiven = addresses.Count > 0;

            // No IP configured - does the server name resolve at all?
            if (!addressGiven)
            {
                var resolved = Resolve(serverName);
                if (resolved == null || resolved.Length == 0)
                {
                    reason = serverName + " could not be found";
                    return NetLocation.Away;
                }
                addresses.AddRange(resolved);
            }

            // Any of the addresses answering means you're there. A computer with more than one
            // network port is often reachable on all of them - wired, wireless and a VPN, say.
            IPAddress responded = FirstAnswering(addresses, port, ProbeMs)
                               ?? FirstAnswering(addresses, port, SlowProbeMs);

            if (responded == null)
            {
                reason = addresses.Count == 1
                    ? addresses[0] + ":" + port + " did not answer"
                    : "none of " + string.Join(", ", addresses) + " answered on port " + port;
                return NetLocation.Away;
            }

            // The server name and an IP address are two ways of checking the same thing:
            // the address shows you can reach the box, the name shows its network name still
            // points at those addresses - so a stale IP entry isn't what's switching drives.
            if (requireNameMatch && serverName.Length > 0 && addressGiven)
            {
                var nameAddresses = Resolve(serverName);
                if (nameAddresses == null || nameAddresses.Length == 0)
                {
                    reason = responded + " answered, but " + serverName + " could not be found";
                    return NetLocation.Away;
                }

                // SameAddress also matches an IPv4 address with its IPv4-mapped IPv6 form.
                if (!nameAddresses.Any(a => addresses.Any(ip => SameAddress(a, ip))))
                {
                    reason = serverName + " is at " +
                             string.Join(", ", nameAddresses.Select(a => a.ToString())) +
                             ", which isn't one of its addresses (" + string.Join(", ", addresses) + ")";
                    return NetLocation.Away;
                }
            }

            reason = (serverName.Length > 0 ? serverName + " " : "") +
                     "reachable at " + responded + ":" + port;
            return NetLocation.Home;
        }

        private static bool SameAddress(IPAddress a, IPAddress b)
        {
            if (a.Equals(b)) return true;
            return (a.IsIPv4MappedToIPv6 && a.MapToIPv4().Equals(b)) ||
                   (b.IsIPv4MappedToIPv6 && b.MapToIPv4().Equals(a));
        }

        /// <summary>First address that answers on the port, trying them all at once.</summary>
        private static IPAddress FirstAnswering(List<IPAddress> ips, int port, int timeoutMs)
        {
            // All probes run at once, and WaitAll waits for the slowest, so each round lasts up to
            // timeoutMs. The result is the first address in list order that answered, not the
            // fastest. An empty list returns null.
            Task<bool>[] probes = ips.Select(ip => Task.Run(() => CanConnect(ip, port, timeoutMs))).ToArray();
            Task.WaitAll(probes);

            for (int i = 0; i < ips.Count; i++)
                if (probes[i].Result) return ips[i];
            return null;
        }

        private static IPAddress[] Resolve(string name)
        {
            try
            {
                Task<IPAddress[]> t = Dns.GetHostAddressesAsync(name);
                // A lookup that takes longer than 4000 ms, or any exception, counts as not found.
                return t.Wait(4000) ? t.Result : null;
            }
            catch { return null; }
        }

        private static bool CanConnect(IPAddress ip, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient(ip.AddressFamily))
                {
                    IAsyncResult attempt = client.BeginConnect(ip, port, null, null);
                    // On timeout the client is disposed by the using, which abandons the pending
                    // attempt.
                    if (!attempt.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    client.EndConnect(attempt);
                    return client.Connected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts commas, semicolons, spaces and line breaks, so people can write an address
        /// each to a line or keep them all on one.
        /// </summary>
        public static List<string> SplitIps(string text)
        {
            // Only exact duplicate strings are removed, after trimming.
            return (text ?? "").Split(new[] { ',', ';', ' ', '\r', '\n', '\t' },
                                      StringSplitOptions.RemoveEmptyEntries)
                               .Select(s => s.Trim()).Distinct().ToList();
        }
    }
}
