using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using Ookii.Dialogs.Wpf;

namespace Calvomex.ModManager.ViewModels;

/// <summary>
/// Lists the detected game clients and the one selected for install. Unlike mods,
/// clients are merged into a persistent list (config clients[]) rather than
/// replacing it: an unexpected run would otherwise wipe a user's active-client choice.
/// </summary>
public class ClientsViewModel : ObservableObject
{
    private readonly ConfigurationService _configuration;
    private readonly CatalogData _catalog;

    public ObservableCollection<GameClientItem> Clients { get; } = new();
    public ObservableCollection<CopyTargetItem> CopyTargets { get; } = new();

    public RelayCommand AddClientCommand { get; }
    public RelayCommand RefreshCommand { get; }
    public RelayCommand RemoveClientCommand { get; }
    public RelayCommand SetActiveCommand { get; }
    public RelayCommand ToggleExpandCommand { get; }
    public RelayCommand DeleteModsCommand { get; }
    public RelayCommand CopySelectionCommand { get; }
    /// <summary>Why a client cannot take the copy, or null (wired by MainWindow).</summary>
    public System.Func<string, string?>? CopyBlockedReason { get; set; }
    public RelayCommand? CopyShareCodeCommand { get; set; }

    public ClientsViewModel(ConfigurationService configuration, CatalogData? catalog = null)
    {
        _configuration = configuration;
        _catalog = catalog!;

        AddClientCommand = new RelayCommand(_ => AddClientManually());
        RefreshCommand = new RelayCommand(_ => DetectAndMerge());
        RemoveClientCommand = new RelayCommand(p => { if (p is GameClientItem c) RemoveClient(c); });
        ToggleExpandCommand = new RelayCommand(p => { if (p is GameClientItem c) c.IsExpanded = !c.IsExpanded; });
        DeleteModsCommand = new RelayCommand(
            async p =>
            {
                // The cheap state checks come first. EnsureClientClosed comes last because it may
                // show a dialog and close the game, which must not happen when the delete would be
                // refused anyway.
                if (p is GameClientItem c && c.CanDeleteAll && !c.IsDeleting && !InstallService.IsClientBusy(c.Path) && EnsureClientClosed(c.Path))
                    await DeleteMods(c);
            });
        CopySelectionCommand = new RelayCommand(
            p =>
            {
                var source = ActiveClient;
                // CopyTargets is a snapshot from the last RefreshCopyTargets. The active client or
                // the list may have changed since, so the target is checked again: it must still
                // be listed and must not be the current source.
                if (p is CopyTargetItem target && target.IsEnabled && source != null && target.Client != source && Clients.Contains(target.Client))
                {
                    // The user is asked only when the target already holds mods; a target without
                    // mods takes the copy without a prompt.
                    if (target.Client.HasMods && AppDialog.Show(
                        string.Format(
                            Loc("Clients.CopyConfirm", "{0} already has mods.\n\nTick there exactly the mods ticked here? Its own ticks will be replaced. Nothing changes in the game until you install."),
                            target.Client.DisplayName + " (" + target.Client.Path + ")"),
                        Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        Logger.Info("Copy to " + target.Client.Path + " declined");
                        return;
                    }
                    // The copy itself is done by the subscriber. With no subscriber, nothing
                    // happens.
                    CopySelectionRequested?.Invoke(source, target.Client);
                }
            });
        // Clicking the client that is already active saves nothing.
        SetActiveCommand = new RelayCommand(p => { if (p is GameClientItem c && !c.IsActive) Activate(c); });

        // Saved clients load first, so DetectAndMerge finds them and keeps their Path, Source and
        // active flag instead of adding fresh inactive copies.
        LoadFromConfig();
        DetectAndMerge();
    }

    public event System.Action<GameClientItem, GameClientItem>? CopySelectionRequested;
    /// <summary>Mod set of a client changed (a copy), so the screens showing it must reload.</summary>
    public event System.Action<string>? ModsChanged;

    private void LoadFromConfig()
    {
        foreach (var saved in _configuration.Config.Clients)
        {
            // Re-validate: the saved path no longer holding a game is dropped, not kept as junk.
            var detected = GameClientService.FromFolder(saved.Path);
            if (detected == null)
            {
                Logger.Info("Saved client no longer valid, dropping: " + saved.Path);
                continue;
            }
            // The detected path is the one kept; a saved path that reads differently is only logged.
            if (!string.Equals((saved.Path ?? string.Empty).Trim().TrimEnd('\\', '/'), detected.Path, System.StringComparison.OrdinalIgnoreCase))
                Logger.Info("Saved client " + saved.Path + " reads as " + detected.Path);
            // For Source, the saved value wins. Failing that, a path under "steamapps" counts as
            // "Steam"; otherwise the detector's value is kept.
            if (!string.IsNullOrEmpty(saved.Source))
                detected.Source = saved.Source;
            else if (saved.Path.IndexOf("steamapps", System.StringComparison.OrdinalIgnoreCase) >= 0)
                detected.Source = "Steam";
            Clients.Add(ToItem(detected, saved.IsActive));
        }

        var merged = RemoveDuplicateClients();
        var dropped = RemoveTestClients();
        // The config is saved here only when a duplicate or test client was removed.
        if (merged || dropped)
        {
            EnsureSingleActive();
            PersistClients();
        }
    }

    /// <summary>
    /// Client paths are compared case-insensitively, so two spellings of the same folder must
    /// not both survive: a config saved before that, or a client added by hand and found again
    /// by the detector, would otherwise show up twice.
    /// </summary>
    private bool RemoveDuplicateClients()
    {
        bool merged = false;
        // The loop walks backwards so RemoveAt(i) never shifts an entry not yet visited. First()
        // returns the earliest spelling, so the earliest entry survives. For example, with
        // "D:\Games\WoT" at 0 and "d:\games\wot" at 2, index 2 is removed.
        for (var i = Clients.Count - 1; i >= 0; i--)
        {
            var client = Clients[i];
            var first = Clients.First(other => string.Equals(other.Path, client.Path, System.StringComparison.OrdinalIgnoreCase));
            if (first == client)
                continue;
            // Carrying the flag over can leave two clients active. LoadFromConfig follows with
            // EnsureSingleActive.
            if (client.IsActive)
                first.IsActive = true;
            Clients.RemoveAt(i);
            Logger.Info("Duplicate client dropped: " + client.Path);
            merged = true;
        }
        return merged;
    }

    /// <summary>
    /// Drops test clients that hold no mods. Test clients added by hand, and those whose
    /// manifest cannot be read or still lists mods, stay on the list.
    /// </summary>
    private bool RemoveTestClients()
    {
        bool dropped = false;
        for (var i = Clients.Count - 1; i >= 0; i--)
        {
            var client = Clients[i];
            if (!GameClientService.IsTestClient(client.Path))
                continue;
            if (string.Equals(client.Source, "Manual", System.StringComparison.OrdinalIgnoreCase))
                continue; // chosen by hand; deciding for the user what is real is not our call
            var state = InstallService.ReadState(client.Path);
            if (!state.Ok || InstallService.InstalledCount(state) > 0)
                continue; // unreadable or holds mods: not provably empty, so the user keeps it
            Clients.RemoveAt(i);
            Logger.Info("Test client dropped from the list: " + client.Path);
            dropped = true;
        }
        return dropped;
    }

    private void DetectAndMerge()
    {
        bool changed = false;
        bool activeRenamed = false;
        foreach (var detected in GameClientService.Detect())
        {
            var existing = Clients.FirstOrDefault(c =>
                string.Equals(c.Path, detected.Path, System.StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // A known client is updated in place: version, region and name change, while Path,
                // Source and IsActive stay. None of these updates sets changed, so they cause no
                // save.
                if (!string.Equals(existing.Version, detected.Version, System.StringComparison.OrdinalIgnoreCase))
                    Logger.Info("Client version changed: " + existing.Path + " " + existing.Version + " -> " + detected.Version);
                existing.Version = detected.Version;
                existing.Region = detected.Region;
                if (existing.IsActive && !string.Equals(existing.DisplayName, detected.DisplayName, System.StringComparison.Ordinal))
                    activeRenamed = true;
                existing.DisplayName = detected.DisplayName;
            }
            else
            {
                Clients.Add(ToItem(detected, isActive: false));
                changed = true;
                Logger.Info("Auto-detected client (" + detected.Source + "): " + detected.Path);
            }
        }
        // With no saved clients, the first detected client that is not a test client becomes
        // active here.
        EnsureSingleActive();
        if (changed)
            PersistClients();
        // A rename of the active client changes what the main window shows without any save.
        // PersistClients would otherwise be the place that raises this event.
        if (activeRenamed)
            ActiveClientChanged?.Invoke();
    }

    private void AddClientManually()
    {
        var dialog = new VistaFolderBrowserDialog
        {
            Description = "Choose a game client folder",
            UseDescriptionForTitle = true,
        };
        // A trailing separator makes the dialog open INSIDE the folder instead of beside it.
        var suggestion = SuggestClientSearchFolder();
        if (!string.IsNullOrEmpty(suggestion))
            dialog.SelectedPath = suggestion.EndsWith("\\") ? suggestion : suggestion + "\\";
        if (dialog.ShowDialog() != true)
            return;
        var folder = dialog.SelectedPath;

        var detected = GameClientService.FromFolder(folder);
        if (detected == null)
        {
            Logger.Info("Manual client rejected (no WorldOfTanks.exe): " + folder);
            // Never let any folder in: a client without the game is a path the app cannot
            // install, launch or remove.
            AppDialog.Show(
                string.Format(Loc("Clients.NotAClient", "{0}\n\nis not a game folder - {1} is nowhere in it.\n\nPick the folder the game is installed in: the one that holds {1}, or a folder above it."), folder, "WorldOfTanks.exe"),
                Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The check uses detected.Path, not the chosen folder, because FromFolder may resolve the
        // pick to a different folder. Picking a client already on the list does nothing.
        if (Clients.Any(c => string.Equals(c.Path, detected.Path, System.StringComparison.OrdinalIgnoreCase)))
            return;

        Clients.Add(ToItem(detected, isActive: false));
        // Adding the first client makes it the active one.
        EnsureSingleActive();
        PersistClients();
        Logger.Info("Client added manually: " + detected.Path);
    }

    /// <summary>
    /// Where the manual client search should open first: the parent of the managed client
    /// (or of the first one), else the usual game locations, else the Windows drive root.
    /// The user still confirms, and FromFolder still decides whether the chosen folder is a game.
    /// </summary>
    private string SuggestClientSearchFolder()
    {
        var anchor = Clients.FirstOrDefault(client => client.IsActive) ?? Clients.FirstOrDefault();
        if (anchor != null && !string.IsNullOrEmpty(anchor.Path))
        {
            try
            {
                var parent = Directory.GetParent(anchor.Path);
                // A parent that no longer exists falls through to the usual game locations.
                if (parent != null && parent.Exists)
                    return parent.FullName;
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Could not take the parent of a known client folder", ex);
            }
        }

        var candidates = new System.Collections.Generic.List<string> { "C:\\Games", "D:\\Games", "E:\\Games" };
        candidates.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Wargaming.net"));
        candidates.Add(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Wargaming.net"));
        foreach (var candidate in candidates)
        {
            try
            {
                if (Directory.Exists(candidate))
                    return candidate;
            }
            catch (System.Exception ex)
            {
                Logger.Warn("Could not probe a candidate game folder: " + candidate, ex);
            }
        }
        // For example, "C:\" when Windows lives on drive C.
        return Path.GetPathRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows));
    }

    /// <summary>
    /// Used when migrating: the migrated mods were just installed into this client, so it becomes
    /// the managed one. Returns false if the path is not really a client.
    /// </summary>
    public bool ActivateClientFolder(string path)
    {
        var detected = GameClientService.FromFolder(path);
        if (detected == null)
        {
            Logger.Info("Migration client rejected (no WorldOfTanks.exe): " + path);
            return false;
        }

        // As with a manual add, the lookup uses the resolved path. An unknown client is added
        // before it is made active.
        var existing = Clients.FirstOrDefault(c => string.Equals(c.Path, detected.Path, System.StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            existing = ToItem(detected, isActive: false);
            Clients.Add(existing);
        }
        // All flags are cleared before one is set, so exactly one client ends up active.
        // ClientSelected records that the choice was made explicitly.
        foreach (var c in Clients)
            c.IsActive = false;
        existing.IsActive = true;
        _configuration.Config.Options.ClientSelected = true;
        PersistClients();
        ActiveClientChanged?.Invoke();
        Logger.Info("Active client set by migration: " + existing.Path);
        return true;
    }

    /// <summary>
    /// Invariant: exactly one active client while any exist. A single active client is left
    /// as it is; with none or several, the first client that is not a test client (else the
    /// first client) becomes the active one.
    /// </summary>
    private void EnsureSingleActive()
    {
        if (Clients.Count == 0)
            return;
        var active = Clients.Where(c => c.IsActive).ToList();
        if (active.Count != 1)
        {
            foreach (var c in Clients)
                c.IsActive = false;
            (Clients.FirstOrDefault(candidate => !GameClientService.IsTestClient(candidate.Path)) ?? Clients[0]).IsActive = true;
        }
    }

    /// <summary>
    /// Raised after the active client changes, so views that display it (e.g. the
    /// main window's current selection) can refresh without polling.
    /// </summary>
    public event System.Action? ActiveClientChanged;

    public GameClientItem? ActiveClient => Clients.FirstOrDefault(c => c.IsActive);

    public void Activate(GameClientItem client)
    {
        foreach (var c in Clients)
            c.IsActive = false;
        client.IsActive = true;
        // ActiveClientChanged is not raised here directly; PersistClients raises it.
        _configuration.Config.Options.ClientSelected = true;
        PersistClients();
        Logger.Info("Active client: " + client.Path);
    }

    /// <summary>Rebuilds the copy targets and why each disabled one refuses (wired by MainWindow).</summary>
    public void RefreshCopyTargets()
    {
        CopyTargets.Clear();
        var source = ActiveClient;
        foreach (var client in Clients)
        {
            // With no active client, every client is listed as a target.
            if (client == source)
                continue;
            var blocked = CopyBlockedReason?.Invoke(client.Path);
            CopyTargets.Add(new CopyTargetItem
            {
                Client = client,
                Detail = blocked ?? client.Path,
                IsEnabled = blocked == null,
            });
        }
    }

    private async void RemoveClient(GameClientItem client)
    {
        // The command can be reached while the mods of this client are still being changed.
        if (client.IsDeleting || InstallService.IsClientBusy(client.Path))
        {
            Logger.Info("Client removal ignored: its mods are still being changed: " + client.Path);
            return;
        }
        // Removing a client is a real change the user must confirm, and installed mods are
        // uninstalled first — a cancelled confirmation leaves the client and its installation untouched.
        var state = InstallService.ReadState(client.Path);
        if (!state.Ok)
        {
            // The installed mods cannot be known, so the user decides; they stay in the game folder.
            if (AppDialog.Show(
                Loc("Clients.ManifestUnreadable", "The list of installed mods in this game folder could not be read, so the mods installed there cannot be uninstalled. Close the game and anything else using that folder, then try again.\n\nRemove this client from the list anyway?\nThe installed mods will be left in the game folder."),
                Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                Logger.Warn("Client removal declined, manifest unreadable: " + client.Path + ": " + state.Error);
                return;
            }
            Logger.Warn("Client removed with an unreadable manifest, mods left in place: " + client.Path + ": " + state.Error);
        }
        else if (InstallService.InstalledCount(state) > 0)
        {
            if (AppDialog.Show(
                string.Format(Loc("Clients.RemoveQuestion", "Remove '{0}' from the list?\n\nAll its mods will be uninstalled.\nThe game itself is not affected."), client.DisplayName),
                Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The game is checked only after the user confirms. Declining either dialog leaves the
            // client listed with its mods.
            if (!EnsureClientClosed(client.Path))
                return;
            // The same user choices apply as for deleting the mods directly. Read here, on the
            // UI thread, then handed to the worker.
            var clean = CleanInstall;
            var cleanConfigs = CleanInstallConfigs;
            client.IsDeleting = true;
            try
            {
                await Task.Run(() => InstallService.UninstallAll(client.Path, cleanInstall: clean, cleanConfigs: cleanConfigs));
            }
            catch (System.Exception ex)
            {
                // Keep the client on the list so the error does not sit unhandled in this
                // fire-and-forget handler and so the user can retry.
                Logger.Error("Could not uninstall the mods of " + client.Path + ", the client stays on the list", ex);
                // The return skips the removal below. The refresh shows whichever mods remain.
                RefreshInstalledInfo(client);
                return;
            }
            finally
            {
                client.IsDeleting = false;
            }
            ModsChanged?.Invoke(client.Path);
        }

        Clients.Remove(client);
        // The removed item still carries its own flag. If it was active, the first remaining
        // client takes over, test client or not. When none remain, no client is active.
        if (client.IsActive && Clients.Count > 0)
            Clients[0].IsActive = true;
        PersistClients();
        Logger.Info("Client removed from list: " + client.Path);
    }

    private async Task DeleteMods(GameClientItem client)
    {
        client.IsDeleting = true;
        client.DeletePercent = 0;
        client.DeleteText = Loc("Clients.Removing", "Removing mods");
        client.DeleteCount = string.Empty;
        // Captured up front, on the UI thread.
        var filesLabel = Loc("Clients.RemovingFiles", "{0} of {1} files");
        // With no Application, as in unit tests, the dispatcher is null and Update runs on the
        // worker.
        var dispatcher = Application.Current?.Dispatcher;
        var clean = CleanInstall;
        var cleanConfigs = CleanInstallConfigs;
        try
        {
            await Task.Run(() =>
            {
                InstallService.UninstallAll(client.Path, report: p =>
                {
                    // Invoke blocks the worker until each update has been applied on the UI
                    // thread.
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.Invoke(() => Update(p));
                    else
                        Update(p);
                }, cleanInstall: clean, cleanConfigs: cleanConfigs);
            });
        }
        catch (System.Exception ex)
        {
            // The error is logged only. The flag is still cleared, and the refresh shows what was
            // actually removed.
            Logger.Error("Delete failed for " + client.Path, ex);
        }
        finally
        {
            client.IsDeleting = false;
        }
        RefreshInstalledInfo(client);
        ModsChanged?.Invoke(client.Path);

        void Update(InstallProgress p)
        {
            client.DeletePercent = p.Percent;
            // When Total is 0, the count stays empty rather than reading "0 of 0 files". A typical
            // reading is "12 of 40 files".
            client.DeleteCount = p.Total > 0 ? string.Format(filesLabel, p.Done, p.Total) : string.Empty;
            if (!string.IsNullOrEmpty(p.Text))
                client.DeleteText = string.Format(Loc("Clients.RemovingMod", "Removing {0}"), DisplayNameFor(p.Text));
        }
    }

    /// <summary>The clean-install option from the settings.</summary>
    private bool CleanInstall => _configuration.Config.Options.CleanInstall;

    /// <summary>Whether the mod configs are removed as well; only where the game has mod configs.</summary>
    private bool CleanInstallConfigs => Brand.HasModConfigs && _configuration.Config.Options.CleanInstallConfigs;

    /// <summary>
    /// The display name of an installed mod in the catalog, for the removal progress text;
    /// the id itself when the catalog does not know it.
    /// </summary>
    private string DisplayNameFor(string modId)
    {
        if (_catalog == null || string.IsNullOrEmpty(modId))
            return modId;
        var lang = _configuration.Config.Language;
        foreach (var category in _catalog.Categories)
        foreach (var group in category.Groups)
        foreach (var modNode in group.Mods)
        foreach (var mod in FlattenCatalogMod(modNode))
        {
            if (string.Equals(mod.Id, modId, System.StringComparison.OrdinalIgnoreCase))
                return CatalogData.PickLoc(mod.Locs, lang)?.Name ?? modId;
        }
        return modId;
    }

    /// <summary>Re-reads the installed mods of a client, for when the window opens.</summary>
    public void RefreshInstalledInfo(GameClientItem client)
    {
        // Vanished ids are read once, so the listed mods and the byte total leave out the same
        // ids.
        var vanished = InstallService.VanishedIds(client.Path);
        var lines = BuildInstalledSummary(client.Path, "    ", out var modCount, vanished);
        client.CleanInstall = CleanInstall;
        client.ModsCount = modCount;
        client.ModsBytes = InstallService.InstalledBytes(client.Path, vanished);
        client.ForeignCount = InstallService.ForeignFileCount(client.Path);
        client.InstalledText = string.Join(System.Environment.NewLine, lines);
    }

    /// <summary>Leaves the given vanished mods out of the displayed list and counts.</summary>
    private void DropVanished(GameClientItem client, System.Collections.Generic.ICollection<string> vanished)
    {
        var lines = BuildInstalledSummary(client.Path, "    ", out var modCount, vanished);
        client.ModsCount = modCount;
        client.ModsBytes = InstallService.InstalledBytes(client.Path, vanished);
        client.InstalledText = string.Join(System.Environment.NewLine, lines);
    }

    /// <summary>Re-reads the installed mod names and size, without the foreign files or vanished mods.</summary>
    private void RefreshInstalledNames(GameClientItem client)
    {
        // Foreign files and vanished mods are not measured here. ToItem uses this for every new
        // row, and RefreshCounts measures those values later, off the UI thread.
        var lines = BuildInstalledSummary(client.Path, "    ", out var modCount);
        client.CleanInstall = CleanInstall;
        client.ModsCount = modCount;
        client.InstalledText = string.Join(System.Environment.NewLine, lines);
        client.ModsBytes = InstallService.InstalledBytes(client.Path);
    }

    /// <summary>
    /// Re-reads each client's version from the file on disk, for when the Mod Manager
    /// comes back from another app that may have patched a game it manages. A client that
    /// yields no version keeps the shown one.
    /// </summary>
    public void RefreshVersions()
    {
        if (ReadVersions())
            ActiveClientChanged?.Invoke();
    }

    private bool ReadVersions()
    {
        var activeChanged = false;
        foreach (var client in Clients)
        {
            try
            {
                var live = GameClientService.ModsVersion(client.Path);
                // An empty version leaves the row untouched and does not count as a change.
                if (string.IsNullOrEmpty(live))
                    continue;
                if (!string.Equals(client.Version, live, System.StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Client version changed: " + client.Path + " " + client.Version + " -> " + live);
                    if (client.IsActive)
                        activeChanged = true;
                }
                client.Version = live;
                // The name is rebuilt through DetectedClient so it takes the same form detection
                // gives it.
                client.DisplayName = new Services.DetectedClient { Region = client.Region, Version = live }.DisplayName;
            }
            catch (System.Exception ex)
            {
                Logger.Error("Could not re-read the version of " + client.Path, ex);
            }
        }
        return activeChanged;
    }

    /// <summary>
    /// Re-reads every client's version AND installed-mod text, for when the window comes back
    /// from another app that may have changed a managed game.
    /// </summary>
    public void RefreshCounts()
    {
        var activeChanged = ReadVersions();
        foreach (var client in Clients)
            RefreshInstalledNames(client);
        if (activeChanged)
            ActiveClientChanged?.Invoke();
        // The worker enumerates this copy, never Clients itself, which may change on the UI thread
        // while the walk runs.
        var rows = Clients.ToList();
        // The foreign files and vanished mods take a walk over every client's files, so they
        // are measured off the UI thread and applied on it.
        var dispatcher = Application.Current?.Dispatcher;
        Task.Run(() =>
        {
            foreach (var client in rows)
            {
                int foreign;
                System.Collections.Generic.List<string> vanished;
                try
                {
                    foreign = InstallService.ForeignFileCount(client.Path);
                    vanished = InstallService.VanishedIds(client.Path);
                }
                catch (System.Exception ex)
                {
                    Logger.Error("Cannot measure installed mods in " + client.Path, ex);
                    // A client that cannot be measured is skipped, keeping its previous values;
                    // the others still run.
                    continue;
                }
                var row = client;
                // With no Application, the values are applied directly on the worker.
                if (dispatcher == null)
                {
                    row.ForeignCount = foreign;
                    if (vanished.Count > 0)
                        DropVanished(row, vanished);
                }
                else
                    dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        row.ForeignCount = foreign;
                        if (vanished.Count > 0)
                            DropVanished(row, vanished);
                    }));
            }
        });
    }

    /// <summary>
    /// Client view of the installed mods, as a tree shaped like the catalog: categories,
    /// groups, and mods with their installed options. Ids the catalog does not know follow
    /// at the end.
    /// </summary>
    private System.Collections.Generic.List<string> BuildInstalledSummary(string clientPath, string indent, out int modCount, System.Collections.Generic.ICollection<string>? vanished = null)
    {
        modCount = 0;
        var lines = new System.Collections.Generic.List<string>();
        var state = InstallService.ReadState(clientPath);
        // The set is case-insensitive and vanished ids are removed before the copy into applied
        // below, so a vanished mod appears neither in the option tree nor in the count.
        var ids = new System.Collections.Generic.HashSet<string>(state.Installed, System.StringComparer.OrdinalIgnoreCase);
        if (vanished != null)
            ids.ExceptWith(vanished);
        var selected = new System.Collections.Generic.HashSet<string>(state.Selection, System.StringComparer.OrdinalIgnoreCase);
        // The installed ids, plus the selected options that install nothing of their own
        // (added below), so their branch shows in the option tree.
        var applied = new System.Collections.Generic.HashSet<string>(ids, System.StringComparer.OrdinalIgnoreCase);

        // "_implicit" is never listed or counted. It leaves only ids; applied was copied above and
        // still holds it.
        ids.Remove("_implicit");
        var lang = LocalizationService.CurrentCode;

        if (_catalog != null)
        {
            foreach (var category in _catalog.Categories)
            {
                var groupLines = new System.Collections.Generic.List<string>();
                foreach (var group in category.Groups)
                {
                    var modRefs = group.Mods.Where(m => FlattenCatalogMod(m)
                        .Any(node => ids.Contains(node.Id))).ToList();
                    if (modRefs.Count == 0)
                        continue;
                    // An unnamed group is shown flat.
                    var groupName = CatalogData.PickLoc(group.Locs, lang)?.Name;
                    var nested = groupName != null && !string.IsNullOrWhiteSpace(groupName);
                    if (nested)
                        groupLines.Add(indent + groupName + ":");
                    // With indent "    ", mods of a named group sit at 8 spaces and their options
                    // at 12. In an unnamed group, mods sit at 4 and options at 8.
                    var modIndent = nested ? indent + indent : indent;
                    foreach (var mod in modRefs)
                    {
                        groupLines.Add(modIndent + "+ " + (CatalogData.PickLoc(mod.Locs, lang)?.Name ?? mod.Id));
                        modCount++;
                        foreach (var node in FlattenCatalogMod(mod))
                        {
                            // A selected option with no packages and no actions installs nothing,
                            // so it never appears in state.Installed. Adding it to applied lets
                            // AppendInstalledOptions reach it as a chosen leaf.
                            if (selected.Contains(node.Id) && !node.AllPackages().Any() && node.Actions.Count == 0)
                                applied.Add(node.Id);
                        }
                        AppendInstalledOptions(mod, applied, lang, modIndent + indent, indent, groupLines);
                        // Every node id of the mod leaves ids, so that mod is not listed again
                        // under a later group or in the unknown ids at the end.
                        foreach (var node in FlattenCatalogMod(mod))
                            ids.Remove(node.Id);
                    }
                }
                if (groupLines.Count > 0)
                {
                    lines.Add((CatalogData.PickLoc(category.Locs, lang)?.Name ?? category.Id) + ":");
                    lines.AddRange(groupLines);
                }
            }
        }

        // Ids left over are unknown to the catalog. They are sorted, case-insensitively, and each
        // counts as one mod.
        foreach (var left in ids.OrderBy(i => i, System.StringComparer.OrdinalIgnoreCase))
        {
            lines.Add(indent + "+ " + left);
            modCount++;
        }
        return lines;
    }

    /// <summary>
    /// Appends an installed mod's own option tree: the chosen options down to the chosen
    /// leaves.
    /// </summary>
    private static void AppendInstalledOptions(CatalogMod mod, System.Collections.Generic.HashSet<string> ids, string lang, string indent, string step, System.Collections.Generic.List<string> lines)
    {
        foreach (var child in mod.Children)
        {
            // A child is shown when it or any descendant is applied, so the full path down to a
            // chosen leaf is printed, including intermediate options that install nothing
            // themselves.
            if (FlattenCatalogMod(child).Any(node => ids.Contains(node.Id)))
            {
                lines.Add(indent + (CatalogData.PickLoc(child.Locs, lang)?.Name ?? child.Id));
                AppendInstalledOptions(child, ids, lang, indent + step, step, lines);
            }
        }
    }

    private static System.Collections.Generic.IEnumerable<CatalogMod> FlattenCatalogMod(CatalogMod mod)
    {
        yield return mod;
        foreach (var child in mod.Children)
        foreach (var node in FlattenCatalogMod(child))
            yield return node;
    }

    /// <summary>
    /// Localized string from the active ResourceDictionary; falls back when used from
    /// unit tests (no Application) or while the string is not yet translated.
    /// </summary>
    private static string Loc(string key, string fallback) =>
        System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>
    /// The game has files open while it runs, so installing or removing mods mid-game would be
    /// refused; the short message explains it and offers to close the client here. Returns
    /// whether deleting may proceed - false covers both declining and a failed close.
    /// </summary>
    private static bool EnsureClientClosed(string clientPath)
    {
        // A client that is not running passes without any prompt.
        if (!GameClientService.IsClientRunning(clientPath))
            return true;
        if (AppDialog.Show(
                Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.\n\nClose the game client now?"),
                Loc("Clients.RemoveTitle", "Attention"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;
        // A failed close gets its own explanation and still returns false.
        if (GameClientService.CloseClient(clientPath))
            return true;
        AppDialog.Show(
            string.Format(Loc("Mods.GameCloseFailed", "The game in {0} is still running, and the app cannot close it. It may have been started with administrator rights, or it may be stuck in the background.\n\nClose {1} in Task Manager (Details tab, End task) or restart the computer, then try again."), clientPath, "WorldOfTanks.exe"),
            Loc("Clients.RemoveTitle", "Attention"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private void PersistClients()
    {
        // Duplicate spellings are folded again right before writing, so the saved list never holds
        // two.
        RemoveDuplicateClients();
        _configuration.Config.Clients = Clients.Select(c => new ClientConfig
        {
            Path = c.Path,
            IsActive = c.IsActive,
            Source = c.Source,
        }).ToList();
        _configuration.Save();
        // The event is raised on every save, even when the active client did not change.
        ActiveClientChanged?.Invoke();
    }

    private GameClientItem ToItem(DetectedClient detected, bool isActive)
    {
        var item = new GameClientItem
        {
            DisplayName = detected.DisplayName,
            Path = detected.Path,
            Version = detected.Version,
            Region = detected.Region,
            Source = detected.Source,
            IsActive = isActive,
        };
        // Each new item reads its install state from disk.
        RefreshInstalledNames(item);
        return item;
    }
}
