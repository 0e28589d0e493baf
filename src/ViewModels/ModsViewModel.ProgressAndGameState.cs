using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Calvomex.ModManager;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.Views;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        // Status panel while installing or applying: percentage, size, speed and a time
        // estimate, so a player can tell a slow network from a window that has stopped.
        private void ApplyProgress(InstallProgress info)
        {
            // A null text is treated as empty, so the step match and the status line never see
            // null.
            string text = info.Text ?? string.Empty;
            if (info.Finishing)
            {
                InstallStatus = text;
                ProgressValue = 100;
                StatusPercent = "100%";
                StatusEta = string.Empty;
                StatusSpeed = string.Empty;
                // The step count is shown only when a total is known from an earlier message.
                // Otherwise the size line keeps whatever it last showed.
                if (_stepTotal > 0) StatusSize = _stepTotal + " / " + _stepTotal;
                return;
            }

            Match m = StepPattern.Match(text);
            if (m.Success)
            {
                // If the parse fails, TryParse leaves the field at 0. A step total of 0 skips the
                // step branch and falls through to the byte counts below.
                int.TryParse(m.Groups[1].Value, out _stepDone);
                int.TryParse(m.Groups[2].Value, out _stepTotal);
                // Bare digits read as frame counters to some people; drop the counter and
                // say what the step is, the percentage already shows how far along it is.
                text = text.Substring(m.Length).TrimStart();
            }

            InstallStatus = text;

            // Download batches say Percent directly; other steps count the steps already
            // finished out of the total.
            if (info.Batch)
            {
                // Download batches take Percent as given, and size is shown only when a total is
                // known.
                ProgressValue = info.Percent;
                int percent = (int)info.Percent;
                StatusPercent = percent + "%";
                StatusSize = info.Total > 0 ? Downloader.FormatSize(info.Done) + " / " + Downloader.FormatSize(info.Total) : string.Empty;
            }
            else if (_stepTotal > 0)
            {
                // Step N is the one now running, so only N - 1 steps count as done: step 3 of 8
                // gives 2 * 100 / 8 = 25%. Step 0 or 1 is clamped to 0%, so the bar never goes
                // below zero.
                double fraction = Math.Max(0, _stepDone - 1) * 100.0 / _stepTotal;
                ProgressValue = fraction;
                int percent = (int)fraction;
                StatusPercent = percent + "%";
                // Byte counts win when the step reports both values; otherwise the line shows the
                // step count, for example "3 / 8".
                StatusSize = info.Total > 0 && info.Done > 0
                    ? Downloader.FormatSize(info.Done) + " / " + Downloader.FormatSize(info.Total)
                    : _stepDone + " / " + _stepTotal;
            }
            else if (info.Total > 0)
            {
                int percent = (int)info.Percent;
                StatusPercent = percent + "%";
                ProgressValue = info.Percent;
                StatusSize = Downloader.FormatSize(info.Done) + " / " + Downloader.FormatSize(info.Total);
            }

            // Speed: averaged over the recent samples so the number does not jump around.
            if (info.Speed > 0)
            {
                // Only the last 16 speed samples are kept. A sample of zero or less is not queued,
                // but the average of the earlier samples stays on screen.
                _speedSamples.Enqueue(info.Speed);
                while (_speedSamples.Count > 16) _speedSamples.Dequeue();
            }
            if (_speedSamples.Count > 0)
            {
                double total = 0;
                foreach (double v in _speedSamples) total += v;
                double averaged = total / _speedSamples.Count;
                // 5,242,880 B/s shows as "5.0 MB/s" and 20 MB/s shows as "20 MB/s". Anything under
                // 0.1 MB/s (104,857.6 B/s) switches to KB/s, so 51,200 B/s shows as "50 KB/s".
                double mb = averaged / 1048576.0;
                StatusSpeed = mb >= 0.1
                    ? mb.ToString(mb >= 10 ? "0" : "0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB/s"
                    : (averaged / 1024.0).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " KB/s";
            }
            else StatusSpeed = string.Empty;

            // Estimate: the download batch measures its own speed; the other steps are timed
            // one after another and averaged over the recent ones.
            if (info.Batch)
                StatusEta = info.EtaSeconds >= 0 ? "ETA " + Downloader.FormatEta(info.EtaSeconds) : string.Empty;
            else
            {
                // Only a step number higher than the last one seen counts. A repeated message for
                // the same step does not restart its timing.
                if (_stepTotal > 0 && _stepDone > _lastStep)
                {
                    DateTime now = DateTime.UtcNow;
                    // The first step seen has no earlier timestamp, so no interval is recorded.
                    // Intervals start from the second step onward.
                    if (_lastStep > 0) _recent.Enqueue((now - _lastStepAt).TotalSeconds);
                    while (_recent.Count > 12) _recent.Dequeue();
                    _lastStep = _stepDone;
                    _lastStepAt = now;
                }
                // At least three step intervals are needed before an estimate appears. Fewer would
                // swing too much from one step to the next.
                if (_recent.Count >= 3)
                {
                    double sum = 0;
                    foreach (double v in _recent) sum += v;
                    double secondsPerStep = sum / _recent.Count;
                    // Time left is the average step time for every step after the current one,
                    // plus at least one more average for the current step. If the current step has
                    // already run longer, its elapsed time is used instead. With a 4 s average at
                    // step 3 of 8, that is 4 * 5 = 20 s plus at least 4 s, so ETA 24 s or more.
                    double left = secondsPerStep * Math.Max(0, _stepTotal - _stepDone);
                    left += Math.Max(secondsPerStep, (DateTime.UtcNow - _lastStepAt).TotalSeconds);
                    // Capped at 356401 seconds before FormatEta, so a long stall cannot hand it an
                    // unbounded value.
                    StatusEta = left > 0 ? "ETA " + Downloader.FormatEta((long)Math.Min(left, 356401)) : string.Empty;
                }
                else StatusEta = string.Empty;
            }
        }

        private void ClearProgress()
        {
            ProgressValue = 0;
            StatusSize = string.Empty;
            StatusPercent = string.Empty;
            StatusSpeed = string.Empty;
            StatusEta = string.Empty;
        }
        public bool IsGated
        {
            get { return _isGated; }
            private set
            {
                // Set returns true only on a real change, so the dependent properties are raised
                // and the outdated check rerun only then.
                if (Set(ref _isGated, value))
                {
                    OnPropertyChanged("IsGatedIdle");
                    OnPropertyChanged("HasAnyMessage");
                    OnPropertyChanged("IsIdlePending");
                    OnPropertyChanged("IsIdleNoPending");
                    OnPropertyChanged("MainButtonEnabled");
                    OnPropertyChanged("CanReinstall");
                    OnPropertyChanged("ShowPlayButton");
                    OnPropertyChanged("ShowInstallButton");
                    OnPropertyChanged("ShowApplyButton");
                    OnPropertyChanged("ShowUpdateButton");
                    OnPropertyChanged("PlayBlockedByRunningGame");
                    OnPropertyChanged("ShowPlayLabel");
                    OnPropertyChanged("ShowRunningLabel");
                    OnPropertyChanged("ShowLaunchingLabel");
                    RefreshOutdatedAsync();
                }
            }
        }
        public string GateMessage
        {
            get { return _gateMessage; }
            private set { Set(ref _gateMessage, value); }
        }
        public bool IsGatedIdle { get { return IsGated && !IsBusy; } }

        // Shown when a mod list for a newer game version is on the server and this client
        // is still on an older one.
        public string NewerListText
        {
            get
            {
                if (!string.IsNullOrEmpty(_newerListVersion))
                    return string.Format(Loc("Mods.NewerGameList", "Mods for game version {0} are ready, but your game is still version {1}. Update the game in its launcher (Game Center or Steam) and the new mod list will appear here. If there is no game update for you yet, your region gets it later."), _newerListVersion, _newerListClientVersion);
                return string.Empty;
            }
        }
        public bool ShowNewerListBar { get { return !string.IsNullOrEmpty(_newerListVersion) && !IsBusy; } }
        private void SetNewerList(string newerVersion, string clientVersion)
        {
            // Empty and null are stored the same way, so a repeated empty report neither logs nor
            // raises change events.
            if (string.IsNullOrEmpty(newerVersion)) { newerVersion = null; clientVersion = null; }
            // Nothing changes, and nothing is logged again, when the same pair arrives twice.
            if (string.Equals(newerVersion, _newerListVersion, StringComparison.OrdinalIgnoreCase)
                && string.Equals(clientVersion, _newerListClientVersion, StringComparison.OrdinalIgnoreCase)) return;
            if (newerVersion != null)
                Logger.Info("A mod list for a newer game version is on the server: " + newerVersion + ", this client is on " + clientVersion);
            _newerListVersion = newerVersion;
            _newerListClientVersion = clientVersion;
            OnPropertyChanged("NewerListText");
            OnPropertyChanged("ShowNewerListBar");
            OnPropertyChanged("HasAnyMessage");
        }

        public bool IsDraftCatalog
        {
            get { return _isDraftCatalog; }
            private set
            {
                if (Set(ref _isDraftCatalog, value)) OnPropertyChanged("HasAnyMessage");
            }
        }
        public string DraftMessage
        {
            get { return _draftMessage; }
            private set { Set(ref _draftMessage, value); }
        }

        // ------------------------------ unreadable mod manifest ------------------------------
        // True when the saved list of installed mods is there but cannot be read (locked by
        // something, busy for an instant, or damaged). The tool cannot show what is installed,
        // so the player is told, and installing waits rather than silently changing the game
        // folder.
        public bool ManifestUnreadable
        {
            get { return _manifestUnreadable; }
            private set
            {
                if (!Set(ref _manifestUnreadable, value)) return;
                OnPropertyChanged("ManifestBlockText");
                OnPropertyChanged("HasManifestBlock");
                OnPropertyChanged("HasAnyMessage");
                OnPropertyChanged("MainButtonEnabled");
                OnPropertyChanged("CanReinstall");
                OnPropertyChanged("CanOverrideManifest");
            }
        }
        // True once the player chose to install anyway: the list will be rebuilt from what is
        // ticked, instead of being blocked. Only offered when the list really cannot be read.
        public bool ManifestOverridden
        {
            get { return _manifestOverride; }
            private set
            {
                if (!Set(ref _manifestOverride, value)) return;
                OnPropertyChanged("ManifestBlockText");
                OnPropertyChanged("MainButtonEnabled");
                OnPropertyChanged("CanReinstall");
                OnPropertyChanged("CanOverrideManifest");
            }
        }
        // The button only exists while there is something to override.
        public bool CanOverrideManifest { get { return _manifestUnreadable && !_manifestOverride; } }
        // The block line, worded for what the player picked: installing waits for the list to
        // be readable, or they have decided to install without it.
        public string ManifestBlockText
        {
            get
            {
                if (!_manifestUnreadable) return null;
                if (!_manifestOverride)
                    return Loc("Mods.ManifestUnreadable",
                        "The list of installed mods could not be read from this game folder, so what is ticked here may not match it. Close the game and anything else using that folder - installing waits until the list can be read again.");
                return Loc("Mods.ManifestOverridden",
                    "Installing without the list of installed mods. What is ticked here becomes the new list, and anything installed earlier that is not ticked may be left behind in the game folder.");
            }
        }
        public bool HasManifestBlock { get { return _manifestUnreadable; } }

        public bool UpdateBlockedByApp { get { return HasAnyOutdated && AppUpdatePending; } }
        // Either one raises the red dot on the Update button: a new app version, or new
        // versions of installed mods.
        public bool HasUpdateBadge { get { return AppUpdatePending || HasAnyOutdated; } }

        public bool MainButtonEnabled
        {
            get
            {
                // While gated, conflicts do not disable the button, because the gate decides the
                // state instead.
                if (IsBusy || (!IsGated && HasConflicts)) return false;
                // An unreadable manifest stops the action until the player chose to proceed
                // without it; the Play button is not held back by it.
                if (ManifestUnreadable && !_manifestOverride && !ShowPlayButton) return false;
                return !PlayBlockedByRunningGame;
            }
        }
        // Play is held back while the game runs or is still starting.
        public bool PlayBlockedByRunningGame { get { return ShowPlayButton && (IsGameRunning || IsLaunching); } }
        // Running: the label names what is happening and the Play button stays dim.
        public bool ShowRunningLabel { get { return ShowPlayButton && IsGameRunning && !ShowBusyLabel; } }
        // The window for the game to appear after it has been started from here.
        public bool ShowLaunchingLabel { get { return ShowPlayButton && IsLaunching && !ShowBusyLabel; } }
        public bool IsLaunching
        {
            get { return _isLaunching; }
            private set
            {
                if (!Set(ref _isLaunching, value)) return;
                OnPropertyChanged("ShowLaunchingLabel");
                OnPropertyChanged("ShowPlayLabel");
                OnPropertyChanged("ShowRunningLabel");
                OnPropertyChanged("PlayBlockedByRunningGame");
                OnPropertyChanged("MainButtonEnabled");
            }
        }
        // No play verb while a client runs (might be this launch, renamed) or while one is
        // coming up from a launcher that then exits - both would offer a second copy.
        public bool ShowPlayLabel { get { return ShowPlayButton && !IsGameRunning && !IsLaunching && !ShowBusyLabel; } }
        // What the button is doing right now, so it can say so instead of holding "Install"
        // for the whole length of a download.
        private void SetBusyLabel(BusyAction action)
        {
            // Setting the same action again raises nothing.
            if (_busyAction == action) return;
            _busyAction = action;
            OnPropertyChanged("ShowBusyLabel");
            OnPropertyChanged("ShowInstallingLabel");
            OnPropertyChanged("ShowApplyingLabel");
            OnPropertyChanged("ShowUpdatingLabel");
            OnPropertyChanged("ShowPlayLabel");
            OnPropertyChanged("ShowRunningLabel");
            OnPropertyChanged("ShowLaunchingLabel");
            OnPropertyChanged("ShowInstallButton");
            OnPropertyChanged("ShowApplyButton");
            OnPropertyChanged("ShowUpdateButton");
        }
        public bool ShowBusyLabel { get { return _busyAction != BusyAction.None; } }
        public bool ShowInstallingLabel { get { return _busyAction == BusyAction.Installing; } }
        public bool ShowApplyingLabel { get { return _busyAction == BusyAction.Applying; } }
        public bool ShowUpdatingLabel { get { return _busyAction == BusyAction.Updating; } }
        // The block line says what to do. It follows the conflict filter: with only the
        // conflicting mods on screen the wording says so.
        public string ConflictBlockText
        {
            get
            {
                return ConflictFilterActive ? ConflictBlockFilteredText : ConflictBlockUnfilteredText;
            }
        }
        public string ConflictBlockUnfilteredText
        {
            get
            {
                if (!HasConflicts) return null;
                // Falls back to the built-in text when there is no running application or the
                // resource is missing.
                return string.Format(System.Windows.Application.Current?.TryFindResource("Mods.ConflictBlock") as string
                    ?? "Some of your picks rule each other out. Untick one side of each clash to continue. Mods in conflict: {0}", ConflictModCount);
            }
        }
        public string ConflictBlockFilteredText
        {
            get
            {
                if (!HasConflicts) return null;
                return string.Format(Loc("Mods.ConflictFiltered", "Showing only the mods that clash: {0}. Untick one side of each clash to continue."), ConflictModCount);
            }
        }
        // How many mods show in the list once the filter is on.
        private int ConflictModCount
        {
            // A mod in several clashes is counted once.
            get { return _conflicts.Select(c => c.Mod).Distinct().Count(); }
        }
        public bool HasConflictBlock { get { return ConflictBlockText != null; } }

        public string CatalogGameVersion
        {
            get { return _catalog?.GameVersion; }
        }

        /// <summary>Pending changes and nothing busy or gated: the state where Install has something to do.</summary>
        public bool IsIdlePending { get { return (HasAnyPending || FontsOnlyPending) && !IsBusy && !IsGated; } }

        public bool CanReset
        {
            // A clean game has nothing to restore, so there is no point starting that work.
            get { return HasSelection; }
        }
        // True when any mod is installed.
        public bool HasInstalledMods
        {
            get { return AllMods().Any(m => m.IsInstalled); }
        }
        // Reinstall puts everything installed back and applies every pick again, so it is
        // only offered when there is something installed to put back and a pick to execute.
        public bool CanReinstall { get { return (HasInstalledMods || HasSelection) && !IsBusy && !IsGated && !ManifestUnreadable && !HasConflicts; } }

        public bool IsIdleNoPending { get { return !HasAnyPending && !FontsOnlyPending && !IsBusy && !IsGated; } }
        public bool IsGameRunning
        {
            get { return _isGameRunning; }
            private set
            {
                if (Set(ref _isGameRunning, value))
                {
                    OnPropertyChanged("ShowGameRunningBar");
                    OnPropertyChanged("ShowRunningLabel");
                    OnPropertyChanged("PlayBlockedByRunningGame");
                    OnPropertyChanged("ShowPlayLabel");
                    OnPropertyChanged("MainButtonEnabled");
                }
            }
        }
        // A running client + pending changes: changes are blocked until the game closes.
        public bool ShowGameRunningBar { get { return IsGameRunning && HasPendingChanges && !IsBusy; } }
        // Only the first line of the message is shown in the bar.
        public string GameRunningText { get { string t = Loc("Mods.GameRunning", "The game client is running. Mods cannot be changed while the game is running."); int n = t.IndexOf('\n'); return (n > 0 ? t.Substring(0, n) : t).Trim(); } }

        // How long after a start the game still counts as due to the start at all.
        private double CurrentLaunchGrace
        {
            get { return _launchedThroughSteam ? SteamLaunchGraceSeconds : LaunchGraceSeconds; }
        }
        // Whether this start goes through Steam: no arguments are given, it is not running
        // under Wine, and the active client was found through Steam.
        private bool StartsThroughSteam(string arguments)
        {
            if (!string.IsNullOrEmpty(arguments) || string.IsNullOrEmpty("1407200") || EnvironmentInfo.IsWine) return false;
            // The active client is matched by path, ignoring case.
            var client = _configuration?.Config?.Clients?.FirstOrDefault(c => string.Equals(c.Path, ActiveClientPath, StringComparison.OrdinalIgnoreCase));
            return client != null && string.Equals(client.Source, "Steam", StringComparison.OrdinalIgnoreCase);
        }

        // The watch keeps going while the app has focus, while the game runs or is starting,
        // and during the grace time after a Play click, since a launcher can take a while to
        // bring the game up.
        private bool GameWatchStillMatters
        {
            get { return _windowActive || IsGameRunning || IsLaunching || (DateTime.UtcNow - _lastPlayClick).TotalSeconds < CurrentLaunchGrace; }
        }
        private void StartGameWatch()
        {
            // Only one timer is ever created, so repeated calls do not attach the Activated and
            // Deactivated handlers twice.
            if (_gameWatchTimer != null) return;
            _gameWatchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _gameWatchTimer.Tick += (_, __) =>
            {
                RefreshGameRunning();
                RetryUnreadableManifest();
                LookForGameUpdate();
                // The timer stops itself once nothing needs watching. Activated and the start of
                // this method restart it.
                if (!GameWatchStillMatters) _gameWatchTimer.Stop();
            };
            var app = System.Windows.Application.Current;
            if (app != null)
            {
                app.Activated += (_, __) =>
                {
                    _windowActive = true;
                    RefreshGameRunning();
                    RetryUnreadableManifest();
                    // Returning to the app is when a Steam update shows up; the timer
                    // would catch it, but there is no need to wait for the next tick.
                    CheckGameFolderMoved();
                    if (ShowGameTextsBar) InspectGameTexts(ActiveClientPath);
                    if (ShowGameScriptsBar) InspectGameScripts(ActiveClientPath);
                    // Restarted here because the tick may have stopped it while the window was in
                    // the background.
                    _gameWatchTimer.Start();
                };
                app.Deactivated += (_, __) => { _windowActive = false; };
            }
            _gameWatchTimer.Start();
            RefreshGameRunning();
        }

        // A game update in the background moves the client's mods folder. When the app
        // notices the move it fetches the mod list again for the version now in place.
        private bool CheckGameFolderMoved()
        {
            // While an update is already being followed, this returns true without starting a
            // second follow. Callers then wait on the one already running.
            if (_followingGameUpdate) return true;
            string client = ActiveClientPath;
            // The saved folder is compared only for the same client. Switching to another client
            // is not a game update, and neither is a client with no saved folder yet.
            if (IsBusy || string.IsNullOrEmpty(client) || string.IsNullOrEmpty(_seenModsFolder)
                || !string.Equals(client, _seenModsFolderClient, StringComparison.OrdinalIgnoreCase)) return false;
            string folder = GameClientService.ModsVersion(client);
            // "?" and empty both mean the folder could not be worked out, so no update is assumed.
            if (string.IsNullOrEmpty(folder) || folder == "?" || string.Equals(folder, _seenModsFolder, StringComparison.OrdinalIgnoreCase)) return false;
            _gameWentBack = IsOlderModsFolder(folder, _seenModsFolder);
            Logger.Info("Game updated while the app was open: mod folder " + _seenModsFolder + " -> " + folder + (_gameWentBack ? " (an older build)" : string.Empty));
            // The task is kept so FollowGameUpdateIfAnyAsync can await the same follow.
            _gameUpdateFollow = FollowGameUpdateAsync();
            return true;
        }

        // Compares dotted version folders part by part; a part that is not a number gives no answer.
        private static bool IsOlderModsFolder(string now, string before)
        {
            // Missing parts count as 0, so "1.2" and "1.2.0" are equal and not older. The first
            // part that differs decides: "1.2.9" against "1.2.10" is older, because 9 < 10.
            if (string.IsNullOrEmpty(now) || string.IsNullOrEmpty(before)) return false;
            string[] nowParts = now.Split('.');
            string[] beforeParts = before.Split('.');
            for (int i = 0; i < Math.Max(nowParts.Length, beforeParts.Length); i++)
            {
                long nowValue = 0;
                long beforeValue = 0;
                // A non-numeric part on either side makes the answer "not older".
                if (i < nowParts.Length && !long.TryParse(nowParts[i], out nowValue)) return false;
                if (i < beforeParts.Length && !long.TryParse(beforeParts[i], out beforeValue)) return false;
                if (nowValue != beforeValue) return nowValue < beforeValue;
            }
            return false;
        }

        public async Task<bool> FollowGameUpdateIfAnyAsync()
        {
            if (!CheckGameFolderMoved()) return false;
            Task follow = _gameUpdateFollow;
            if (follow != null) await follow;
            return true;
        }

        // The game files carry a mark that changes with an update; a changed mark for the
        // same client is the cue to look at the mods folder again.
        private void LookForGameUpdate()
        {
            if (IsGameRunning || IsBusy) return;
            string client = ActiveClientPath;
            if (string.IsNullOrEmpty(client)) return;
            string mark = GameClientService.UpdateMark(client);
            // A client whose mark cannot be read keeps the previously stored mark and client.
            if (mark == null) return;
            // The first mark seen for a client is only recorded. A change counts only when it is
            // for the same client as the previous reading.
            bool changed = string.Equals(client, _gameFilesMarkClient, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(mark, _gameFilesMark, StringComparison.Ordinal);
            _gameFilesMark = mark;
            _gameFilesMarkClient = client;
            if (changed) CheckGameFolderMoved();
        }

        private async Task FollowGameUpdateAsync()
        {
            _followingGameUpdate = true;
            try
            {
                CatalogData before = _catalog;
                await FetchCatalogAsync();
                // If the fetch did not replace the catalog object, the installed state is still
                // reloaded for the moved folder, but no "game updated" notice is shown.
                if (ReferenceEquals(before, _catalog))
                {
                    LoadInstalledState(SelectionSync.Keep);
                    GameFolderMoved?.Invoke();
                    RefreshOutdatedAsync();
                    return;
                }
                // The notice is not raised while the view is gated or while the same notice is
                // already up.
                if (!IsGated && !GameUpdatedNoticeShowing())
                {
                    string format = _gameWentBack
                        ? Loc("Mods.GameWentBackListLoaded", "The game switched to the older version {0} (for example another region), so the mod list for that version is now shown. Check your selection and press Install.")
                        : Loc("Mods.GameUpdatedListLoaded", "The game was updated to {0}, so the mod list for that version is now shown. Check your selection and press Install.");
                    // "?" stands in the text when the client version cannot be detected.
                    SetGameUpdatedNotice(string.Format(format, DetectActiveClientVersion() ?? "?"));
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not follow the game update", ex);
            }
            finally
            {
                // Cleared in finally so a failed fetch cannot leave CheckGameFolderMoved answering
                // true for good.
                _followingGameUpdate = false;
            }
        }

        public event Action GameFolderMoved;

        private void OverrideManifestBlock()
        {
            try
            {
                // Checked again here so a second call does nothing once the block is gone or
                // already lifted.
                if (!ManifestUnreadable || ManifestOverridden) return;
                if (AppDialog.Show(System.Windows.Application.Current.MainWindow,
                        Loc("Mods.ManifestOverrideConfirm", "The list of installed mods in this game folder cannot be read, so the app does not know what is already installed there.\n\nInstalling now writes a new list from what is ticked here. Mods installed earlier that are not ticked may be left behind in the game folder, and the app will no longer know about them.\n\nIf the file is only busy for a moment - a virus scan, the game itself - closing whatever uses it and waiting is the safer answer.\n\nInstall anyway?"),
                        Loc("Clients.RemoveTitle", "Attention"),
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation) != System.Windows.MessageBoxResult.Yes) return;
                Logger.Warn("User chose to install despite an unreadable manifest in " + ActiveClientPath + " - the list will be rebuilt from what is ticked");
                // This flag is only set after the player answered Yes in the dialog.
                ManifestOverridden = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to lift the unreadable-manifest block", ex);
            }
        }

        // Tries the list again; once the player has changed the ticks, the retry keeps them.
        private void RetryUnreadableManifest()
        {
            if (!_manifestUnreadable) return;
            SelectionSync sync = _manifestRetrySync;
            // If the ticks changed since the failed read, the retry keeps the player's picks
            // instead of overwriting them from the list.
            if (sync == SelectionSync.FromManifest && _manifestRetryTicks != null
                && !_manifestRetryTicks.SetEquals(AllMods().Where(m => m.IsChecked && m.Id != null).Select(m => m.Id)))
                sync = SelectionSync.Keep;
            LoadInstalledState(sync);
            // The outdated check runs only once the list has been read.
            if (!_manifestUnreadable) RefreshOutdatedAsync();
        }

        private void RefreshGameRunning()
        {
            try
            {
                bool running = !string.IsNullOrEmpty(ActiveClientPath) && GameClientService.IsClientRunning(ActiveClientPath);
                if (IsLaunching && !running)
                {
                    // Inside the grace time a missing game is still expected, so the launch stays
                    // pending and the running flag is left as it was.
                    if ((DateTime.UtcNow - _lastPlayClick).TotalSeconds < CurrentLaunchGrace) return;
                    IsLaunching = false;
                    SetNotice(Loc("Mods.GameDidNotStart", "The game did not start. Try again. If it keeps happening, use Report a problem in Settings, Maintenance."), 8, false);
                    Logger.Warn("Play: the game had still not appeared " + CurrentLaunchGrace + "s after it was started");
                }
                else if (running) IsLaunching = false;
                IsGameRunning = running;
            }
            catch (Exception ex)
            {
                Logger.Warn("Failed to check whether the game is running", ex);
                // When the check fails, the game is treated as not running, which also stops Play
                // being held back.
                IsGameRunning = false;
            }
        }

        public string GameVersion
        {
            get { return _gameVersion; }
            set
            {
                if (Set(ref _gameVersion, value)) OnPropertyChanged("GameVersionRun");
            }
        }
        // The worldwide region shows no tag.
        public string GameRegion
        {
            get { return _gameRegion; }
            set
            {
                // Blank and "WW" both become empty, so the tag disappears. Any other value is
                // trimmed and upper-cased, so "eu " and "EU" are the same region.
                string region = string.IsNullOrWhiteSpace(value) || string.Equals(value, "WW", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : value.Trim().ToUpperInvariant();
                if (Set(ref _gameRegion, region)) OnPropertyChanged("GameRegionRun");
            }
        }
        public string GameRegionRun { get { return !string.IsNullOrEmpty(_gameRegion) ? " " + _gameRegion : string.Empty; } }
        public string GameVersionRun { get { return " " + (_gameVersion ?? string.Empty); } }

        public bool IsOffline { get { return _catalog?.Offline ?? false; } }

        public async Task RefreshLiveCountsAsync()
        {
            // The time is stamped before the fetch, so a failed fetch also waits the full interval
            // before trying again.
            if (DateTime.UtcNow - _liveCountsUtc < LiveCountsEvery) return;
            _liveCountsUtc = DateTime.UtcNow;
            Dictionary<string, long> counts = await Task.Run(() => ModCountService.FetchCounts());
            // A null result keeps the previous counts and the numbers already on the mods.
            if (counts == null) return;
            _liveCounts = counts;
            foreach (ModItem mod in AllMods())
            {
                long installs;
                // Mods without an Id, or missing from the counter, keep the install count they
                // had.
                if (mod.Id != null && counts.TryGetValue(mod.Id, out installs)) mod.SetInstalls(installs);
            }
            Logger.Info("Mod count: " + counts.Count + " install count(s) read from the counter");
        }

        private long? LiveCount(string id)
        {
            long count;
            // Null means no count is known, which is different from a count of zero.
            if (_liveCounts == null || id == null || !_liveCounts.TryGetValue(id, out count)) return null;
            return count;
        }

        public void NotifyOffline()
        {
            OnPropertyChanged("IsOffline");
        }

        public bool IsCatalogMissing { get { return _catalog == null; } }

        public RelayCommand RetryCatalogCommand { get; private set; }

        public string NoticeText
        {
            get { return _noticeText; }
            set
            {
                if (Set(ref _noticeText, value))
                {
                    OnPropertyChanged("HasNotice");
                    OnPropertyChanged("HasAnyMessage");
                    // Clearing the notice also drops its presets link, so a later notice does not
                    // inherit it.
                    if (string.IsNullOrEmpty(value)) NoticeHasPresets = false;
                }
            }
        }
        public bool HasNotice { get { return !string.IsNullOrEmpty(_noticeText); } }
        public bool NoticeHasPresets
        {
            get { return _noticeHasPresets; }
            private set
            {
                if (Set(ref _noticeHasPresets, value)) OnPropertyChanged("NoticeHasPresets");
            }
        }

        public event Action OpenPresetsRequested;

        public bool HasAnyMessage
        {
            get
            {
                return HasNotice || HasInstallFailure || IsGatedIdle || HasConflictBlock || ShowGameRunningBar || IsDraftCatalog
                    || HasOutdatedNotice || HasHandChangedNotice || HasManifestBlock || ShowNewerListBar || ShowForeignToolBar
                    || ShowGameTextsBar || ShowGameScriptsBar || AuthorFilterActive;
            }
        }

        private void ClearNoticeIfStill(string text)
        {
            // Cleared only while the same text is still showing. A newer notice that replaced it
            // stays.
            if (!string.IsNullOrEmpty(text) && string.Equals(NoticeText, text, StringComparison.Ordinal))
                SetNotice(string.Empty, 0, false);
        }
        private void ClearGameUpdatedNotice()
        {
            if (GameUpdatedNoticeShowing()) SetNotice(string.Empty, 0, false);
        }
        private void SetGameUpdatedNotice(string text)
        {
            _gameUpdatedNotice = text;
            SetNotice(text, 0, false);
        }
        private bool GameUpdatedNoticeShowing()
        {
            // Once another notice replaces it, the game-updated notice no longer counts as
            // showing, even though its text is still stored.
            return !string.IsNullOrEmpty(_gameUpdatedNotice) && string.Equals(NoticeText, _gameUpdatedNotice, StringComparison.Ordinal);
        }
        public string GameUpdatedNotice { get { return GameUpdatedNoticeShowing() ? _gameUpdatedNotice : null; } }

        // Only when the list on screen came from the saved copy rather than the server.
        public void ShowOfflineNoticeIfStale()
        {
            // The source string must match exactly, including case.
            if (_catalog == null || !string.Equals(_catalog.Source, "local mirror", StringComparison.Ordinal)) return;
            _offlineNotice = Loc("Mods.CatalogOffline", "The server could not be reached, so this is the last mod list the app saw. Nothing will download until the connection is back. If this keeps happening while other websites open, a firewall, an antivirus or your internet provider may be blocking the server: allow the app through or turn on a VPN, then restart the app.");
            SetNotice(_offlineNotice, 0, false);
        }
    }
}
