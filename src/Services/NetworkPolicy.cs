using Calvomex.ModManager.Services.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Where a web request dials from, applied once by whoever creates the request.
    /// Home for the TLS setup of the global ServicePointManager too.
    /// </summary>
    public static class NetworkPolicy
    {
        /// <summary>
        /// Which hosts have an IPv4 address at all, answered at most once per host: the policy
        /// below runs per connection.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> HasIpv4
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lookup failures are cached as false too, so a host whose lookup failed is dialled over
        /// IPv6 as given.
        /// </summary>
        private static bool HostHasIpv4(string host) => HasIpv4.GetOrAdd(host, name =>
        {
            try { return System.Net.Dns.GetHostAddresses(name).Any(address => address.AddressFamily == AddressFamily.InterNetwork); }
            catch { return false; }
        });

        /// <summary>One note per host per session: the policy runs per connection.</summary>
        private static readonly ConcurrentDictionary<string, bool> Logged
            = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// IPv6 is not dialled when the host has an IPv4 address to use instead, so a dead IPv6
        /// route cannot stall a connection. An IPv6-only host keeps its only way in.
        /// </summary>
        private static readonly BindIPEndPoint Ipv4First = (point, remote, retry) =>
        {
            // Returning null lets the connection use its default local endpoint, so IPv4
            // connections are untouched.
            if (remote.AddressFamily != AddressFamily.InterNetworkV6)
                return null;
            var host = point?.Address?.Host;
            if (string.IsNullOrEmpty(host) || !HostHasIpv4(host))
                return null;
            if (Logged.TryAdd(host, true))
                Logger.Info($"Network: {host} over IPv4, its IPv6 address is skipped");
            // Throwing here makes this IPv6 address fail, so the connection moves to the host's
            // next address.
            throw new NotSupportedException($"IPv6 is skipped for {host}");
        };

        public static void EnsureTls()
        {
            // On Windows 11 the protocol choice is left to the system while .NET itself
            // follows the system default.
            if (LeaveTlsToWindows.Value && ServicePointManager.SecurityProtocol == 0)
                return;

            // Keep whatever is already on and add TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>Puts the IPv4-first policy on an HTTP request; any other request is returned as it is.</summary>
        public static T Apply<T>(T request) where T : WebRequest
        {
            // The delegate is set on the ServicePoint, so it applies to every request sharing that
            // host's connection group.
            if (request is HttpWebRequest http)
                http.ServicePoint.BindIPEndPointDelegate = Ipv4First;
            return request;
        }

        private static readonly Lazy<bool> LeaveTlsToWindows = new Lazy<bool>(() =>
        {
            try
            {
                // Under Wine the Windows build number says nothing about the TLS stack, so TLS 1.2
                // is added explicitly.
                if (EnvironmentInfo.IsWine)
                    return false;
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    int build;
                    // Build 22000 or later counts as Windows 11; a missing or non-numeric value
                    // counts as older.
                    return int.TryParse(key?.GetValue("CurrentBuild") as string, out build) && build >= 22000; // Windows 11
                }
            }
            catch
            {
                return false;
            }
        });
    }
}
