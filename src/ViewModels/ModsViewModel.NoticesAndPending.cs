/*
 * Drives the message bands above the mod list and the pending-change summary that decides which
 * main button is shown. Each band (foreign tool warning, game scripts folder, game text library)
 * keeps its state in private fields set by one method. That method returns early when nothing
 * changed; otherwise it raises PropertyChanged for the band's text, its visibility flag and
 * HasAnyMessage. Short notices go through SetNotice, which reuses one DispatcherTimer. Pending
 * counts are recomputed on every read from Installable(), the restore ids and the edition counts,
 * and they feed the Show*Button properties. The app-update properties and UpdateAppFirst link the
 * outdated-mods banner to the app's own update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// The text is shown at once, and a seconds value of zero or less leaves it until the next
        /// call. The presets flag is only true when the text is non-empty. Any running countdown is
        /// stopped first, so each notice gets its full time. For example, SetNotice("a", 5)
        /// followed two seconds later by SetNotice("b", 20) keeps "b" for 20 seconds, not 3.
        /// </summary>
        public void SetNotice(string text, int seconds, bool withPresets = false)
        {
            NoticeText = text;
            NoticeHasPresets = withPresets && !string.IsNullOrEmpty(text);
            _noticeTimer?.Stop();
            if (seconds <= 0)
            {
                return;
            }

            // The timer is created on first use and reused afterwards, so only one Tick handler is
            // ever attached.
            if (_noticeTimer == null)
            {
                _noticeTimer = new DispatcherTimer();
                // The handler stops the timer so it fires once per SetNotice. It then clears only
                // the text.
                _noticeTimer.Tick += (s, e) =>
                {
                    _noticeTimer.Stop();
                    NoticeText = string.Empty;
                };
            }

            _noticeTimer.Interval = TimeSpan.FromSeconds(seconds);
            _noticeTimer.Start();
        }

        /// <summary>
        /// Both the text and the bar's visibility depend on the same key, so a null key hides the
        /// bar and yields no text.
        /// </summary>
        public string ForeignToolText =>
            _foreignToolTextKey != null ? Loc(_foreignToolTextKey, _foreignToolTextFallback) : null;

        public bool ShowForeignToolBar => _foreignToolTextKey != null;

        public RelayCommand HideForeignToolCommand { get; }

        /// <summary>
        /// A notice the user has hidden for this client is turned into null, so passing a hidden
        /// notice clears the bar. The early return skips change events when the notice is the same
        /// and, if there is one, the client matches case-insensitively. The client is stored only
        /// together with a notice, because HideForeignToolWarning needs both to build its key.
        /// </summary>
        private void SetForeignToolWarning(string clientPath, string notice, string key, string fallback)
        {
            if (notice != null && NoticeHidden(notice, clientPath))
            {
                notice = null;
                key = null;
                fallback = null;
            }

            if (string.Equals(_foreignToolNotice, notice, StringComparison.Ordinal) &&
                (notice == null || string.Equals(_foreignToolClient, clientPath, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _foreignToolNotice = notice;
            _foreignToolClient = notice == null ? null : clientPath;
            _foreignToolTextKey = key;
            _foreignToolTextFallback = fallback;
            OnPropertyChanged(nameof(ForeignToolText));
            OnPropertyChanged(nameof(ShowForeignToolBar));
            OnPropertyChanged(nameof(HasAnyMessage));
        }

        /// <summary>
        /// Stores the current notice and client as a hidden entry, saving the configuration only
        /// when the entry is new. It then clears the bar through SetForeignToolWarning with nulls.
        /// Without a client nothing is stored, since every entry is tied to one client.
        /// </summary>
        private void HideForeignToolWarning()
        {
            string notice = _foreignToolNotice;
            string client = _foreignToolClient;
            if (notice == null || string.IsNullOrEmpty(client))
            {
                return;
            }

            // The entry has the same format that NoticeHidden checks, for example notice "abc"
            // with client "D:\Game" gives "abc|D:\Game".
            string entry = notice + "|" + client;
            List<string> hidden = _configuration.Config.HiddenNotices;
            if (!hidden.Contains(entry, StringComparer.OrdinalIgnoreCase))
            {
                hidden.Add(entry);
                _configuration.Save();
            }

            Logger.Info("Warning '" + notice + "' hidden for " + client);
            SetForeignToolWarning(client, null, null, null);
        }

        /// <summary>
        /// An empty client path never matches, so a notice can only be hidden for a specific
        /// client, never for all of them.
        /// </summary>
        private bool NoticeHidden(string notice, string clientPath) =>
            !string.IsNullOrEmpty(clientPath) &&
            _configuration.Config.HiddenNotices.Contains(notice + "|" + clientPath, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The file count is 0 when no list is held, which happens whenever the bar is hidden.
        /// </summary>
        public string GameScriptsText =>
            string.Format(Loc("Mods.GameScriptsFound", "The game's own folder {0} holds files ({1}) that neither the game nor this app put there. This is where cheats are usually placed. Cheats can get your account banned and often freeze the game together with normal mods, so using them is not recommended."),
                Brand.GameScriptsModsRoot, _gameScriptsFiles?.Count ?? 0);

        public bool ShowGameScriptsBar => _gameScriptsFiles != null;

        public RelayCommand ShowGameScriptsCommand { get; }
        public RelayCommand RemoveGameScriptsCommand { get; }

        /// <summary>
        /// Recursively lists the files under the client's scripts root and skips any whose path
        /// relative to the root is in GameScriptsModsKnown (case-insensitive). Any exception is
        /// logged and treated as finding nothing, which hides the bar. The result is compared with
        /// the stored state so that change events and log lines only occur on a real change.
        /// </summary>
        private void InspectGameScripts(string clientPath)
        {
            List<string> found = null;
            try
            {
                if (!string.IsNullOrEmpty(clientPath) && Brand.GameScriptsModsRoot != null)
                {
                    string root = Path.Combine(clientPath, Brand.GameScriptsModsRoot);
                    if (Directory.Exists(root))
                    {
                        // The relative path is the full path minus the root with leading
                        // backslashes trimmed: root "D:\Game\scripts" and file
                        // "D:\Game\scripts\sub\f.txt" give "sub\f.txt".
                        found = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                            .Where(file => !Brand.GameScriptsModsKnown.Contains(file.Substring(root.Length).TrimStart('\\'), StringComparer.OrdinalIgnoreCase))
                            .ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not check the game's own scripts folder for mods: " + ex.Message);
            }

            // An empty list becomes null, so ShowGameScriptsBar is true only when at least one
            // unknown file exists.
            if (found != null && found.Count == 0)
            {
                found = null;
            }

            // The comparison follows the order of the lists, so the same files found in a
            // different order count as a change. When nothing is found, the client is compared
            // against null, so an already hidden bar stays untouched.
            bool sameFiles = found == null
                ? _gameScriptsFiles == null
                : _gameScriptsFiles != null && found.SequenceEqual(_gameScriptsFiles, StringComparer.OrdinalIgnoreCase);
            if (sameFiles && string.Equals(_gameScriptsClient, found == null ? null : clientPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Logs only when the state changes: the file names when files are found, or a single
            // line when a shown bar goes away.
            if (found != null)
            {
                Logger.Warn("Files in the game's own scripts folder for mods (" + clientPath + "): " +
                            string.Join(", ", found.Select(file => Path.GetFileName(file))));
            }
            else if (_gameScriptsFiles != null)
            {
                Logger.Info("Game scripts band down: the folder is empty");
            }

            // The client is kept only while files are listed. ShowGameScripts and
            // RemoveGameScripts read it and do nothing when it is empty.
            _gameScriptsFiles = found;
            _gameScriptsClient = found == null ? null : clientPath;
            OnPropertyChanged(nameof(GameScriptsText));
            OnPropertyChanged(nameof(ShowGameScriptsBar));
            OnPropertyChanged(nameof(HasAnyMessage));
        }

        /// <summary>
        /// Opens Explorer on the client's scripts root. Failures are only logged.
        /// </summary>
        private void ShowGameScripts()
        {
            string client = _gameScriptsClient;
            if (string.IsNullOrEmpty(client))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + Path.Combine(client, Brand.GameScriptsModsRoot) + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the game's own scripts folder for mods", ex);
            }
        }

        /// <summary>
        /// The fields are copied first because InspectGameScripts replaces them after the move. The
        /// _removingGameScripts flag blocks a second run while the dialog, the closing check or the
        /// move is still pending, and IsBusy blocks it during other work.
        /// </summary>
        private async void RemoveGameScripts()
        {
            string client = _gameScriptsClient;
            List<string> files = _gameScriptsFiles;
            if (_removingGameScripts || IsBusy || string.IsNullOrEmpty(client) || files == null)
            {
                return;
            }

            _removingGameScripts = true;
            try
            {
                string root = Path.Combine(client, Brand.GameScriptsModsRoot);
                // The target folder is under LocalApplicationData and named with a timestamp to
                // the second, so each run gets its own folder.
                string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Calvomex", "WoTModManager", "Removed from the game", DateTime.Now.ToString("yyyy-MM-dd HHmmss"));
                // The relative names keep the subfolder structure under the target and are also
                // what the dialog lists.
                List<string> names = files.Select(file => file.Substring(root.Length).TrimStart('\\')).ToList();
                // At most ten names are listed. With 13 files the dialog shows the first ten and a
                // line "...".
                string listed = string.Join("\n", names.Take(10)) + (names.Count > 10 ? "\n..." : string.Empty);

                if (AppDialog.Show(string.Format(Loc("Mods.GameScriptsRemoveQuestion", "Move these files out of the game folder?\n\n{0}\n\nThey are kept in {1}, so they can be put back if needed."), listed, target),
                        Loc("Clients.RemoveTitle", "Attention"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                // Stops without moving anything when EnsureClientClosedAsync reports false.
                if (!await EnsureClientClosedAsync(client))
                {
                    return;
                }

                int moved = 0;
                int failed = 0;
                // The moves run on the thread pool inside a single task, which is the only code
                // that changes the counters. Each file is handled on its own, so one failure does
                // not stop the rest, and CreateDirectory creates nested folders before the move.
                await Task.Run(() =>
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        string destination = Path.Combine(target, names[i]);
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            File.Move(files[i], destination);
                            moved++;
                            Logger.Info("Moved out of the game's scripts folder: " + files[i] + " -> " + destination);
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            Logger.Warn("Could not move " + files[i] + " out of the game's scripts folder", ex);
                        }
                    }
                });

                // Rescans the folder so the bar reflects what is on disk: files that could not be
                // moved stay listed and keep the bar visible.
                InspectGameScripts(client);
                // The notice stays for 20 seconds. It reports the moved count and target only when
                // nothing failed, otherwise it reports just the failed count.
                SetNotice(failed == 0
                        ? string.Format(Loc("Mods.GameScriptsRemoved", "Moved {0} file(s) out of the game folder to {1}."), moved, target)
                        : string.Format(Loc("Mods.GameScriptsRemoveFailed", "{0} file(s) could not be moved out of the game folder. Close the game and try again; the app log has the details."), failed),
                    20);
            }
            finally
            {
                // Runs on every exit, including a declined dialog or a game that was not closed,
                // so the command becomes available again.
                _removingGameScripts = false;
            }
        }

        /// <summary>
        /// The text depends only on _gameTextsForeign. The verdict string itself is used for the
        /// logs and for the visibility flag.
        /// </summary>
        public string GameTextsText =>
            _gameTextsForeign
                ? Loc("Mods.GameTextsForeign", "The game's text library has been replaced with a different file, so the game cannot show its texts. Repair the game in Game Center (Check and Repair, on Steam: Verify integrity of game files), then press Install. If the problem comes back, one of your programs is replacing this file again.")
                : Loc("Mods.GameTextsBroken", "The game's original text library is no longer in the game folder, so the game cannot show its texts. Removing mods does not fix this. Run Check and Repair for the game in Game Center (on Steam: Verify integrity of game files), then press Install.");

        public bool ShowGameTextsBar => _gameTextsVerdict != null;

        /// <summary>
        /// A null verdict from GettextState.ActiveBinBroken means the library is fine. Its out
        /// parameter selects between the two texts. If an exception occurs, the verdict stays null
        /// and foreign stays false, which hides the bar. Change events are raised only when the
        /// verdict or the foreign flag differs from the stored values.
        /// </summary>
        private void InspectGameTexts(string clientPath)
        {
            string verdict = null;
            bool foreign = false;
            try
            {
                if (!string.IsNullOrEmpty(clientPath))
                {
                    // The check receives the client path together with the mods version that
                    // GameClientService reports for that client.
                    verdict = Services.Diagnostics.GettextState.ActiveBinBroken(clientPath, GameClientService.ModsVersion(clientPath), out foreign);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not check the game's text library: " + ex.Message);
            }

            if (string.Equals(verdict, _gameTextsVerdict, StringComparison.Ordinal) && foreign == _gameTextsForeign)
            {
                return;
            }

            if (verdict != null)
            {
                Logger.Warn("Game texts band up for " + clientPath + ": " + verdict);
            }
            else if (_gameTextsVerdict != null)
            {
                Logger.Info("Game texts band down: the text library is fine");
            }

            _gameTextsVerdict = verdict;
            _gameTextsForeign = foreign;
            OnPropertyChanged(nameof(GameTextsText));
            OnPropertyChanged(nameof(ShowGameTextsBar));
            OnPropertyChanged(nameof(HasAnyMessage));
        }

        /// <summary>
        /// Dependent properties are raised only when Set reports a real change. Clearing the text,
        /// with null or empty, also turns off CanFixPermissions, so the fix button never outlives
        /// the failure it belongs to.
        /// </summary>
        public string InstallFailureText
        {
            get => _installFailureText;
            set
            {
                if (Set(ref _installFailureText, value))
                {
                    OnPropertyChanged(nameof(HasInstallFailure));
                    OnPropertyChanged(nameof(HasAnyMessage));
                    if (string.IsNullOrEmpty(value))
                    {
                        CanFixPermissions = false;
                    }
                }
            }
        }

        public bool HasInstallFailure => !string.IsNullOrEmpty(_installFailureText);

        public bool CanFixPermissions
        {
            get => _canFixPermissions;
            private set => Set(ref _canFixPermissions, value);
        }

        /// <summary>
        /// The getter builds a new command on each read. The _fixingPermissions flag, IsBusy and an
        /// empty client path all make it return without doing anything.
        /// </summary>
        public RelayCommand FixPermissionsCommand => new RelayCommand(async _ =>
        {
            string clientPath = ActiveClientPath;
            if (_fixingPermissions || IsBusy || string.IsNullOrEmpty(clientPath))
            {
                return;
            }

            _fixingPermissions = true;
            try
            {
                switch (await FolderPermissionRepair.RunAsync(clientPath))
                {
                    // Clearing the failure text also clears CanFixPermissions through the setter,
                    // then a 15-second notice asks for another install.
                    case PermissionRepairOutcome.Fixed:
                        InstallFailureText = string.Empty;
                        SetNotice(Loc("Mods.PermissionsFixed", "Folder permissions updated. Press Install again."), 15);
                        break;
                    // The new text keeps the failure band open, and CanFixPermissions is set again
                    // so the user can retry the approval.
                    case PermissionRepairOutcome.Declined:
                        InstallFailureText = Loc("Mods.PermissionsDeclined", "Windows did not give administrator approval, so nothing was changed. Fixing the folder permissions needs an administrator: if your account is not one, ask whoever manages this PC to enter their password in the Windows prompt.");
                        CanFixPermissions = true;
                        break;
                    // Any other outcome only replaces the text; CanFixPermissions keeps its
                    // current value.
                    default:
                        InstallFailureText = Loc("Mods.PermissionsFailed", "The folder permissions could not be changed. Please report this problem.");
                        break;
                }
            }
            finally
            {
                _fixingPermissions = false;
            }
        }, null);

        /// <summary>
        /// The owner sets this handler, which receives the current failure text. While it is null,
        /// ReportProblemCommand does nothing.
        /// </summary>
        public Action<string> SendReport { get; set; }

        public RelayCommand ReportProblemCommand => new RelayCommand(_ => SendReport?.Invoke(InstallFailureText), null);

        /// <summary>
        /// Depends only on whether Brand.ReportWebhook passes
        /// ProblemReportService.LooksLikeWebhook.
        /// </summary>
        public bool CanSendReport => ProblemReportService.LooksLikeWebhook(Brand.ReportWebhook);

        /// <summary>
        /// Explorer's /select argument opens the log's folder with the file highlighted. A missing
        /// or unset log path shows a 5-second notice instead.
        /// </summary>
        public RelayCommand OpenLogCommand => new RelayCommand(_ =>
        {
            try
            {
                string logPath = Logger.LogPath;
                if (string.IsNullOrEmpty(logPath) || !File.Exists(logPath))
                {
                    SetNotice(Loc("Mods.NoLogYet", "There is no log file yet."), 5);
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + logPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Could not open the log", ex);
            }
        }, null);

        /// <summary>
        /// Setting the text to empty hides the band and clears CanFixPermissions through the
        /// setter.
        /// </summary>
        public RelayCommand DismissFailureCommand => new RelayCommand(_ => InstallFailureText = string.Empty, null);

        /// <summary>
        /// Only mods with a payload, actions or an effect on packages are counted, so other entries
        /// never show up as pending.
        /// </summary>
        private IEnumerable<ModItem> Installable() =>
            AllMods().Where(m => m.HasPayload || m.HasActions || m.AffectsPackages);

        /// <summary>
        /// A mod is pending when WillInstall differs from IsInstalled, and every restore id counts
        /// as a pending install. Edition counts are added to the install and remove counts but not
        /// to HasPendingChanges or PendingCount. For example, with 2 checked uninstalled mods, 1
        /// unchecked installed mod and 1 restore id: PendingCount is 4, PendingInstallCount is 3
        /// plus EditionInstalls, and PendingRemoveCount is 1 plus EditionRemovals.
        /// </summary>
        public bool HasPendingChanges => Installable().Any(m => m.WillInstall != m.IsInstalled) || _restoreIds.Count > 0;

        public int PendingCount => Installable().Count(m => m.WillInstall != m.IsInstalled) + _restoreIds.Count;

        public int PendingInstallCount =>
            Installable().Count(m => m.WillInstall && !m.IsInstalled) + EditionInstalls + _restoreIds.Count;

        public int PendingRemoveCount =>
            Installable().Count(m => !m.WillInstall && m.IsInstalled) + EditionRemovals;

        public string PendingInstallNames => PendingNames(true);
        public string PendingRemoveNames => PendingNames(false);

        /// <summary>
        /// Mod names come first, then edition names, and the combined list is cut to
        /// PendingNamesToList lines, followed by an overflow line. With a cap of 5, 7 mods and 2
        /// edition names give 5 mod lines and "and 4 more".
        /// </summary>
        private string PendingNames(bool install)
        {
            List<ModItem> mods = Installable().Where(m => m.WillInstall == install && m.IsInstalled != install).ToList();
            List<string> editionNames = (install ? _edition?.InstallNames : _edition?.RemoveNames) ?? new List<string>();
            List<string> lines = mods.Take(PendingNamesToList)
                .Select(m => SelectedEntryText(m, null))
                .Concat(editionNames)
                .Take(PendingNamesToList)
                .ToList();
            int total = mods.Count + editionNames.Count;
            if (total > lines.Count)
            {
                lines.Add(string.Format(Loc("Mods.PendingMore", "and {0} more"), total - lines.Count));
            }

            return string.Join(Environment.NewLine, lines);
        }

        public bool HasPendingInstalls => PendingInstallCount > 0;
        public bool HasPendingRemovals => PendingRemoveCount > 0;

        /// <summary>
        /// Compares the current checkboxes with the selection saved in the client's state. Returns
        /// null when there is no catalog, client or category, when the state cannot be read, or
        /// when nothing differs. A mod id that appears more than once is judged only by its first
        /// entry.
        /// </summary>
        public UnsavedSelection DescribeUnsavedSelection()
        {
            if (_catalog == null || string.IsNullOrEmpty(ActiveClientPath) || Categories.Count == 0)
            {
                return null;
            }

            ManifestState state = InstallService.ReadState(ActiveClientPath);
            if (!state.Ok)
            {
                return null;
            }

            var saved = new HashSet<string>(state.Selection, StringComparer.OrdinalIgnoreCase);
            var unsaved = new UnsavedSelection();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ModItem mod in Installable().Where(m => !string.IsNullOrEmpty(m.Id)))
            {
                if (!seen.Add(mod.Id))
                {
                    continue;
                }

                if (mod.WillInstall)
                {
                    if (!saved.Contains(mod.Id))
                    {
                        unsaved.Added.Add(mod.Id);
                    }
                }
                else if (!mod.IsChecked && !mod.IsSubCategory && !mod.IsUnavailable && saved.Contains(mod.Id))
                {
                    unsaved.Dropped.Add(mod.Id);
                }
            }

            return unsaved.Any ? unsaved : null;
        }

        /// <summary>
        /// Install is shown for conflicts, for pending changes that include installs, or when only
        /// fonts are missing. Apply is shown when the pending changes are all removals. Update is
        /// shown when nothing is pending but mods are outdated. While IsGated, only Play is shown.
        /// </summary>
        public bool ShowInstallButton =>
            !ShowBusyLabel && !IsGated &&
            (HasConflicts || (HasAnyPending && PendingInstallCount > 0) || FontsOnlyPending);

        public bool ShowApplyButton =>
            !ShowBusyLabel && !IsGated && !HasConflicts && HasAnyPending && PendingInstallCount == 0;

        public bool ShowUpdateButton =>
            !ShowBusyLabel && !IsGated && !HasConflicts && !HasAnyPending && HasAnyOutdated;

        /// <summary>
        /// Missing fonts block Play on their own, and in that case FontsOnlyPending shows Install
        /// instead.
        /// </summary>
        public bool ShowPlayButton =>
            IsGated || (!HasAnyPending && !HasConflicts && !HasAnyOutdated && !HasMissingFonts);

        public bool HasMissingFonts => _missingFonts.Count > 0;
        public int MissingFontCount => _missingFonts.Count;
        public string MissingFontNames => string.Join(Environment.NewLine, _missingFonts.Select(font => font.Name));
        public bool FontsOnlyPending => HasMissingFonts && !HasAnyPending && !HasAnyOutdated;

        /// <summary>
        /// A null list becomes empty. Every getter derived from the fonts, including the button
        /// states, is raised here because those getters do not track changes themselves.
        /// </summary>
        private void SetMissingFonts(List<CatalogFont> fonts)
        {
            _missingFonts = fonts ?? new List<CatalogFont>();
            OnPropertyChanged(nameof(HasMissingFonts));
            OnPropertyChanged(nameof(MissingFontCount));
            OnPropertyChanged(nameof(MissingFontNames));
            OnPropertyChanged(nameof(FontsOnlyPending));
            OnPropertyChanged(nameof(IsIdlePending));
            OnPropertyChanged(nameof(IsIdleNoPending));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(ShowRunningLabel));
            OnPropertyChanged(nameof(ShowLaunchingLabel));
            OnPropertyChanged(nameof(MainButtonEnabled));
        }

        public IReadOnlyList<CatalogMod> OutdatedMods => _outdatedKept;
        public int OutdatedCount => _outdatedKept.Count;
        public bool HasOutdated => _outdatedKept.Count > 0;

        public int OutdatedListedCount => _outdatedListed;
        /// <summary>
        /// Each outdated mod uses its patch size when _outdatedPatchKb has one, otherwise its full
        /// SizeKb. For example, a 200 KB patch plus a mod of 300 KB without a patch gives 500. The
        /// 1024L factor makes the byte count 64-bit.
        /// </summary>
        public int OutdatedKb => _outdatedKept.Sum(mod => _outdatedPatchKb.TryGetValue(mod.Id, out int patch) ? patch : mod.SizeKb);
        public string OutdatedSizeText => Downloader.FormatSize(OutdatedKb * 1024L);

        /// <summary>
        /// Does nothing when the value is unchanged; otherwise hands off to RaiseOutdatedChanged.
        /// </summary>
        public bool AppUpdatePending
        {
            get => _appUpdatePending;
            set
            {
                if (_appUpdatePending == value)
                {
                    return;
                }
                _appUpdatePending = value;
                RaiseOutdatedChanged();
            }
        }

        /// <summary>
        /// Null is stored as empty, and AppUpdateVersionChanged fires only on a real change.
        /// </summary>
        public string AppUpdateVersion
        {
            get => _appUpdateVersion;
            set
            {
                if (Set(ref _appUpdateVersion, value ?? string.Empty))
                {
                    AppUpdateVersionChanged?.Invoke();
                }
            }
        }

        public event Action AppUpdateVersionChanged;

        public event Action OutdatedChanged;
        public event Action ShowModsRequested;
        public event Action<CatalogData> CatalogReplaced;
        public event Action<CatalogData> ServerCopyChanged;

        /// <summary>
        /// The filtered text is used only while the filter is active and at least one mod is
        /// listed; otherwise the full banner text is shown.
        /// </summary>
        public string OutdatedNoticeText =>
            OutdatedFilterShown ? OutdatedFilteredText : OutdatedUnfilteredText;

        public bool OutdatedFilterShown => OutdatedFilterActive && _outdatedListed > 0;

        /// <summary>
        /// Edition updates alone make the list available even when no mod is listed.
        /// </summary>
        public bool CanShowOutdatedList => _outdatedListed > 0 || HasEditionUpdates;

        public bool ShowOutdatedThemButton => !OutdatedFilterShown && CanShowOutdatedList;

        /// <summary>
        /// There are three cases. With nothing outdated, the text is the app-update message, whose
        /// wording depends on AutoUpdateApp, or empty when no app update waits. With an app update
        /// and outdated mods, it asks for the app update first. Otherwise it gives the count and
        /// download size.
        /// </summary>
        public string OutdatedUnfilteredText
        {
            get
            {
                if (!HasAnyOutdated)
                {
                    return AppUpdatePending
                        ? string.Format(
                            _configuration.Config.Options.AutoUpdateApp
                                ? Loc("Mods.AppUpdateWaiting", "A new version of the app is available ({0}). It installs itself the next time you start the app; your mods are already up to date.")
                                : Loc("Mods.AppUpdateWaitingManual", "A new version of the app is available ({0}). Install it with Check for updates on the Updates tab. Your mods are up to date."),
                            AppUpdateVersion)
                        : string.Empty;
                }

                if (AppUpdatePending)
                {
                    return string.Format(Loc("Mods.AppFirstThenMods", "A new version of the app is available. Update the app first, then your mods. {0} mods are waiting."),
                        AllOutdatedCount);
                }

                return string.Format(
                    SizeAware(Loc("Mods.OutdatedBanner", "{0} of your mods have newer versions ({1})."), 1, AllOutdatedSizeText),
                    AllOutdatedCount, AllOutdatedSizeText);
            }
        }

        public string OutdatedFilteredText =>
            _outdatedListed <= 0
                ? string.Empty
                : string.Format(Loc("Mods.OutdatedFiltered", "Showing only the mods with newer versions: {0}."), _outdatedListed);

        public bool HasOutdatedNotice => HasAnyOutdated || AppUpdatePending;
        public RelayCommand ShowOutdatedOnlyCommand { get; }
        public RelayCommand ShowConflictsOnlyCommand { get; }
        public RelayCommand ShowAllModsCommand { get; }
        public RelayCommand InstallDespiteManifestCommand { get; }

        /// <summary>
        /// Uses the same app-first check as the banner, so the hint and the banner always agree on
        /// which case applies.
        /// </summary>
        public string UpdateHintText =>
            AppUpdatePending
                ? string.Format(Loc("Mods.AppFirstThenMods", "A new version of the app is available. Update the app first, then your mods.\nMods waiting: {0}."),
                    AllOutdatedCount)
                : string.Format(
                    SizeAware(Loc("Mods.UpdateNewVersionsHint", "Downloads the newer versions. Mods: {0}, download: {1}."), 1, AllOutdatedSizeText),
                    AllOutdatedCount, AllOutdatedSizeText);

        /// <summary>
        /// Runs the manual app update check before any mod update. When a newer app is found, it
        /// stops there. When the app is up to date, it clears the app-update state and updates mods
        /// or the edition if the view model is idle and nothing is pending. Any other outcome shows
        /// a warning; only an invalid response gets the unexpected-data wording.
        /// </summary>
        private async void UpdateAppFirst()
        {
            if (_updatingAppFromButton || !(Application.Current is App app))
            {
                return;
            }

            _updatingAppFromButton = true;
            try
            {
                Logger.Info("Update pressed with a newer app waiting (" + AppUpdateVersion +
                             ") - updating the app first");
                App.UpdateCheckOutcome outcome = await app.CheckForAppUpdateManualAsync();

                if (outcome == App.UpdateCheckOutcome.NewerAvailable)
                {
                    return;
                }

                if (outcome == App.UpdateCheckOutcome.UpToDate)
                {
                    // the banners were false alarms: nothing newer exists
                    Logger.Info("The server offers no newer app any more - updating the mods");
                    // The version is cleared before AppUpdatePending, so the change raised by that
                    // setter already sees an empty version.
                    AppUpdateVersion = string.Empty;
                    AppUpdatePending = false;
                    // Outdated mods are updated through ApplyPendingChanges(false); with none
                    // outdated, RunEditionInstall runs instead.
                    if (!IsBusy && HasOutdated && !HasPendingChanges)
                    {
                        ApplyPendingChanges(false);
                    }
                    else if (!IsBusy && !HasPendingChanges)
                    {
                        RunEditionInstall();
                    }

                    return;
                }

                AppDialog.Show(outcome == App.UpdateCheckOutcome.InvalidResponse
                                  ? Loc("Update.CheckFailedData", "Unable to check for updates - the server answered with unexpected data.\nA proxy or captive portal may be interfering.")
                                  : Loc("Update.CheckFailedNet", "Unable to check for updates - the server could not be reached.\nCheck your internet connection, firewall or antivirus."),
                    Loc("Update.AppUpdateTitle", "App update"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                Logger.Warn("Update button: the app update could not be started", ex);
            }
            finally
            {
                // Runs on every exit so the button can start another check.
                _updatingAppFromButton = false;
            }
        }
    }
}
