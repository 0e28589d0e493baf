using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using Application = System.Windows.Application;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// Installs the saved selection of the active client again from the current catalog.
        /// Exceptions are logged and swallowed; does nothing while the game is running or another action is busy.
        /// Returns how many mods were updated.
        /// </summary>
        public async Task<int> AutoUpdateAsync(ConfigurationService configuration)
        {
            // Returns before the catalog is re-read when there is nothing to update, or when
            // another action holds the view.
            if (_catalog == null || IsBusy || string.IsNullOrEmpty(ActiveClientPath))
            {
                return 0;
            }
            // A running game is never touched and no dialog is shown; the pass is simply skipped.
            if (GameClientService.IsClientRunning(ActiveClientPath))
            {
                return 0;
            }

            // Get the current catalog before anything is modified here.
            // If the re-read fails, the state shown before still stands.
            await FetchCatalogAsync();

            // After the reload: it may have replaced the catalog or started another action.
            if (_catalog == null || IsBusy || _applyStarting || InstallService.IsClientBusy(ActiveClientPath))
            {
                return 0;
            }

            // The labels are resolved here, before Task.Run, so the background pass never reads
            // interface resources itself.
            var labels = new InstallLabels
            {
                Installing = Loc("Mods.StatusInstalling", "Installing"),
                Downloading = Loc("Mods.StatusDownloading", "Downloading"),
                Unpacking = Loc("Mods.StatusUnpacking", "Unpacking"),
                Removing = Loc("Mods.StatusRemoving", "Removing"),
                Cleaning = Loc("Mods.StatusCleaning", "Cleaning mods folders..."),
                Patching = Loc("Mods.StatusPatching", "Patching"),
                ClientNotWritable = Loc("Mods.ClientNotWritable",
                    "Cannot write into the game folder: {0}\n\nNothing was installed and nothing was changed. Something is guarding that folder, or your Windows account may not write to it. Allow this app in Windows ransomware protection (Controlled folder access) and in your antivirus, or open the folder's Properties, Security tab, and check that your account has Write. Then press Install again."),
                GameVersionUnreadable = Loc("Mods.GameVersionUnreadable",
                    "The game version could not be read in this folder: {0}\n\nNothing was installed. On the Client tab, pick the folder the game is installed in."),
                AppFilesMissing = Loc("Mods.AppFilesMissing",
                    "Nothing was installed: some of this application's own files are missing. Nothing was changed - restart the application and choose Repair, or run its installer again."),
                AppFilesBlocked = Loc("Mods.AppFilesBlocked",
                    "Nothing was installed and nothing was changed: Smart App Control in Windows did not let a file of this application load. It sometimes stops safe files too. If you trust this application, you can turn Smart App Control off in Windows Security, start the application again and press Install."),
                ManifestNotSaved = Loc("Mods.ManifestNotSaved",
                    "The list of installed mods could not be saved: {0}\n\nThe mods are in the game, but the app does not know about the changes from this install. Close anything that may be using the game folder, such as an antivirus scan or a backup, then press Install again."),
                CleanInstallBlocked = Loc("Mods.CleanInstallBlocked",
                    "Clean install could not empty the mod folders - close the game and any Explorer window showing them"),
                RollbackKept = Loc("Mods.RollbackKept",
                    "The install was stopped, but some of your previous mod files could not be put back because a file in the game folder was in use. Nothing was deleted: they are kept in {0}\n\nClose the game and anything using its folder, then press Install, or copy the files back from there."),
                ManifestUnreadable = Loc("Mods.ManifestUnreadable",
                    "The list of installed mods could not be read from this game folder, so what is ticked here may not match it. Close the game and anything else using that folder - installing waits until the list can be read again."),
                PatchFailed = Loc("Mods.PatchFailed", "Patch could not be applied: {0} - {1} ({2})"),
                PatchGameChanged = Loc("Mods.PatchGameChanged",
                    "This game version changed {0}, so the options that edit it were skipped. They come back with the next modpack update; the rest of your mods are installed."),
                PatchUnsupported = Loc("Mods.PatchUnsupported",
                    "This option requires a newer version of the application: {0}"),
                FontsFailed = Loc("Mods.FontsFailed",
                    "Fonts your mods need could not be added to Windows: {0} ({1})\n\nThe mods are installed, but their text may show as squares until these fonts are in place. Press Install to try again.")
            };

            IsBusy = true;
            // A cancel request left over from an earlier action is reset here. Apply polls this
            // flag through the lambda in RunAutoUpdate.
            _cancelRequested = false;
            SetBusyLabel(BusyAction.Updating);
            ClearProgress();
            BeginProgress();
            InstallStatus = Loc("Update.CheckingMods", "Checking for mod updates...");
            var updated = 0;
            try
            {
                updated = await Task.Run(() => RunAutoUpdate(configuration, labels, null));
            }
            catch (Exception ex)
            {
                // The failure is swallowed and updated stays 0, so the installed state below is
                // not reloaded.
                Logger.Error("Auto-update failed", ex);
            }
            finally
            {
                // This runs on every exit from the try, so an exception cannot leave the view
                // locked as busy.
                IsBusy = false;
                ClearProgress();
            }

            // The manifest is re-read only when something was installed. Keep leaves the ticks on
            // screen untouched. RefreshOutdatedAsync is not awaited.
            if (updated > 0)
            {
                LoadInstalledState(SelectionSync.Keep);
                RefreshOutdatedAsync();
            }

            return updated;
        }

        /// <summary>
        /// Core of the update pass (background thread): applies the saved selection of the active client again
        /// and returns how many mods were installed.
        /// </summary>
        private int RunAutoUpdate(ConfigurationService configuration, InstallLabels labels, Action<InstallProgress> report)
        {
            // This is null when the version cannot be read; the check below then rejects any
            // catalog that has version rows.
            var clientVersion = DetectActiveClientVersion();
            var service = new CatalogService(configuration);
            CatalogData catalog = service.LoadCatalog(clientVersion);
            if (catalog == null)
            {
                return 0; // nothing to work from
            }

            // A catalog for another game version does not apply to this client's selection.
            if (catalog.AvailableVersions.Count > 0 &&
                (clientVersion == null || !string.Equals(catalog.GameVersion, clientVersion, StringComparison.OrdinalIgnoreCase)))
            {
                // This is also reached when the client's version cannot be read (null). A catalog
                // with no version rows skips this check whatever the version is.
                return 0;
            }

            var state = InstallService.ReadSelectionIds(ActiveClientPath, out var ids);
            if (state == ManifestSelectionSource.Unreadable)
            {
                // The saved selection cannot be read: nothing is installed from a guess.
                Logger.Warn("Auto-update skipped: the saved selection of " + ActiveClientPath + " could not be read");
                return 0;
            }
            if (state == ManifestSelectionSource.InstalledMods)
            {
                // This manifest predates the selection record: its installed mods stand in for the selection.
                Logger.Info("Auto-update: the manifest of " + ActiveClientPath + " predates saved selections - refreshing its installed mods");
            }
            // Reserved ids are never reinstalled. A selection made only of them counts as empty.
            ids.RemoveAll(InstallService.IsReservedId);
            if (ids.Count == 0)
            {
                return 0;
            }

            var installer = new InstallService(catalog) { ParallelDownloads = _configuration.Config.Options.ParallelDownloads };
            if (labels != null)
            {
                installer.Labels = labels;
            }
            var result = installer.Apply(ActiveClientPath, ids, false, report, () => _cancelRequested, false, false, null);
            if (result.Installed > 0)
            {
                Logger.Info("Auto-update: " + result.Installed + " mod(s) refreshed of " + ids.Count + " selected");
            }
            // Only installed mods are counted, not the size of the selection.
            return result.Installed;
        }

        /// <summary>Interface text resource by key, or a built-in fallback</summary>
        private static string Loc(string key, string fallback)
        {
            // Falls back when there is no WPF application, when the key is missing, or when the
            // resource is not a string.
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        /// <summary>
        /// Mods cannot be changed while the game is running. Offers to close it; without agreement the install is simply skipped.
        /// </summary>
        /// <param name="clientPath">Game folder (may be empty: skipped)</param>
        private static async Task<bool> EnsureClientClosedAsync(string clientPath)
        {
            // True means the caller may go on. An empty path or a game that is not running needs
            // no dialog.
            if (string.IsNullOrEmpty(clientPath) || !GameClientService.IsClientRunning(clientPath))
            {
                return true;
            }

            if (AppDialog.Show(
                Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.\n\nClose the game client now?"),
                Loc("Clients.RemoveTitle", "Attention"),
                MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
            {
                return false;
            }

            var closed = false;
            // Closing runs off the UI thread. The result is written inside the lambda and read
            // only after the await.
            await Task.Run(() => closed = GameClientService.CloseClient(clientPath));
            if (!closed)
            {
                ShowCloseFailed(clientPath);
            }
            // False when the player declined or the game could not be closed. The failure dialog
            // appears only in the second case.
            return closed;
        }

        private static void ShowCloseFailed(string clientPath)
        {
            AppDialog.Show(
                string.Format(
                    Loc("Mods.GameCloseFailed",
                        "The game in {0} is still running, and the app cannot close it. It may have been started with administrator rights, or it may be stuck in the background.\n\nClose {1} in Task Manager (Details tab, End task) or restart the computer, then try again."),
                    clientPath, "WorldOfTanks.exe"),
                Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>Installed game version of the active client (null when it cannot be determined)</summary>
        private string DetectActiveClientVersion()
        {
            return DetectClientVersion(ActiveClientPath);
        }

        private static string DetectClientVersion(string clientPath)
        {
            if (string.IsNullOrEmpty(clientPath))
            {
                return null;
            }
            try
            {
                // Any exception counts as an unknown version (null). Callers also treat "?" as
                // unknown.
                return InstallService.DetectVersionFolder(clientPath);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Catalog is for a game version other than this client's (not a draft catalog)</summary>
        private bool CatalogIsForAnotherVersion(string clientVersion)
        {
            // Unknown versions (null, empty or "?") and draft catalogs never count as another
            // version.
            return _catalog != null &&
                   !_catalog.IsDraft &&
                   _catalog.AvailableVersions.Count > 0 &&
                   !string.IsNullOrEmpty(_catalog.GameVersion) &&
                   !string.IsNullOrEmpty(clientVersion) && clientVersion != "?" &&
                   !_catalog.GameVersion.Equals(clientVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The install gate: the catalog lists the game versions it serves, and the client's version is not among them.
        /// Catalogs without version rows (nothing in <see cref="CatalogData.AvailableVersions"/>) are never gated.
        /// </summary>
        private bool InstallIsGated(string clientVersion)
        {
            // Example: the rows are {"1.2", "1.3"}. A client on "1.1" is gated. A client on "1.3"
            // (in any case) or with an unknown (null or empty) version is not.
            return _catalog != null &&
                   _catalog.AvailableVersions.Count > 0 &&
                   !string.IsNullOrEmpty(clientVersion) &&
                   !_catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// First other non-test client in the list whose folder holds a game version the catalog serves, for the gate message.
        /// Null when there is no such client.
        /// </summary>
        private string OtherServedClient()
        {
            try
            {
                foreach (var client in _configuration.Config.Clients ?? new List<ClientConfig>())
                {
                    // The active client is skipped both by its flag and by its path. Test clients
                    // are never offered.
                    if (client == null || client.IsActive || string.IsNullOrEmpty(client.Path) ||
                        string.Equals(client.Path, ActiveClientPath, StringComparison.OrdinalIgnoreCase) ||
                        GameClientService.IsTestClient(client.Path))
                    {
                        continue;
                    }
                    var version = DetectClientVersion(client.Path);
                    // A "?" version is filtered out here before the gate check.
                    if (!string.IsNullOrEmpty(version) && version != "?" && !InstallIsGated(version))
                    {
                        return client.Path;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure only drops the hint about another client, so the gate text falls back
                // to the general message.
                Logger.Warn("Could not check the other clients for the gate text", ex);
            }
            return null;
        }

        /// <summary>
        /// Shows/hides the top red notice: the mods are not available for the selected client's game version, or the
        /// active client is a test server's copy. Only the install itself is blocked.
        /// A draft catalog, made for testing by hand, is never gated.
        /// </summary>
        public void UpdateGateState()
        {
            var gated = false;
            string clientVersion = null;
            // A draft catalog clears the gate and the newer-version notice and skips the version
            // check entirely.
            if (_catalog != null && _catalog.IsDraft)
            {
                IsGated = false;
                GateMessage = string.Empty;
                IsDraftCatalog = true;
                DraftMessage = string.Format(Loc("Mods.DraftCatalog",
                    "TEST CATALOG \"{0}\" - not what players get. The version check is off, so mods install into whatever version the game has. Clear the field in Settings to go back to normal."),
                    _catalog.GameVersion);
                SetNewerList(null, null);
                return;
            }

            IsDraftCatalog = false;
            DraftMessage = string.Empty;

            if (_catalog != null && _catalog.AvailableVersions.Count > 0 && !string.IsNullOrEmpty(ActiveClientPath))
            {
                clientVersion = DetectActiveClientVersion();
                gated = InstallIsGated(clientVersion);
            }

            // "The mods are for X and newer" - the oldest catalog the server keeps; only for the gate text.
            var minimum = gated ? CatalogService.OldestVersionAbove(_catalog.AvailableVersions, clientVersion) : null;
            if (gated && !IsGated)
            {
                // Logged while entering the gated state.
                Logger.Info(minimum == null
                    ? "Install gated: no catalog for game version " + clientVersion + " yet"
                    : "Install gated: the game is version " + clientVersion + ", older than every catalog on the server (the oldest is for " + minimum + ")");
            }
            // A test server's client gets its own message.
            var testClient = gated && GameClientService.IsTestClient(ActiveClientPath);
            if (testClient && !IsGated)
            {
                Logger.Info("Install gated: the active client is a test client: " + ActiveClientPath);
            }
            // Another client in the list that mods can be installed into, for the gate text
            var otherServedClient = gated && minimum != null && !testClient ? OtherServedClient() : null;
            // Order of precedence: test client, then behind with another usable client, then
            // behind, then not yet updated.
            GateMessage = !gated
                ? string.Empty
                : testClient
                    ? string.Format(Loc("Mods.GatedTestClient",
                        "The selected game ({0}) is a test server client. Mods are not made for test servers, so nothing can be installed into it. To install mods into your game, choose your game on the Client tab."),
                        ActiveClientPath)
                    : minimum != null && otherServedClient != null
                        ? string.Format(Loc("Mods.GatedGameBehindOther",
                            "The selected game ({2}) is version {0}, but the mods on the server are for {1} and newer, so nothing can be installed into it. Your list also has the game in {3}, which mods can be installed into: choose it on the Client tab."),
                            clientVersion, minimum, ActiveClientPath, otherServedClient)
                        : minimum != null
                            ? string.Format(Loc("Mods.GatedGameBehind",
                                "Your game is version {0}, but the mods on the server are for {1} and newer, so nothing can be installed. Update the game in its launcher (Game Center or Steam). If there is no game update for you yet, your region gets it later."),
                                clientVersion, minimum)
                            : string.Format(Loc("Mods.Gated",
                                "Mods are not yet updated for game version {0} - installation is blocked until the update is released. Until then you can still start the game from here, and your mod selection is kept."),
                                clientVersion);
            // IsGated is assigned only after the two transition checks above, which compare
            // against the previous value. Assigning it earlier would stop those log lines from
            // ever being written.
            IsGated = gated;
            // The catalog's newer game version, raised only while the game matches the catalog
            SetNewerList(
                !gated &&
                _catalog != null && !string.IsNullOrEmpty(clientVersion) &&
                string.Equals(_catalog.GameVersion, clientVersion, StringComparison.OrdinalIgnoreCase)
                    ? _catalog.NewerGameVersion
                    : null,
                clientVersion);
        }

        /// <summary>
        /// The active client changed: if the new client's game version differs and the server serves a catalog for it,
        /// the list is switched to it. Otherwise the gate state (<see cref="UpdateGateState"/>) is refreshed.
        /// </summary>
        public async void EnsureCatalogForActiveClient()
        {
            // This is async void, so every exception is caught here and ends in a gate refresh
            // instead of reaching the dispatcher.
            try
            {
                if (_catalog == null || _catalog.AvailableVersions.Count == 0 || string.IsNullOrEmpty(ActiveClientPath))
                {
                    UpdateGateState();
                    return;
                }

                // A draft catalog is never switched.
                if (_catalog.IsDraft)
                {
                    UpdateGateState();
                    return;
                }

                var clientVersion = DetectActiveClientVersion();
                // The catalog is switched only when the version is known, differs from the shown
                // catalog, and the server lists it.
                if (clientVersion != null &&
                    !string.Equals(_catalog.GameVersion, clientVersion, StringComparison.OrdinalIgnoreCase) &&
                    _catalog.AvailableVersions.Any(v => v.Equals(clientVersion, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Info("Switching catalog to game version " + clientVersion);

                    var configuration = _configuration;
                    // The active client is captured before the await so the result can be checked
                    // against the client that is active afterwards.
                    var requestedFor = ActiveClientPath;
                    CatalogData fresh = null;
                    var service = new CatalogService(configuration);
                    await Task.Run(() => fresh = service.LoadOrFetchCatalog(clientVersion));
                    // Only a switch that matches the client that is active by now may touch the catalog.
                    if (!string.Equals(requestedFor, ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info("Catalog switch dropped: the active client changed while it loaded");
                        return;
                    }
                    if (fresh != null)
                    {
                        ReplaceCatalog(fresh);
                        App.StartPreviewMirror(service, fresh, this);
                        return;
                    }
                }

                // Also reached when the load for the new version returned null; the current
                // catalog then stays.
                UpdateGateState(); // the gate message also follows the default path
            }
            catch (Exception ex)
            {
                Logger.Error("Catalog switch failed", ex);
                UpdateGateState();
            }
        }

        /// <summary>
        /// Re-reads the server catalog on demand. Fire-and-forget.
        /// <paramref name="loaded"/> (when given) is called with the version the catalog now serves, or with an
        /// empty string when no catalog was loaded.
        /// </summary>
        public async void ReloadCatalogFromServer(Action<string> loaded)
        {
            var catalog = await FetchCatalogAsync();
            // An empty string also covers a reload that failed or was dropped because the active
            // client changed.
            loaded?.Invoke(catalog?.GameVersion ?? string.Empty);
        }

        /// <summary>
        /// Re-reads the catalog and swaps it in (the on-demand part of <see cref="ReloadCatalogFromServer"/>). Returns the loaded
        /// catalog - null when nothing could be loaded or the active client changed meanwhile. Call it from the UI thread.
        /// An unchanged catalog counts as success (nothing is swapped).
        /// </summary>
        public async Task<CatalogData> FetchCatalogAsync()
        {
            try
            {
                var configuration = _configuration;
                var clientVersion = DetectActiveClientVersion();
                var requestedFor = ActiveClientPath;
                CatalogData fresh = null;
                var service = new CatalogService(configuration);
                await Task.Run(() => fresh = service.LoadOrFetchCatalog(clientVersion));
                // The client whose fetch was started may have been switched away meanwhile: the result is dropped then.
                if (!string.Equals(requestedFor, ActiveClientPath, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Catalog reload dropped: the active client changed while it loaded");
                    return null;
                }
                if (fresh != null)
                {
                    // An unchanged catalog keeps the mod list as it is: only the stale flag, the newer game version,
                    // the gate state and the offline notice are refreshed.
                    if (SameCatalog(_catalog, fresh))
                    {
                        Logger.Info("Catalog unchanged (" + fresh.ContentVersion + "), the mod list is left as it is");
                        if (_catalog.ServerCopyStale != fresh.ServerCopyStale)
                        {
                            _catalog.ServerCopyStale = fresh.ServerCopyStale;
                            // Listeners are told only when the stale flag actually changes.
                            ServerCopyChanged?.Invoke(_catalog);
                        }
                        _catalog.NewerGameVersion = fresh.NewerGameVersion;
                        UpdateGateState();
                        NotifyOffline();
                        return fresh;
                    }
                    ReplaceCatalog(fresh);
                    // Preview images are mirrored once the catalog is in place
                    App.StartPreviewMirror(service, fresh, this);
                }
                return fresh;
            }
            catch (Exception ex)
            {
                Logger.Error("Catalog reload failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Whether the loaded catalog is the catalog on screen: content version and stamp, game version, source,
        /// draft and offline state and the served game versions all match.
        /// </summary>
        private static bool SameCatalog(CatalogData shown, CatalogData fresh)
        {
            return shown != null && fresh != null &&
                   !string.IsNullOrEmpty(fresh.ContentVersion) && fresh.ContentVersion != "?" &&
                   string.Equals(shown.ContentVersion, fresh.ContentVersion, StringComparison.Ordinal) &&
                   string.Equals(shown.ContentStamp, fresh.ContentStamp, StringComparison.Ordinal) &&
                   string.Equals(shown.GameVersion, fresh.GameVersion, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(shown.Source, fresh.Source, StringComparison.OrdinalIgnoreCase) &&
                   shown.IsDraft == fresh.IsDraft && shown.Offline == fresh.Offline &&
                   shown.AvailableVersions.SequenceEqual(fresh.AvailableVersions, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Swaps the whole catalog in (used when the catalog source or game version changes). Called on the UI thread.
        /// </summary>
        public void ReplaceCatalog(CatalogData catalog)
        {
            if (catalog == null)
            {
                return;
            }

            // What is ticked right now is the player's selection - the whole list is rebuilt below, so the
            // selection is taken here, on the UI thread.
            var selection = Categories.Count > 0
                ? new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id), StringComparer.OrdinalIgnoreCase)
                : null;
            // The selection is restored after the rebuild unless it is exactly what the last manifest reading
            // of this client gave (then the manifest restores it anyway).
            var keepSelection =
                selection != null &&
                !(_manifestSelection != null &&
                  string.Equals(_manifestClientPath ?? string.Empty, ActiveClientPath ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                  _manifestSelection.SetEquals(selection)) &&
                (_manifestSelection != null || selection.Count > 0);

            _catalog = catalog;
            InstallFailureText = string.Empty;
            _searchListActive = false; // the list shows whole categories again: search results are no longer on screen

            Categories.Clear();
            BuildFromCatalog(catalog);
            RefreshReadyMadeSetups();
            SyncStarterPresets();
            ResetCategoryRail();

            // Falls back to the first category, even an unavailable one, when all of them are
            // unavailable.
            SelectedCategory = Categories.FirstOrDefault(cat => !cat.IsUnavailable) ?? Categories.FirstOrDefault();
            SelectedMod = VisibleGroups.Where(g => g.BlockVisible).SelectMany(g => g.Mods).FirstOrDefault();

            // The install flags are read before the ticks are restored. With Keep, this call
            // leaves the freshly built ticks alone, so RestoreSelection sets them afterwards.
            LoadInstalledState(keepSelection
                ? SelectionSync.Keep // restoring below sets the ticks
                : SelectionSync.FromManifest);
            if (keepSelection)
            {
                RestoreSelection(selection);
            }

            RecountCopiedNotice();
            UpdateGateState();
            NotifyOffline();
            // A catalog not taken from the local mirror clears the offline notice.
            if (!string.Equals(catalog.Source, "local mirror", StringComparison.Ordinal))
            {
                // This runs after NotifyOffline, so a mirror catalog keeps the notice it just set.
                ClearNoticeIfStill(_offlineNotice);
            }
            RaisePendingChanged();
            ResetSelectionHistory();
            RefreshOutdatedAsync();
            // Raised last, once the list, ticks, gate and notices match the new catalog.
            CatalogReplaced?.Invoke(catalog);
        }

        private void RestoreSelection(HashSet<string> ids)
        {
            foreach (var mod in AllMods())
            {
                // Every mod is assigned, so ids missing from the set are unticked. Branch mods are
                // never ticked here.
                mod.IsChecked = mod.Id != null && ids.Contains(mod.Id) && !mod.IsSubCategory;
            }
        }

        /// <summary>
        /// Public refresh of install indicators and selection from the manifest.
        /// </summary>
        public void RefreshInstalledState()
        {
            LoadInstalledState(SelectionSync.DropRemoved);
            RaisePendingChanged();
            RefreshOutdatedAsync();
        }

        /// <summary>
        /// <paramref name="sync"/> controls what happens to the checkboxes: FromManifest ticks exactly the saved selection,
        /// DropRemoved only unticks mods the selection no longer holds, Keep leaves the ticks as they are.
        /// </summary>
        private void LoadInstalledState(SelectionSync sync = SelectionSync.FromManifest)
        {
            if (string.IsNullOrEmpty(ActiveClientPath))
            {
                // No client means no manifest, so the lock and every warning that depends on the
                // folder are cleared.
                ManifestUnreadable = false; // no client: nothing to keep the tab locked for
                SetForeignToolWarning(null, null, null, null);
                InspectGameTexts(null);
                InspectGameScripts(null);
                return;
            }
            if (_catalog == null)
            {
                // Without a catalog there are no rows to mark, and the unreadable flag keeps its
                // last value.
                return;
            }

            var clientPath = ActiveClientPath;
            var state = InstallService.ReadState(clientPath);
            if (!state.Ok)
            {
                // A manifest that cannot be read would look empty: keep what is on screen instead of acting on
                // emptiness; the first clean read replaces it. The tab stays locked until a read goes through.
                _manifestRetrySync = sync;
                // The ticks are captured only on the first failed read, before the lock is set.
                // Later failed reads only update the requested sync.
                if (!ManifestUnreadable)
                {
                    _manifestRetryTicks = new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                    Logger.Warn("Manifest unreadable for " + clientPath + ": " + state.Error + " - keeping " + AllMods().Count(m => m.IsChecked) + " tick(s) on screen, nothing changed");
                }
                ManifestUnreadable = true;
                RaisePendingChanged(); // the install needs the manifest
                return;
            }
            ManifestUnreadable = false;
            ManifestOverridden = false;

            var installed = new HashSet<string>(state.Installed, StringComparer.OrdinalIgnoreCase);
            var selected = new HashSet<string>(state.Selection, StringComparer.OrdinalIgnoreCase);

            // Mods the client lost the files for are drawn as not installed.
            var vanished = InstallService.VanishedIds(ActiveClientPath);
            // Vanished ids leave the installed set only; they stay in the selection.
            foreach (var id in vanished)
            {
                installed.Remove(id);
            }
            if (vanished.Count > 0)
            {
                Logger.Info("Files gone from the client, shown as not installed: " + vanished.Count + " (" + string.Join(", ", vanished.Take(5)) + ")");
            }

            InspectGameTexts(clientPath);
            InspectGameScripts(clientPath);

            var savedModsVersion = state.Version;
            var liveModsVersion = GameClientService.ModsVersion(ActiveClientPath);
            if (!string.IsNullOrEmpty(liveModsVersion) && liveModsVersion != "?")
            {
                _seenModsFolder = liveModsVersion;
                _seenModsFolderClient = clientPath;
            }
            // Example: the manifest recorded Mods folder "1.2.0", the folder now reads "1.3.0",
            // and a catalog mod is installed, so this is true. With only "modhub:" ids installed,
            // or with either version unknown or "?", it stays false. When true, every mod is drawn
            // as not installed below.
            var gameChanged = installed.Any(id => !id.StartsWith("modhub:", StringComparison.OrdinalIgnoreCase)) &&
                              !string.IsNullOrEmpty(savedModsVersion) && !string.IsNullOrEmpty(liveModsVersion) &&
                              liveModsVersion != "?" && !savedModsVersion.Equals(liveModsVersion, StringComparison.OrdinalIgnoreCase);
            var clientVersion = DetectActiveClientVersion();

            // Ids from the saved selection that match a catalog row, for the summary logged below.
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Restoring the saved state must not land in the choice memory.
            ModItem.RestoringSelection++;
            try
            {
                foreach (var mod in AllMods())
                {
                    var tracked = mod.Id != null && installed.Contains(mod.Id);
                    var isSelected = mod.Id != null && selected.Contains(mod.Id);
                    if (isSelected)
                    {
                        matched.Add(mod.Id);
                    }
                    // Mods that affect packages count as installed when selected, the rest when
                    // tracked. A changed game marks nothing installed.
                    mod.IsInstalled = !mod.IsSubCategory &&
                        (mod.AffectsPackages ? isSelected : tracked) &&
                        SelectionContainersInstalled(mod, installed) && !gameChanged;
                    if (sync == SelectionSync.FromManifest)
                    {
                        mod.IsChecked = isSelected && !mod.IsSubCategory;
                    }
                    else if (sync == SelectionSync.DropRemoved && mod.IsChecked && !isSelected)
                    {
                        mod.IsChecked = false;
                    }
                    // Keep: the ticks on screen stay as they are.
                }
            }
            finally
            {
                ModItem.RestoringSelection--;
            }

            if (sync == SelectionSync.FromManifest)
            {
                // A selected branch mod gets its default child ticked.
                foreach (var mod in AllMods().Where(mod => mod.IsSubCategory && mod.Id != null && selected.Contains(mod.Id)))
                {
                    // Only a radio child is picked; a plain branch gets nothing the selection did not hold.
                    mod.SelectDefaultDescendant(inventMissing: false);
                }
                // This is taken after the default children are ticked, so it holds the same ids
                // ReplaceCatalog later collects from the screen for its comparison.
                _manifestSelection = new HashSet<string>(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
                _manifestClientPath = ActiveClientPath; // the match is valid for this client only
            }

            var ticked = AllMods().Count(m => m.IsChecked && m.Id != null);
            // "_implicit" is never counted as a missing catalog row.
            var unmatched = selected.Count(id => !matched.Contains(id) && !string.Equals(id, "_implicit", StringComparison.OrdinalIgnoreCase));
            RecordRemovedMods(selected, installed);
            Logger.Info("Manifest read: " + clientPath + " - " + state.Installed.Count + " installed, " + selected.Count + " selected, " + ticked + " ticked, " +
                        unmatched + " with no catalog row (sync " + sync + ")" +
                        (state.SavedSelection != null && state.SavedSelection.Any(id => string.Equals(id, "_implicit", StringComparison.OrdinalIgnoreCase))
                            ? ", _implicit saved as a selection"
                            : string.Empty));

            // The Mods folder version differs from the one recorded at install: the installed mods need a reinstall.
            if (gameChanged)
            {
                // An older folder than the recorded one: the game switched back to an older build.
                var olderBuild = IsOlderModsFolder(liveModsVersion, savedModsVersion);
                Logger.Info("Game updated: mod folder " + savedModsVersion + " -> " + liveModsVersion +
                            " (game version " + (clientVersion ?? "?") + (olderBuild ? ", an older build" : string.Empty) + "); installed mods marked for reinstall");
                // A gated client already shows the gate text, so the notice is left out there.
                if (!InstallIsGated(clientVersion))
                {
                    SetGameUpdatedNotice(string.Format(olderBuild
                        ? Loc("Mods.GameWentBackReinstall", "The game switched to the older version {0} (for example another region) - press Install to install your mods for this version.")
                        : Loc("Mods.GameUpdatedReinstall", "The game was updated to {0} - press Install to reinstall your mods for the new version."), clientVersion));
                }
            }
            else
            {
                ClearGameUpdatedNotice();
            }

            RaisePendingChanged();
        }
    }
}
