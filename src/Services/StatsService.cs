/*
 * Sends one anonymous install-complete event to the Google Analytics Measurement Protocol
 * endpoint. The JSON body and the client id are prepared on the caller's thread, where the
 * configuration is read and may be saved, and only the HTTP POST runs on a thread-pool task. The
 * static _networkBlocked flag is shared by every call: after one send fails, later calls return a
 * completed task without building or sending anything. Failures on either side are logged and
 * never thrown to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Services
{
    public static class StatsService
    {
        private const string Endpoint = "https://www.google-analytics.com/mp/collect";

        // Fire-and-forget anonymous send over HttpWebRequest. A failed send is swallowed:
        // it must never surface as an install problem.
        private static bool _networkBlocked;

        public static Task SendInstallComplete(ConfigurationService configuration, int modsCount)
        {
            string json;
            try
            {
                // Returns early when the options are missing, statistics sharing is off, or an
                // earlier send in this session failed.
                if (configuration?.Config?.Options == null || !configuration.Config.Options.ShareStatistics
                    || _networkBlocked || string.IsNullOrEmpty("G-XXXXXXXXXX"))
                {
                    return Task.CompletedTask;
                }

                string clientId = configuration.Config.Options.StatsClientId;
                // The id is saved before any send starts, so later installs report the same client
                // even if this send fails.
                if (string.IsNullOrEmpty(clientId))
                {
                    // Mint and persist a stable anonymous id on first send.
                    clientId = Guid.NewGuid().ToString();
                    configuration.Config.Options.StatsClientId = clientId;
                    configuration.Save();
                }

                string osVersion = Environment.OSVersion.Version.ToString();
                string modpackVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                // modsCount goes in as a bare JSON number, and the same client id fills both
                // client_id and installer_id.
                json = "{\"client_id\":\"" + clientId + "\",\"events\":["
                    + "{\"name\":\"install_complete\",\"params\":{"
                    + "\"modpack_version\":\"" + modpackVersion + "\","
                    + "\"components_count\":" + modsCount + ","
                    + "\"os_version\":\"" + osVersion + "\","
                    + "\"installer_type\":\"manager\","
                    + "\"installer_id\":\"" + clientId + "\"}}]}";
            }
            catch (Exception exc)
            {
                Logger.Error("Stats: unexpected failure", exc);
                return Task.CompletedTask;
            }

            // The returned task can be awaited, but the catch below means it never faults.
            return Task.Run(() =>
            {
                try
                {
                    // The GA4 Measurement Protocol stream id and API secret.
                    const string measurementId = "G-XXXXXXXXXX";
                    const string apiSecret = "YOUR_API_SECRET";
                    string endpoint = Endpoint + "?measurement_id="
                        + measurementId + "&api_secret=" + apiSecret;
                    var httpRequest = (HttpWebRequest)WebRequest.Create(endpoint);
                    httpRequest.Method = "POST";
                    httpRequest.ContentType = "application/json";
                    // Both limits are 3000 ms, so a stalled connection ends the task after a few
                    // seconds instead of hanging.
                    httpRequest.Timeout = 3000;
                    httpRequest.ReadWriteTimeout = 3000;
                    byte[] payload = Encoding.UTF8.GetBytes(json);
                    httpRequest.ContentLength = payload.Length;
                    using (Stream requestStream = httpRequest.GetRequestStream())
                    {
                        requestStream.Write(payload, 0, payload.Length);
                    }

                    // An error status makes GetResponse throw, which lands in the catch and blocks
                    // further sends; disposing the response releases the connection.
                    using (httpRequest.GetResponse()) { }
                    Logger.Info("Stats: install_complete sent (" + modsCount + " mods)");
                }
                catch (Exception exc)
                {
                    // One failed send disables the sender for the session.
                    _networkBlocked = true;
                    Logger.Info("Stats: send failed, no further attempts this session (" + exc.Message + ")");
                }
            });
        }
    }
}
