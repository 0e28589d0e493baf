/*
 * Checks the what's-new bookkeeping that WhatsNewService keeps in ConfigurationService. Each test
 * builds a change catalog, records a baseline for a given app version, then asks which app changes
 * and modpack updates are still unseen. Settings are saved and reloaded between steps, so seen
 * markers must survive a restart. Each test works in its own temporary data directory.
 */
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.Tests
{
    /// <summary>The tests run the app as version 1.0.0.</summary>
    [Collection("data folder")]
    public class WhatsNewTests
    {
        /// <summary>
        /// Builds three fixed app change entries plus one modpack update per title, kept in the
        /// order given, so callers pass titles newest first.
        /// </summary>
        private static CatalogData Catalog(params string[] updates)
        {
            var catalog = new CatalogData();
            // Newest first, as the change logs list them; 1.1.0 is an update not installed yet.
            foreach (var version in new[] { "1.1.0", "1.0.0", "0.9.0" })
                catalog.AppChanges.Add(new AppChangeEntry { Id = version });
            foreach (var title in updates)
                catalog.Updates.Add(new CatalogUpdateEntry { Date = "2026-03-01", Title = title });
            return catalog;
        }

        /// <summary>
        /// Reads settings from the current data directory, so a new instance after Save sees what
        /// was written, as a restart would.
        /// </summary>
        private static ConfigurationService Configuration()
        {
            var configuration = new ConfigurationService();
            configuration.Load();
            return configuration;
        }

        [Fact]
        public void AppChangesShowOnceAfterTheAppWasUpdated()
        {
            using var data = TempDir.AsDataDirectory();
            var catalog = Catalog("March", "February");
            var configuration = Configuration();
            // The first start ran version 0.9.0: nothing was new then.
            Assert.True(WhatsNewService.EnsureBaseline(configuration, catalog, "0.9.0"));
            configuration.Save();

            configuration = Configuration();
            Assert.False(WhatsNewService.EnsureBaseline(configuration, catalog, "1.0.0"));
            // Only 1.0.0 counts: 0.9.0 was the baseline and 1.1.0 is above the running version.
            Assert.Equal(new[] { "1.0.0" }, WhatsNewService.UnseenApp(configuration, catalog).Select(e => e.Id));
            // The baseline also covered the modpack list present at first start.
            Assert.Empty(WhatsNewService.UnseenModpack(configuration, catalog));
            WhatsNewService.MarkAllSeen(configuration, catalog);
            configuration.Save();

            // Reloading shows that MarkAllSeen's markers were persisted by Save.
            configuration = Configuration();
            Assert.Empty(WhatsNewService.UnseenApp(configuration, catalog));
        }

        [Fact]
        public void ModpackEntriesAboveTheSeenOneAreNew()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Configuration();
            WhatsNewService.EnsureBaseline(configuration, Catalog("February", "January"), "1.0.0");
            // February was newest at baseline, so the entries listed before it are new, in catalog
            // order.
            Assert.Equal(new[] { "April", "March" },
                WhatsNewService.UnseenModpack(configuration, Catalog("April", "March", "February", "January")).Select(e => e.Title));
        }

        [Fact]
        public void AnotherGameVersionsListShowsItsNewestEntryOnce()
        {
            using var data = TempDir.AsDataDirectory();
            var configuration = Configuration();
            WhatsNewService.EnsureBaseline(configuration, Catalog("February", "January"), "1.0.0");
            var other = Catalog("Test server March", "Test server February");
            // The seen title is absent from this list, so only its newest entry is reported, not
            // the whole list.
            Assert.Equal(new[] { "Test server March" }, WhatsNewService.UnseenModpack(configuration, other).Select(e => e.Title));
            WhatsNewService.MarkModpackSeen(configuration, other);
            // No Save is needed for MarkModpackSeen to take effect on the same instance.
            Assert.Empty(WhatsNewService.UnseenModpack(configuration, other));
        }
    }
}
