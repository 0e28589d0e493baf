using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// What is new since the player last looked, in the modpack's change log and in the app's.
    /// Each is remembered by the newest entry seen: the modpack's by its date and title, the app's
    /// by its version. Both logs list the newest entry first.
    /// </summary>
    public static class WhatsNewService
    {
        private static Version Running => Assembly.GetExecutingAssembly().GetName().Version;

        private static string Key(CatalogUpdateEntry entry) => entry.Date + " " + entry.Title;

        /// <summary>
        /// On the first start nothing is new: the app mark is set to the running version and the
        /// modpack mark to its newest entry. True when a mark was set, so the caller saves.
        /// </summary>
        public static bool EnsureBaseline(ConfigurationService configuration, CatalogData catalog, string appVersion)
        {
            var options = configuration.Config.Options;
            var changed = false;
            if (!Version.TryParse(options.WhatsNewAppSeen, out _))
            {
                options.WhatsNewAppSeen = appVersion;
                changed = true;
            }
            if (options.WhatsNewModpackSeen == null && catalog.Updates.Count > 0)
            {
                options.WhatsNewModpackSeen = Key(catalog.Updates[0]);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// The modpack entries above the newest one seen. When that one is not listed, as in the
        /// mod list of another game version, only the newest entry is new.
        /// </summary>
        public static List<CatalogUpdateEntry> UnseenModpack(ConfigurationService configuration, CatalogData catalog)
        {
            var seen = configuration.Config.Options.WhatsNewModpackSeen;
            var at = catalog.Updates.FindIndex(entry => Key(entry) == seen);
            return catalog.Updates.Take(at >= 0 ? at : 1).ToList();
        }

        /// <summary>
        /// The app entries above the version seen, up to the running one: the notes of an update
        /// not installed yet wait until it is.
        /// </summary>
        public static List<AppChangeEntry> UnseenApp(ConfigurationService configuration, CatalogData catalog)
        {
            Version.TryParse(configuration.Config.Options.WhatsNewAppSeen, out var seen);
            var running = Running;
            return catalog.AppChanges.Where(entry => Version.TryParse(entry.Id, out var version)
                && (seen == null || version > seen) && version <= running).ToList();
        }

        public static void MarkModpackSeen(ConfigurationService configuration, CatalogData catalog)
        {
            if (catalog.Updates.Count > 0)
                configuration.Config.Options.WhatsNewModpackSeen = Key(catalog.Updates[0]);
        }

        /// <summary>Moves the app mark up to the newest entry it may show; it never moves back.</summary>
        public static void MarkAppSeen(ConfigurationService configuration, CatalogData catalog)
        {
            var newest = UnseenApp(configuration, catalog).OrderBy(entry => Version.Parse(entry.Id)).LastOrDefault();
            if (newest != null)
                configuration.Config.Options.WhatsNewAppSeen = newest.Id;
        }

        public static void MarkAllSeen(ConfigurationService configuration, CatalogData catalog)
        {
            MarkModpackSeen(configuration, catalog);
            MarkAppSeen(configuration, catalog);
        }
    }
}
