using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels;

public partial class ModsViewModel : ObservableObject
{
    private void ApplyProgress(InstallProgress info)
    {
        var text = info.Text ?? string.Empty;
        if (info.Finishing)
        {
            // The install is still finishing up after the last step - say so instead of freezing on the last step line.
            InstallStatus = text;
            ProgressValue = 100;
            StatusPercent = "100%";
            StatusEta = string.Empty;
            StatusSpeed = string.Empty;
            // The step count is shown only when steps were reported. Otherwise the size line keeps
            // its last value.
            if (_stepTotal > 0) StatusSize = _stepTotal + " / " + _stepTotal;
            return;
        }

        var m = StepPattern.Match(text);
        if (m.Success)
        {
            // On a failed parse, int.TryParse sets the field to 0, so a bad number clears the step
            // count instead of keeping the old one.
            int.TryParse(m.Groups[1].Value, out _stepDone);
            int.TryParse(m.Groups[2].Value, out _stepTotal);
            // The step prefix is removed from the text shown, so the status line carries only the
            // message.
            text = text.Substring(m.Length).TrimStart();
        }
        InstallStatus = text;

        if (_stepTotal > 0)
        {
            // The bar and the percentage stay tied to finished paks - a file's own byte progress must not move
            // them.
            var percent = Math.Max(0, _stepDone - 1) * 100.0 / _stepTotal;
            ProgressValue = percent;
            // The cast truncates, so 19.9 shows as 19%.
            StatusPercent = (int)percent + "%";
            // Byte counts of the current file win when both are known. Otherwise the line shows
            // steps done over the total.
            StatusSize = info.Total > 0 && info.Done > 0
                ? Downloader.FormatSize(info.Done) + " / " + Downloader.FormatSize(info.Total)
                : _stepDone + " / " + _stepTotal;
        }
        else if (info.Total > 0)
        {
            StatusPercent = (int)info.Percent + "%";
            ProgressValue = info.Percent;
            StatusSize = Downloader.FormatSize(info.Done) + " / " + Downloader.FormatSize(info.Total);
        }

        if (info.Speed > 0)
        {
            _speedSamples.Enqueue(info.Speed);
            while (_speedSamples.Count > 16) _speedSamples.Dequeue();
        }
        if (_speedSamples.Count > 0)
        {
            double total = 0;
            foreach (var s in _speedSamples) total += s;
            var speed = total / _speedSamples.Count;
            // 1048576 bytes is one MiB. Below 0.1 MB/s the speed shows in KB/s, and from 10 MB/s
            // without decimals: 51200 B/s shows "50 KB/s".
            var mb = speed / 1048576.0;
            StatusSpeed = mb >= 0.1
                ? mb.ToString(mb >= 10 ? "0" : "0.0", CultureInfo.CurrentCulture) + " MB/s"
                : (speed / 1024.0).ToString("0", CultureInfo.CurrentCulture) + " KB/s";
        }
        else StatusSpeed = string.Empty;

        // The estimate is built once paks finish: each finished pak gives a seconds-per-pak figure. It averages a
        // few completions first and only counts the time since the last completion.
        if (_stepTotal > 0 && _stepDone > _lastStep)
        {
            var now = DateTime.UtcNow;
            // The first advance only sets the timestamp because there is no earlier step to
            // measure from. A jump of several steps still records a single interval.
            if (_lastStep > 0)
            {
                _recent.Enqueue((now - _lastStepAt).TotalSeconds);
                while (_recent.Count > 12) _recent.Dequeue();
            }
            _lastStep = _stepDone;
            _lastStepAt = now;
        }
        // This needs at least three intervals, so at least four step advances, before any estimate
        // shows.
        if (_recent.Count >= 3)
        {
            double recentSum = 0;
            foreach (var s in _recent) recentSum += s;
            var perPak = recentSum / _recent.Count;
            // Steps after the current one cost the average pace. The current one adds the pace or
            // the time already spent on it, whichever is larger. Example: pace 20 s, step 6 of 10,
            // 35 s on it: 4 * 20 + 35 = 115 s.
            var remaining = perPak * Math.Max(0, _stepTotal - _stepDone);
            // Time already spent on the current pak beyond the pace counts towards the estimate too.
            var elapsedOnCurrent = (DateTime.UtcNow - _lastStepAt).TotalSeconds;
            remaining += Math.Max(perPak, elapsedOnCurrent);
            // The cast to long drops fractions of a second.
            StatusEta = remaining > 0 ? "ETA " + Downloader.FormatEta((long)remaining) : string.Empty;
        }
        else StatusEta = string.Empty;
    }

