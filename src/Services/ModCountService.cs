using Calvomex.ModManager.Services.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Counts what people install, for the download counters on the catalog.
    /// Reports the ids of newly installed mods, once a day the region, language and system, and
    /// a random client id. Fire and forget: a blocked or unreachable endpoint costs nothing.
    /// </summary>
    public static class ModCountService
    {
        private const string Endpoint = "https://installs.example/count";

        private const string CountsEndpoint = "https://installs.example/counts?game=";

        private const string Game = "WoT";

        /// <summary>
        /// How many newly installed mods one launch reports. A reinstall storm should reach the
        /// counters, not melt a free tier request budget.
        /// </summary>
        private const int MaxMods = 300;

        /// <summary>
        /// Set after the first network failure: every later report in the session would otherwise
        /// wait for a timeout each.
        /// </summary>
        private static bool _networkBlocked;

        /// <summary>
        /// What people install, for the screen: the same tallies the counters show, read once.
        /// </summary>
        public static Dictionary<string, long> FetchCounts()
        {
            // Yields the counts URL ending in "?game=wot".
            var counts = CountsEndpoint + Game.ToLowerInvariant();
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(counts);
                NetworkPolicy.Apply(request);
                request.Timeout = 8000;
                request.ReadWriteTimeout = 8000;

                string body;
                using (var response = request.GetResponse())
                using (var reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    body = reader.ReadToEnd();

                var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in body.Split('\n'))
                {
                    var parts = raw.Trim().Split('\t');
                    // Each line is "id<TAB>count"; lines of another shape, bad ids or non-numeric
                    // counts are skipped, and a repeated id keeps the last value.
                    if (parts.Length == 2 && ModId.IsMatch(parts[0]) && long.TryParse(parts[1], out var n))
                        result[parts[0]] = n;
                }
                return result;
            }
            catch (Exception e)
            {
                // Offline or a blocked endpoint: there are no counts to show.
                Logger.Info($"Mod count: the counts could not be read ({e.Message})");
                // null, not an empty map, tells the caller that no counts were read at all.
                return null;
            }
        }

        public static void Report(ConfigurationService configuration, IEnumerable<string> installedIds, string region)
        {
            try
            {
                var options = configuration?.Config?.Options;
                // After a failed report in this session nothing more is sent.
                if (options == null || _networkBlocked) return;
                installedIds = installedIds ?? Enumerable.Empty<string>();

                // A random client id, made once and kept; one of the wrong shape is replaced.
                var uid = (options.StatsClientId ?? string.Empty).Replace("-", string.Empty).ToLowerInvariant();
                // A stored id with dashes or capitals still passes once normalised, so only a
                // malformed or missing one is replaced.
                if (!Uid.IsMatch(uid))
                {
                    uid = Guid.NewGuid().ToString("N");
                    options.StatsClientId = uid;
                    configuration.Save();
                }

                // What this launch adds, worked out before the network call so a reinstall
                // loop asks once. Nothing is recorded until the server has the batch.
                var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The environment goes out at most once per UTC day, compared as a "yyyy-MM-dd"
                // string.
                var sendEnv = !string.Equals(options.CountedEnvDay, today, StringComparison.Ordinal);
                var sendNew = !options.CountedUser;
                // Mods already reported are skipped, case-insensitively.
                var counted = new HashSet<string>(options.CountedMods, StringComparer.OrdinalIgnoreCase);
                var fresh = installedIds.Where(id => !string.IsNullOrEmpty(id) && ModId.IsMatch(id)
                                                  && !InstallService.IsReservedId(id) && !counted.Contains(id))
                                        .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxMods).ToList();
                // Nothing new, no environment due and not a new user: no request is made.
                if (fresh.Count == 0 && !sendEnv && !sendNew) return;

                var app = typeof(ModCountService).Assembly.GetName().Version.ToString(3);
                var json = new StringBuilder();
                json.Append("{\"game\":\"").Append(Game.ToLowerInvariant()).Append("\",\"app\":\"").Append(app).Append("\",\"mods\":[");
                // Ids are not escaped, which is sound only because ModId admits no quote or
                // backslash.
                json.Append(string.Join(",", fresh.Select(id => "\"" + id + "\"")));
                json.Append("]");

                if (sendEnv)
                {
                    // Plain keeps these values to letters, digits and a few marks, so they need no
                    // JSON escaping.
                    json.Append(",\"env\":{\"region\":\"").Append(Plain(region))
                        .Append("\",\"lang\":\"").Append(Plain(configuration.Config.Language))
                        .Append("\",\"os\":\"").Append(Plain(EnvironmentInfo.ShortOs))
                        .Append("\",\"platform\":\"").Append(Plain(EnvironmentInfo.ShortPlatform)).Append("\"}");
                }
                // The client id is sent only with the daily environment or the first report.
                if (sendEnv || sendNew)
                    json.Append(",\"uid\":\"").Append(uid).Append("\"");
                if (sendNew)
                    json.Append(",\"new\":true");
                json.Append("}");

                var body = Encoding.UTF8.GetBytes(json.ToString());

                // The request runs off the calling thread, so the caller never waits on the
                // network.
                Task.Run(() =>
                {
                    try
                    {
                        var request = (HttpWebRequest)WebRequest.Create(Endpoint);
                        NetworkPolicy.Apply(request);
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        request.Timeout = 5000;
                        request.ReadWriteTimeout = 5000;
                        request.ContentLength = body.Length;
                        using (var stream = request.GetRequestStream())
                            stream.Write(body, 0, body.Length);
                        using (request.GetResponse()) { }
                        // The server has the batch: only now do these count as reported, so a
                        // failed attempt is tried again on the next launch.
                        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            foreach (var id in fresh)
                                if (!options.CountedMods.Contains(id, StringComparer.OrdinalIgnoreCase))
                                    options.CountedMods.Add(id);
                            if (sendEnv) options.CountedEnvDay = today;
                            if (sendNew) options.CountedUser = true;
                            configuration.Save();
                        }));
                        Logger.Info($"Mod count: {fresh.Count} newly installed mod(s) reported"
                            + (sendEnv ? ", with today's environment" : string.Empty) + (sendNew ? ", as a new user" : string.Empty));
                    }
                    catch (Exception e)
                    {
                        // Any failure, including an HTTP error status, stops further reports until
                        // the next launch.
                        _networkBlocked = true;
                        Logger.Info($"Mod count: not reported, no further attempts this session ({e.Message})");
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error("Mod count: unexpected failure", e);
            }
        }

        private static string Plain(string value) =>
            Regex.Replace(value ?? string.Empty, @"[^A-Za-z0-9 ._()\-]", " ").Trim();

        private static readonly Regex ModId = new Regex(@"^[A-Za-z0-9_.\-]{1,120}$");
        private static readonly Regex Uid = new Regex(@"^[0-9a-f]{32}$");
    }
}
