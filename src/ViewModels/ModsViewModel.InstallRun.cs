using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// Asked from the install thread when programs of the mods being updated are running: close
        /// them (they start again afterwards), leave them and skip, or stop the install.
        /// </summary>
        private static RunningAppChoice AskRunningApps(IList<RunningApps.RunningApp> apps)
        {
            var answer = System.Windows.Application.Current.Dispatcher.Invoke(() => AppDialog.Show(
                string.Format(Loc("Mods.RunningAppsQuestion", "These programs of your mods are running: {0}.\n\nClose them so their files can be updated? They start again afterwards.\nNo leaves them running and skips their files; Cancel stops the install."),
                    string.Join(", ", apps.Select(app => app.Name))),
                Loc("Mods.RunningAppsTitle", "Programs running"), System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question));
            return answer == System.Windows.MessageBoxResult.Yes ? RunningAppChoice.CloseAndContinue
                : answer == System.Windows.MessageBoxResult.No ? RunningAppChoice.Skip : RunningAppChoice.Cancel;
        }

        /// <summary>Outdated mods and edition updates together.</summary>
        public bool HasAnyOutdated => HasOutdated || HasEditionUpdates;

        public int AllOutdatedCount => OutdatedCount + (_edition?.Updates ?? 0);

        /// <summary>The download of every update, empty when an edition update could not be sized.</summary>
        public string AllOutdatedSizeText =>
            _edition?.UpdateSizeUnknown == true
                ? string.Empty
                : Downloader.FormatSize(OutdatedKb * 1024L + (_edition?.UpdateBytes ?? 0));

        /// <summary>
        /// The text as it is when the size is known; otherwise its placeholder <paramref name="index"/>
        /// goes, with the brackets or the label around it ("({1})", ", download: {1}").
        /// </summary>
        private static string SizeAware(string format, int index, string size)
        {
            if (!string.IsNullOrEmpty(size))
                return format;
            return Regex.Replace(format, @"\s*\(\{" + index + @"\}\)|,?[^,.:(]*:\s*\{" + index + @"\}", string.Empty);
        }

        /// <summary>
        /// Installs what is ticked into the active client and takes out what is not; the same run
        /// brings outdated mods up to date, and with <paramref name="forceReinstall"/> installs every
        /// mod again from scratch.
        /// </summary>
        private async void ApplyPendingChanges(bool forceReinstall = false)
        {
            string client = ActiveClientPath;
            CatalogData catalog = _catalog;
            // A run, or the questions before one, already under way takes the click.
            if (IsBusy || _applyStarting || catalog == null || string.IsNullOrEmpty(client))
                return;
            FlushHeavyRefresh();
            BusyAction action = forceReinstall || PendingInstallCount > 0 ? BusyAction.Installing
                : HasPendingChanges ? BusyAction.Applying : BusyAction.Updating;
            _applyStarting = true;
            try
            {
                // The game is closed and the disks have room before anything is touched.
                if (!await EnsureClientClosedAsync(client) || !await EnsureDiskSpaceAsync())
                    return;
            }
            finally
            {
                _applyStarting = false;
            }
            // The questions above leave time to switch clients or start another run.
            if (IsBusy || !string.Equals(client, ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                return;

            var ids = TickedIds();
            var options = _configuration.Config.Options;
            var installer = new InstallService(catalog)
            {
                ParallelDownloads = options.ParallelDownloads,
                Labels = StatusLabels(),
                AcceptUnreadableManifest = ManifestOverridden,
                // Hand-changed mods are put back only when asked for; the others keep their files.
                RestoreIds = new HashSet<string>(_restoreIds, StringComparer.OrdinalIgnoreCase)
            };
            Logger.Info("Install: " + ids.Count + " mod(s) ticked for " + client + (forceReinstall ? ", reinstalling all" : string.Empty)
                + (_restoreIds.Count > 0 ? ", restoring " + string.Join(", ", _restoreIds) : string.Empty));
            IsBusy = true;
            _cancelRequested = false;
            SetBusyLabel(action);
            InstallFailureText = string.Empty;
            ClearProgress();
            BeginProgress();
            InstallResult result = null;
            try
            {
                Action<InstallProgress> report = ProgressOnScreen();
                await Task.Run(() => result = installer.Apply(client, ids, options.CleanInstall, report,
                    () => _cancelRequested, forceReinstall, options.CleanInstallConfigs, AskRunningApps));
            }
            catch (Exception ex)
            {
                Logger.Error("Install failed", ex);
                InstallFailureText = ex.Message;
            }
            finally
            {
                IsBusy = false;
                ClearProgress();
                InstallStatus = string.Empty;
            }
            if (result != null)
            {
                Logger.Info("Install finished: " + result.Installed + " installed, " + result.Removed + " removed, "
                    + result.Errors.Count + " error(s)" + (result.Canceled ? ", stopped by the user" : string.Empty));
                if (result.Errors.Count == 0 && !result.Canceled)
                    _restoreIds.Clear();
                // The text first: clearing it withdraws the permission button.
                InstallFailureText = FailureText(result);
                CanFixPermissions = FolderPermissionRepair.CanOffer
                    && (result.FailureTags.Contains("CLIENT_NOT_WRITABLE") || result.FailureTags.Contains("ACCESS_DENIED"));
                ModCountService.Report(_configuration, result.InstalledIds, GameRegion);
            }
            // Failed mods stay ticked, so Install retries exactly those.
            LoadInstalledState(SelectionSync.Keep);
            RaiseHandChanged();
            RefreshOutdatedAsync();
        }

        /// <summary>Adds the fonts the installed mods need to Windows.</summary>
        private async void InstallMissingFonts()
        {
            CatalogData catalog = _catalog;
            if (IsBusy || catalog == null || string.IsNullOrEmpty(ActiveClientPath))
                return;
            var ids = TickedIds();
            var installer = new InstallService(catalog) { Labels = StatusLabels() };
            IsBusy = true;
            _cancelRequested = false;
            SetBusyLabel(BusyAction.Installing);
            ClearProgress();
            BeginProgress();
            string failure = null;
            try
            {
                Action<InstallProgress> report = ProgressOnScreen();
                await Task.Run(() => failure = installer.EnsureFonts(ids, report, () => _cancelRequested));
            }
            catch (Exception ex)
            {
                Logger.Error("Fonts could not be installed", ex);
                failure = ex.Message;
            }
            finally
            {
                IsBusy = false;
                ClearProgress();
                InstallStatus = string.Empty;
            }
            InstallFailureText = failure ?? string.Empty;
            // The check reads the fonts again.
            RefreshOutdatedAsync();
        }

        /// <summary>Progress of a background run, shown on the UI thread.</summary>
        private Action<InstallProgress> ProgressOnScreen()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            return info =>
            {
                if (dispatcher == null)
                    ApplyProgress(info);
                else
                    dispatcher.BeginInvoke(new Action(() => ApplyProgress(info)));
            };
        }

        /// <summary>The installer's texts in the interface language.</summary>
        private static InstallLabels StatusLabels()
        {
            var labels = new InstallLabels();
            labels.Installing = Loc("Mods.StatusInstalling", labels.Installing);
            labels.Downloading = Loc("Mods.StatusDownloading", labels.Downloading);
            labels.Unpacking = Loc("Mods.StatusUnpacking", labels.Unpacking);
            labels.Removing = Loc("Mods.StatusRemoving", labels.Removing);
            labels.Cleaning = Loc("Mods.StatusCleaning", labels.Cleaning);
            labels.Patching = Loc("Mods.StatusPatching", labels.Patching);
            labels.ClientNotWritable = Loc("Mods.ClientNotWritable", labels.ClientNotWritable);
            labels.GameVersionUnreadable = Loc("Mods.GameVersionUnreadable", labels.GameVersionUnreadable);
            labels.AppFilesMissing = Loc("Mods.AppFilesMissing", labels.AppFilesMissing);
            labels.AppFilesBlocked = Loc("Mods.AppFilesBlocked", labels.AppFilesBlocked);
            labels.ManifestNotSaved = Loc("Mods.ManifestNotSaved", labels.ManifestNotSaved);
            labels.CleanInstallBlocked = Loc("Mods.CleanInstallBlocked", labels.CleanInstallBlocked);
            labels.RollbackKept = Loc("Mods.RollbackKept", labels.RollbackKept);
            labels.ManifestUnreadable = Loc("Mods.ManifestUnreadable", labels.ManifestUnreadable);
            labels.PatchFailed = Loc("Mods.PatchFailed", labels.PatchFailed);
            labels.PatchGameChanged = Loc("Mods.PatchGameChanged", labels.PatchGameChanged);
            labels.PatchUnsupported = Loc("Mods.PatchUnsupported", labels.PatchUnsupported);
            labels.FontsFailed = Loc("Mods.FontsFailed", labels.FontsFailed);
            return labels;
        }

        /// <summary>The first errors of a run and how many more, then a font failure; empty when all went well.</summary>
        private static string FailureText(InstallResult result)
        {
            List<string> lines = result.Errors.Take(FailedNamesToList).ToList();
            if (result.Errors.Count > lines.Count)
                lines.Add(string.Format(Loc("Mods.PendingMore", "and {0} more"), result.Errors.Count - lines.Count));
            if (!string.IsNullOrEmpty(result.FontFailure))
                lines.Add(result.FontFailure);
            return string.Join(Environment.NewLine, lines);
        }

        private async void RetryCatalogLoad()
        {
            // This guards re-entry while a retry runs and does nothing once a catalog exists.
            if (_retryingCatalog || !IsCatalogMissing) return;
            _retryingCatalog = true;
            IsBusy = true;
            InstallStatus = Loc("Mods.CatalogRetrying", "Trying to reach the server...");
            try
            {
                var clientVersion = DetectActiveClientVersion();
                var service = new CatalogService(_configuration);
                // The forced download runs off the UI thread; the await then continues here to update
                // the screen.
                var fresh = await Task.Run(() => service.GetCatalog(clientVersion, forceRefresh: true));
                if (fresh != null)
                {
                    ReplaceCatalog(fresh);
                    // Raised by hand because IsCatalogMissing reads _catalog and has no setter of its
                    // own.
                    OnPropertyChanged(nameof(IsCatalogMissing));
                    App.StartPreviewMirror(service, fresh, this);
                }
                else
                {
                    SetNotice(Loc("Mods.CatalogFailedAgain", "Still no connection - the server could not be reached."), 6);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Catalog retry failed", ex);
            }
            finally
            {
                IsBusy = false;
                // The status line is cleared whether the retry worked or not.
                InstallStatus = string.Empty;
                _retryingCatalog = false;
            }
        }
    }
}