    private void ClearProgress()
    {
        ProgressValue = 0;
        StatusSize = string.Empty;
        StatusPercent = string.Empty;
        StatusSpeed = string.Empty;
        StatusEta = string.Empty;
    }

    /// <summary>Installing is gated for this client.</summary>
    public bool IsGated
    {
        get => _isGated;
        private set
        {
            if (Set(ref _isGated, value))
            {
                OnPropertyChanged(nameof(IsGatedIdle));
                OnPropertyChanged(nameof(HasAnyMessage));
                OnPropertyChanged(nameof(IsIdlePending));
                OnPropertyChanged(nameof(IsIdleNoPending));
                OnPropertyChanged(nameof(MainButtonEnabled));
                OnPropertyChanged(nameof(CanReinstall));
                // Gating on clears the outdated list through the gated check in
                // RefreshOutdatedAsync; gating off computes it again.
                _ = RefreshOutdatedAsync();
            }
        }
    }

    public string GateMessage { get => _gateMessage; private set => Set(ref _gateMessage, value); }
    /// <summary>Show the gate notice and the disabled main button only when we are idle too.</summary>
    public bool IsGatedIdle => IsGated && !IsBusy;
    /// <summary>Catalog states it is a draft / unverified.</summary>
    public bool IsDraftCatalog
    {
        get => _isDraftCatalog;
        private set { if (Set(ref _isDraftCatalog, value)) OnPropertyChanged(nameof(HasAnyMessage)); }
    }
    public string DraftMessage { get => _draftMessage; private set => Set(ref _draftMessage, value); }

