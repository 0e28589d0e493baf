using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Records the moment a version check last finished, so that a check which found nothing can
    /// still be shown to have run.
    /// </summary>
    public static class UpdateCheckStamp
    {
        /// <summary>
        /// Raised once the timestamp has been saved, on the UI thread when one is available.
        /// </summary>
        public static event Action Changed;

        /// <summary>Round-trip date format the timestamp is stored in.</summary>
        private const string StoredFormat = "o";

        /// <summary>
        /// Does nothing when the configuration or its options are missing. Failures are logged and
        /// never thrown, so the check that calls this is not failed by it.
        /// </summary>
        public static void Record(ConfigurationService configuration)
        {
            if (configuration?.Config?.Options == null)
                return;

            try
            {
                // Local time in round-trip form carries its UTC offset. Read, using RoundtripKind,
                // therefore gets back a local DateTime.
                configuration.Config.Options.LastUpdateCheck = DateTime.Now.ToString(StoredFormat, CultureInfo.InvariantCulture);
                SaveOnUiThread(configuration);
            }
            catch (Exception exception)
            {
                Logger.Warn("Could not record the update-check timestamp", exception);
            }
        }

        /// <summary>Apart from Record, so Record runs where WPF is absent (the tests, under Mono).</summary>
        private static void SaveOnUiThread(ConfigurationService configuration)
        {
            // The check may finish on a background thread; saving and notifying happen on the UI
            // thread whenever there is one.
            Dispatcher ui = Application.Current?.Dispatcher;
            // BeginInvoke returns without waiting. An exception thrown while saving is caught
            // inside SaveAndNotify, not by the catch in Record.
            if (ui == null || ui.CheckAccess())
                SaveAndNotify(configuration);
            else
                ui.BeginInvoke(new Action(() => SaveAndNotify(configuration)));
        }

        private static void SaveAndNotify(ConfigurationService configuration)
        {
            try
            {
                configuration.Save();
                // Changed is raised only after a save that succeeded.
                Action changed = Changed;
                changed?.Invoke();
            }
            catch (Exception exception)
            {
                Logger.Error("Could not save the update-check timestamp", exception);
            }
        }

        /// <summary>
        /// Null until the check has finished at least once. A value that no longer parses is treated
        /// the same way, so a damaged configuration entry cannot show a date that is not true.
        /// </summary>
        public static DateTime? Read(ConfigurationService configuration)
        {
            string raw = configuration?.Config?.Options?.LastUpdateCheck;
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            DateTime parsed;
            return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)
                ? (DateTime?)parsed
                : null;
        }
    }
}