    /// <summary>
    /// The game folder's list of installed mods cannot be read, so the app cannot tell which mods are installed
    /// there. Installing is blocked until the list is readable again.
    /// </summary>
    public bool ManifestUnreadable
    {
        get => _manifestUnreadable;
        private set
        {
            // Dependents are raised only on a real change.
            if (!Set(ref _manifestUnreadable, value)) return;
            OnPropertyChanged(nameof(ManifestBlockText));
            OnPropertyChanged(nameof(HasManifestBlock));
            OnPropertyChanged(nameof(HasAnyMessage));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(CanReinstall));
            OnPropertyChanged(nameof(CanOverrideManifest));
        }
    }

    /// <summary>
    /// The player has accepted installing without the manifest - see
    /// <see cref="OverrideManifestBlock"/>. This is deliberate and recorded in the log.
    /// </summary>
    public bool ManifestOverridden
    {
        get => _manifestOverride;
        private set
        {
            if (!Set(ref _manifestOverride, value)) return;
            OnPropertyChanged(nameof(ManifestBlockText));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(CanReinstall));
            OnPropertyChanged(nameof(CanOverrideManifest));
        }
    }

    /// <summary>The lift is offered while the manifest is unreadable and has not yet been lifted.</summary>
    public bool CanOverrideManifest => _manifestUnreadable && !_manifestOverride;

    public string? ManifestBlockText
    {
        get
        {
            // Null hides the notice while the list is readable.
            if (!_manifestUnreadable) return null;
            if (!_manifestOverride)
                return Loc("Mods.ManifestUnreadable",
                    "The list of installed mods could not be read from this game folder, so what is ticked here may not match it. Close the game and anything else using that folder - installing waits until the list can be read again.");
            return Loc("Mods.ManifestOverridden",
                "Installing without the list of installed mods. What is ticked here becomes the new list, and anything installed earlier that is not ticked may be left behind in the game folder.");
        }
    }
    public bool HasManifestBlock => _manifestUnreadable;

    /// <summary>Mods are behind while an app update is also waiting - the app goes first.</summary>
    public bool UpdateBlockedByApp => HasOutdated && AppUpdatePending;

    /// <summary>Something is waiting to be updated, mods or the app itself.</summary>
    public bool HasUpdateBadge => AppUpdatePending || HasOutdated;

    /// <summary>One rule for the main button across all layouts, computed in one place.</summary>
    public bool MainButtonEnabled
    {
        get
        {
            if (IsBusy) return false;
            // Gating only stops changes. With nothing pending, Play or Update stay available.
            if (IsGated && HasPendingChanges) return false;             // can't (un)install on a gated client
            if (HasConflicts) return false;                             // nothing works while two of the picks fight
            // An unreadable list does not disable Play, since Play installs nothing. Once
            // overridden, installing is allowed.
            if (ManifestUnreadable && !_manifestOverride && !ShowPlayButton) return false; // installing on top of an unreadable list
            // When Play would be up, PlayBlockedByRunningGame decides the state on its own.
            return !PlayBlockedByRunningGame;
        }
    }
    /// <summary>Play is the main button and the game is running or still on its way up.</summary>
    public bool PlayBlockedByRunningGame => ShowPlayButton && (IsGameRunning || IsLaunching);
    /// <summary>Green "Running" in the button - only once the process was actually seen.</summary>
    public bool ShowRunningLabel => ShowPlayButton && IsGameRunning;
    /// <summary>Deliberate amber "Launching..." state.</summary>
    public bool ShowLaunchingLabel => ShowPlayButton && IsLaunching;

    /// <summary>
    /// Play was clicked and the game is still on its way up - so the screen says something between the click
    /// and the game appearing.
    /// </summary>
    public bool IsLaunching
    {
        get => _isLaunching;
        private set
        {
            if (!Set(ref _isLaunching, value)) return;
            OnPropertyChanged(nameof(ShowLaunchingLabel));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(ShowRunningLabel));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(MainButtonEnabled));
        }
    }
    /// <summary>The plain "PLAY" label is right whenever neither "Running" nor "Launching" is.</summary>
    public bool ShowPlayLabel => ShowPlayButton && !IsGameRunning && !IsLaunching;
    /// <summary>Text for the conflict notice, or null.</summary>
    public string? ConflictBlockText
    {
        get
        {
            if (!HasConflicts) return null;
            // A mod that appears in several conflict entries counts once.
            var n = _conflicts.Select(c => c.Mod).Distinct().Count();
            // The built-in English text is used when there is no application or the resource is
            // missing or not a string.
            return string.Format(Application.Current?.TryFindResource("Mods.ConflictBlock") as string
                    ?? "Some of your picks rule each other out. Untick one side of each clash to continue. Mods in conflict: {0}",
                n);
        }
    }
    public bool HasConflictBlock => ConflictBlockText != null;
    /// <summary>
    /// The game version the catalog was built for. Null until the catalog has loaded.
    /// </summary>
    public string? CatalogGameVersion => _catalog?.GameVersion;
    /// <summary>A pending delta and we are neither installing nor gated right now.</summary>
    public bool IsIdlePending => HasPendingChanges && !IsBusy && !IsGated;
    public bool CanReset => HasSelection;
    public bool HasInstalledMods => AllMods().Any(m => m.IsInstalled);
    /// <summary>
    /// Here the override does not count: an unreadable list disables reinstall whether or not it
    /// was lifted.
    /// </summary>
    public bool CanReinstall => (HasInstalledMods || HasSelection) && !IsBusy && !IsGated
                                && !ManifestUnreadable;
    /// <summary>Nothing pending, not busy and not gated.</summary>
    public bool IsIdleNoPending => !HasPendingChanges && !IsBusy && !IsGated;

    /// <summary>The game process is running - changing the installation then is dangerous.</summary>
    public bool IsGameRunning
    {
        get => _isGameRunning;
        private set
        {
            if (Set(ref _isGameRunning, value))
            {
                OnPropertyChanged(nameof(ShowGameRunningBar));
                OnPropertyChanged(nameof(ShowRunningLabel));
                OnPropertyChanged(nameof(PlayBlockedByRunningGame));
                OnPropertyChanged(nameof(ShowPlayLabel));
                OnPropertyChanged(nameof(MainButtonEnabled));
            }
        }
    }

    /// <summary>A pending delta AND the game is running - the main button is blocked, so we must say why.</summary>
    public bool ShowGameRunningBar => IsGameRunning && HasPendingChanges && !IsBusy;

    /// <summary>The game-is-running notice up to its first line break.</summary>
    public string GameRunningText
    {
        get
        {
            var full = Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running.");
            // With i > 0, a text starting with a line break is kept whole.
            var i = full.IndexOf('\n');
            return (i > 0 ? full.Substring(0, i) : full).Trim();
        }
    }

    private void StartGameWatch()
    {
        // Only one timer is built. A second call returns here, so the Activated and Deactivated
        // handlers are attached once.
        if (_gameWatchTimer != null) return;
        _gameWatchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _gameWatchTimer.Tick += (_, _) =>
        {
            RefreshGameRunning();
            RetryUnreadableManifest();
            // Nothing for it to decide any more and nothing launched - stop checking until the player comes back
            // or presses Play again.
            if (!GameWatchStillMatters) _gameWatchTimer.Stop();
        };
        // Watches only while somebody is looking, and only while there is something to say.
        if (System.Windows.Application.Current is { } app)
        {
            // Activation checks at once instead of waiting up to three seconds for a tick.
            app.Activated += (_, _) => { _windowActive = true; RefreshGameRunning(); RetryUnreadableManifest(); _gameWatchTimer.Start(); };
            app.Deactivated += (_, _) => { _windowActive = false; };
        }
        _gameWatchTimer.Start();
        // The first check runs now rather than after the first three-second interval.
        RefreshGameRunning();
    }

    /// <summary>
    /// True while the watcher either sees something that matters or could still need to lift a stuck Play
    /// state. Focus lost with nothing in flight => no ticks at all.
    /// </summary>
    private bool GameWatchStillMatters =>
        _windowActive || IsGameRunning || IsLaunching
        || (DateTime.UtcNow - _lastPlayClick).TotalSeconds < LaunchGraceSeconds;

    /// <summary>
    /// Accept installing despite the unreadable manifest. A deliberate act with consequences the player has to
    /// agree to, and the log says this was chosen.
    /// </summary>
    private void OverrideManifestBlock()
    {
        try
        {
            // Checking again here makes a second click or a stale button do nothing.
            if (!ManifestUnreadable || ManifestOverridden) return;
            // Any failure showing the dialog is caught below and leaves the block in place.
            var choice = Calvomex.ModManager.Views.AppDialog.Show(System.Windows.Application.Current.MainWindow,
                Loc("Mods.ManifestOverrideConfirm",
                    "The list of installed mods in this game folder cannot be read, so the app does not know what is " +
                    "already installed there.\n\nInstalling now writes a new list from what is ticked here. Mods " +
                    "installed earlier that are not ticked may be left behind in the game folder, and the app will no " +
                    "longer know about them.\n\nIf the file is only busy for a moment - a virus scan, the game itself - " +
                    "closing whatever uses it and waiting is the safer answer.\n\nInstall anyway?"),
                Loc("Clients.RemoveTitle", "Attention"),
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            // Any answer but Yes, closing the dialog included, keeps the block.
            if (choice != System.Windows.MessageBoxResult.Yes) return;
            Logger.Warn("User chose to install despite an unreadable manifest in " + ActiveClientPath + " - the list will be rebuilt from what is ticked");
            ManifestOverridden = true;
        }
        catch (Exception ex) { Logger.Error("Failed to lift the unreadable-manifest block", ex); }
    }

    /// <summary>
    /// While the list of installed mods cannot be read, looks again every few seconds - an antivirus scan or the
    /// game hanging on to the file clears on its own, and the screen must not stay blocked until somebody happens
    /// to press something.
    /// </summary>
    private void RetryUnreadableManifest()
    {
        if (!_manifestUnreadable) return;
        var sync = _manifestRetrySync;
        if (sync == SelectionSync.FromManifest && _manifestRetryTicks != null)
        {
            var now = AllMods()
                .Where(m => m.IsChecked && m.Id != null)
                .Select(m => m.Id!);
            // The user toggled something while the manifest was away: don't pave over that with a retry.
            if (!_manifestRetryTicks.SetEquals(now)) sync = SelectionSync.Keep;
        }
        // The reload still runs when the selection changed; only the sync mode differs.
        LoadInstalledState(sync);
    }

    private void RefreshGameRunning()
    {
        try
        {
            // With no client path the game counts as not running, without asking the service.
            var running = !string.IsNullOrEmpty(ActiveClientPath) && GameClientService.IsClientRunning(ActiveClientPath);
            if (IsLaunching && !running)
            {
                // The game may still be on its way up - hold the notice until the grace period is over.
                if ((DateTime.UtcNow - _lastPlayClick).TotalSeconds < LaunchGraceSeconds) return;
                IsLaunching = false;
                SetNotice(Loc("Mods.GameDidNotStart", "The game did not start. Check the log or try again."), 8);
                Logger.Warn("Play: the game had still not appeared " + LaunchGraceSeconds.ToString() + "s after it was started");
            }
            else if (running) IsLaunching = false;
            IsGameRunning = running;
        }
        catch (Exception ex)
        {
            // Whatever refuses to be read here, the watcher must not die with it.
            Logger.Warn("Failed to check whether the game is running", ex);
            // A failed check reports not running, so Play is not held blocked by a check that
            // keeps failing.
            IsGameRunning = false;
        }
    }

    /// <summary>Display string of the game's version.</summary>
    public string? GameVersion
    {
        get => _gameVersion;
        set { if (Set(ref _gameVersion, value)) OnPropertyChanged(nameof(GameVersionRun)); }
    }
    public string? GameRegion
    {
        get => _gameRegion;
        set
        {
            // Null, blank or "WW" in any case all mean world-wide and are stored as empty. Other
            // values are trimmed and upper-cased, so " eu " becomes "EU".
            var normal = string.IsNullOrWhiteSpace(value) || string.Equals(value, "WW", StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.Trim().ToUpperInvariant();
            // Set compares the normalised value, so assigning "eu" over "EU" raises nothing.
            if (Set(ref _gameRegion, normal)) OnPropertyChanged(nameof(GameRegionRun));
        }
    }
    /// <summary>Display-ready region, or empty for world-wide.</summary>
    public string GameRegionRun => string.IsNullOrEmpty(_gameRegion) ? string.Empty : " " + _gameRegion;

    public string GameVersionRun => " " + (_gameVersion ?? string.Empty);

    /// <summary>Catalog was loaded from the local mirror because the network failed.</summary>
    public bool IsOffline => _catalog?.Offline == true;

    public void NotifyOffline() => OnPropertyChanged(nameof(IsOffline));

    /// <summary>True while no catalog is loaded.</summary>
    public bool IsCatalogMissing => _catalog == null;

    public RelayCommand RetryCatalogCommand { get; private set; } = null!;

    public string? NoticeText
    {
        get => _noticeText;
        set
        {
            if (Set(ref _noticeText, value))
            {
                OnPropertyChanged(nameof(HasNotice));
                OnPropertyChanged(nameof(HasAnyMessage));
            }
        }
    }
    public bool HasNotice => !string.IsNullOrEmpty(_noticeText);

    /// <summary>Any status message is showing.</summary>
    public bool HasAnyMessage => HasNotice || HasInstallFailure || IsGatedIdle
                                 || HasConflictBlock || ShowGameRunningBar || IsDraftCatalog || HasOutdatedNotice || HasManifestBlock;

    /// <summary>Clear the notice only if nothing set a new one in the meantime - a timer that wins over a newer message hides it too early.</summary>
    private void ClearNoticeIfStill(string? text)
    {
        // Ordinal equality. An empty or null text never clears anything.
        if (!string.IsNullOrEmpty(text) && string.Equals(NoticeText, text, System.StringComparison.Ordinal))
            SetNotice(string.Empty, 0);
    }

    /// <summary>
    /// Retire the "game updated - press Install to reinstall" message once there is nothing to reinstall. That notice
    /// is only true while the user still has to press Install.
    /// </summary>
    private void ClearGameUpdatedNotice()
    {
        if (string.IsNullOrEmpty(NoticeText)) return;
        // Match against the part of the template before its placeholder.
        var marker = Loc("Mods.GameUpdatedReinstall",
            "The game was updated to {0} - press Install to reinstall your mods for the new version.").Split('{')[0];
        // The length check stops a translation whose placeholder comes first from matching. That
        // would give an empty or tiny prefix and clear unrelated notices.
        if (marker.Length > 8 && NoticeText.StartsWith(marker, StringComparison.Ordinal))
            SetNotice(string.Empty, 0);
    }

    /// <summary>
    /// Shown at startup when the catalog came from the local mirror because it could not be downloaded.
    /// </summary>
    public void ShowOfflineNoticeIfStale()
    {
        if (_catalog == null) return;
        // Only this exact source, compared ordinally, counts as the local mirror. The notice stays
        // until replaced.
        if (!string.Equals(_catalog.Source, "local mirror", StringComparison.Ordinal)) return;
        SetNotice(Loc("Mods.CatalogOffline",
            "The server could not be reached, so this is the last mod list the app saw. Nothing will download until the connection is back."), 0);
    }

    /// <summary> Banner with optional auto-hide for short confirmations only. Persistent notices pass 0. </summary>
    public void SetNotice(string? text, int seconds)
    {
        NoticeText = text;
        // Stopping the old timer first keeps an earlier auto-hide from wiping the text just set.
        _noticeTimer?.Stop();
        if (seconds <= 0) return;
        if (_noticeTimer == null)
        {
            _noticeTimer = new System.Windows.Threading.DispatcherTimer();
            _noticeTimer.Tick += (s, e) =>
            {
                // The timer stops itself, so it hides the notice once rather than every interval.
                _noticeTimer.Stop();
                NoticeText = string.Empty;
            };
        }
        // One timer is reused. Each call resets the interval, and Start begins a fresh countdown.
        _noticeTimer.Interval = TimeSpan.FromSeconds(seconds);
        _noticeTimer.Start();
    }

    // ---- Persistent install-failure banner -------------------------------------------------
    // Stays until it is dismissed and offers a one-click error report.

    public string? InstallFailureText
    {
        get => _installFailureText;
        set { if (Set(ref _installFailureText, value)) { OnPropertyChanged(nameof(HasInstallFailure)); OnPropertyChanged(nameof(HasAnyMessage)); } }
    }
    public bool HasInstallFailure => !string.IsNullOrEmpty(_installFailureText);

    /// <summary>Assigned by the owner: sends a problem report for the given failure text.</summary>
    public Action<string>? SendReport { get; set; }

    public RelayCommand ReportProblemCommand => new(_ => SendReport?.Invoke(InstallFailureText!));
    public bool CanSendReport => ProblemReportService.LooksLikeWebhook(Brand.ReportWebhook);

    public RelayCommand OpenLogCommand => new(_ =>
    {
        try
        {
            var path = Logger.LogPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SetNotice(Loc("Mods.NoLogYet", "There is no log file yet."), 5);
                return;
            }
            // Explorer with /select opens the folder with the log file highlighted. The quotes
            // keep paths with spaces whole.
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{path}\"", UseShellExecute = true });
        }
        catch (Exception ex) { Logger.Error("Could not open the log", ex); }
    });

    public RelayCommand DismissFailureCommand => new(_ => InstallFailureText = string.Empty);
    /// <summary>Mods the installer can actually act on.</summary>
    private IEnumerable<ModItem> Installable() => AllMods().Where(m => m.HasPayload || m.HasActions || m.AffectsPackages);

    /// <summary>
    /// Mods with no payload, actions or package effect never count as pending, whatever their tick.
    /// </summary>
    public bool HasPendingChanges => Installable().Any(m => m.WillInstall != m.IsInstalled);
    public int PendingCount => Installable().Count(m => m.WillInstall != m.IsInstalled);
    public int PendingInstallCount => Installable().Count(m => m.WillInstall && !m.IsInstalled);
    public int PendingRemoveCount => Installable().Count(m => !m.WillInstall && m.IsInstalled);
    public bool HasPendingInstalls => PendingInstallCount > 0;
    public bool HasPendingRemovals => PendingRemoveCount > 0;

    /// <summary>
    /// What the displayed picks add to or drop from the manifest on disk. Null while there is nothing on screen yet,
    /// while the manifest will not read, or when nothing differs.
    /// </summary>
    public UnsavedSelection? DescribeUnsavedSelection()
    {
        // Null is also returned before the catalog or list is on screen, so an empty screen is not
        // read as dropping everything.
        if (_catalog == null || string.IsNullOrEmpty(ActiveClientPath) || Categories.Count == 0) return null;
        var manifest = InstallService.ReadState(ActiveClientPath);
        // An unreadable manifest gives no diff at all, not a diff against an empty list.
        if (!manifest.Ok) return null;

        var manifestIds = new HashSet<string>(manifest.Selection, StringComparer.OrdinalIgnoreCase);
        var diff = new UnsavedSelection();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Installable().Where(m => !string.IsNullOrEmpty(m.Id)))
        {
            // An id listed more than once is judged by its first occurrence only. The comparison
            // ignores case, matching the manifest set.
            if (!seen.Add(item.Id!)) continue;
            // Added follows WillInstall. Dropped needs the item unticked, not a sub-category, and
            // present in the manifest. A ticked item that will not install is in neither list.
            if (item.WillInstall)
            {
                if (!manifestIds.Contains(item.Id!)) diff.Added.Add(item.Id!);
            }
            else if (!item.IsChecked && !item.IsSubCategory && manifestIds.Contains(item.Id!))
            {
                diff.Dropped.Add(item.Id!);
            }
        }
        // An empty diff is returned as null, so callers test only for null.
        return diff.Any ? diff : null;
    }
    /// <summary>
    /// Exactly one of Install, Apply, Update and Play is shown. A clash forces Install, kept
    /// disabled by MainButtonEnabled. Removals alone give Apply. Nothing pending but something
    /// behind gives Update. Otherwise Play shows.
    /// </summary>
    public bool ShowInstallButton => HasConflicts || (HasPendingChanges && PendingInstallCount > 0);
    public bool ShowApplyButton => !HasConflicts && HasPendingChanges && PendingInstallCount == 0;
    /// <summary>
    /// No pending delta AND something is outdated, and no selection clash has to be settled first.
    /// </summary>
    public bool ShowUpdateButton => !HasConflicts && !HasPendingChanges && HasOutdated;
    /// <summary>Nothing pending, no clash and nothing outdated - the main button is Play.</summary>
    public bool ShowPlayButton => !HasPendingChanges && !HasConflicts && !HasOutdated;
    /// <summary>Selected mods that have newer versions in the catalog.</summary>
    public IReadOnlyList<CatalogMod> OutdatedMods => _outdated;
    public int OutdatedCount => _outdated.Count;
    public bool HasOutdated => _outdated.Count > 0;
    public int OutdatedKb => _outdated.Sum(mod => mod.SizeKb);
    /// <summary>
    /// The KB sum is an int, and the byte count is widened before multiplying. 3,000,000 KB * 1024
    /// = 3,072,000,000, which would overflow an int.
    /// </summary>
    public string OutdatedSizeText => Downloader.FormatSize(OutdatedKb * 1024L);
    /// <summary>
    /// A newer build of this app is available and installs itself the next time it starts.
    /// </summary>
    public bool AppUpdatePending
    {
        get => _appUpdatePending;
        set
        {
            // Compared by hand because the whole outdated group is raised, AppUpdatePending itself
            // included.
            if (_appUpdatePending == value) return;
            _appUpdatePending = value;
            RaiseOutdatedChanged();
        }
    }

    /// <summary>The build version the app updater found - for the Mods notice. Empty when there is nothing to say.</summary>
    public string AppUpdateVersion
    {
        get => _appUpdateVersion;
        set
        {
            // Null is stored as empty, and the event fires only on a real change.
            if (Set(ref _appUpdateVersion, value ?? string.Empty))
                AppUpdateVersionChanged?.Invoke();
        }
    }

    public event Action? AppUpdateVersionChanged;
    public event Action? OutdatedChanged;

    /// <summary>The app's Mods page asked to be shown.</summary>
    public event Action? ShowModsRequested;

    /// <summary>
    /// The headline above the list. When no mod is behind and the only news is the app one, it says that.
    /// </summary>
    public string OutdatedNoticeText
    {
        get
        {
            if (!HasOutdated)
                return AppUpdatePending
                    ? string.Format(Loc("Mods.AppUpdateWaiting",
                        "A new version of the app is available ({0}). It installs itself the next time you start the app; your mods are already up to date."), AppUpdateVersion)
                    : string.Empty;
            // The filtered count comes before the app-first message while the filter is on.
            if (OutdatedFilterActive)
                return string.Format(Loc("Mods.OutdatedFiltered", "Showing the {0} mods with newer versions."), OutdatedCount);
            return AppUpdatePending
                ? string.Format(Loc("Mods.AppFirstThenMods",
                    "A new version of the app is available. Update the app first, then your mods. {0} mods are waiting."), OutdatedCount)
                : string.Format(Loc("Mods.OutdatedBanner", "{0} of your mods have newer versions ({1}). Nothing has changed yet."), OutdatedCount, OutdatedSizeText);
        }
    }
    /// <summary>The banner is there for any news, mods or app.</summary>
    public bool HasOutdatedNotice => HasOutdated || AppUpdatePending;

    public RelayCommand ShowOutdatedOnlyCommand { get; }
    public RelayCommand ShowAllModsCommand { get; }
    /// <summary>Accept the unreadable manifest and install anyway - a logged, explained choice, never a silent default.</summary>
    public RelayCommand InstallDespiteManifestCommand { get; }
    public string UpdateHintText => string.Format(Loc("Mods.UpdateNewVersionsHint",
        "Downloads the newer versions of {0} installed mods ({1}). Your selection does not change."), OutdatedCount, OutdatedSizeText);

    /// <summary>
    /// Recomputes which selected mods have newer versions available. Cheap to call again.
    /// </summary>
    public async Task RefreshOutdatedAsync()
    {
        // The catalog and client are captured once, so the background check works on one
        // consistent pair even if either changes meanwhile.
        var catalog = _catalog;
        var client = ActiveClientPath;
        // With no catalog, no client, busy or gated, the list is emptied rather than left stale.
        if (catalog == null || string.IsNullOrEmpty(client) || IsBusy || IsGated)
        {
            Logger.Info("Not checking which mods are behind: " + (catalog == null ? "no catalog yet" : string.IsNullOrEmpty(client) ? "no client selected yet" : IsGated ? "installing is gated for this game version" : "busy"));
            SetOutdated(null);
            return;
        }
        List<CatalogMod>? found = null;
        // A failure leaves found null, which SetOutdated turns into an empty list.
        try { found = await Task.Run(() => InstallService.FindOutdated(catalog, client)); }
        catch (Exception ex) { Logger.Warn("Could not check which mods are behind: " + ex.Message); }
        // A result for another catalog or client, or one that arrives after gating came on, is outdated.
        if (!ReferenceEquals(catalog, _catalog) || !string.Equals(client, ActiveClientPath, StringComparison.Ordinal) || IsGated) return;
        SetOutdated(found);
        Logger.Info(HasOutdated
            ? "Mods behind the catalog: " + OutdatedCount + " (" + OutdatedSizeText + ")"
            : "Mods behind the catalog: none");
    }

    private void SetOutdated(List<CatalogMod>? mods)
    {
        _outdated = mods ?? new List<CatalogMod>();
        RaiseOutdatedChanged();
    }

    private void RaiseOutdatedChanged()
    {
        OnPropertyChanged(nameof(OutdatedMods));
        OnPropertyChanged(nameof(OutdatedCount));
        OnPropertyChanged(nameof(HasOutdated));
        OnPropertyChanged(nameof(OutdatedKb));
        OnPropertyChanged(nameof(OutdatedSizeText));
        OnPropertyChanged(nameof(OutdatedNoticeText));
        OnPropertyChanged(nameof(HasOutdatedNotice));
        OnPropertyChanged(nameof(HasAnyMessage));
        OnPropertyChanged(nameof(UpdateHintText));
        OnPropertyChanged(nameof(AppUpdatePending));
        OnPropertyChanged(nameof(HasUpdateBadge));
        OnPropertyChanged(nameof(ShowUpdateButton));
        OnPropertyChanged(nameof(ShowApplyButton));
        OnPropertyChanged(nameof(ShowPlayButton));
        OnPropertyChanged(nameof(PlayBlockedByRunningGame));
        OnPropertyChanged(nameof(ShowPlayLabel));
        OnPropertyChanged(nameof(ShowRunningLabel));
        OnPropertyChanged(nameof(ShowLaunchingLabel));
        OnPropertyChanged(nameof(MainButtonEnabled));
        // The event fires after all properties, so handlers read settled values.
        OutdatedChanged?.Invoke();
    }

    /// <summary>Kilobytes the pending install will download/copy.</summary>
    public int PendingDownloadKb => Installable().Where(m => m.WillInstall && !m.IsInstalled).Sum(m => m.SizeKb);
    /// <summary>
    /// Widened to long for the same reason as the outdated size: KB * 1024 can pass int range.
    /// </summary>
    public string PendingDownloadText => Downloader.FormatSize(PendingDownloadKb * 1024L);

    public bool HasSelection => AllMods().Any(m => m.IsChecked);

    /// <summary>
    /// Picks that cannot coexist.
    /// </summary>
    public IReadOnlyList<ModConflict> Conflicts => _conflicts;
    public bool HasConflicts => _conflicts.Count > 0;
}
