using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows.Input;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Wpf.Ui.Controls;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// The screen holds a GROUP of edition mods as mutually exclusive OPTIONS
    /// (a radio row): ticking one untick the others in the same group.
    /// The top-level list is the edition GROUPS; each holds its options
    /// (or the few mods without a group - see <see cref="ModGroup"/>).
    /// </summary>
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>Work out which mods are installed and how their versions compare with the catalog's. Runs in the background at start-up.</summary>
        public async Task RefreshOutdatedAsync()
        {
            // The ticket moves on before any early return, so a check still running from before is
            // discarded even when this call bails out and clears the lists.
            _outdatedTicket++;
            int ticket = _outdatedTicket;

            // Catalog and client are read once here, so the background work and the later apply
            // both use the values from when this check started, even if the fields change
            // meanwhile.
            CatalogData catalog = _catalog;
            string client = ActiveClientPath;
            if (catalog == null || String.IsNullOrEmpty(client) || IsBusy || IsGated)
            {
                Logger.Info("Not checking which mods are behind: " + (catalog == null ? "no catalog yet"
                    : String.IsNullOrEmpty(client) ? "no client selected yet"
                    : IsGated ? "installing is gated for this game version" : "busy"));
                // While busy the installed-catalog state is left alone. Otherwise it is still set
                // from the manifest head alone, with no catalog to compare against and all flags
                // false.
                if (!IsBusy)
                    SetCatalogInstalled(InstalledCatalog.Decide(InstallService.ReadManifestHead(client),
                        String.IsNullOrEmpty(client) ? null : GameClientService.ModsVersion(client), null, false, false, false));
                // The lists are emptied rather than left as they were, so notices from an earlier
                // client or catalog do not stay on screen.
                SetOutdated(null);
                SetHandChanged(null, null);
                SetMissingFonts(null);
                return;
            }
            List<CatalogMod> found = null;
            List<CatalogMod> handChanged = null;
            List<CatalogFont> missingFonts = null;
            InstalledCatalog installedCatalog = null;
            Dictionary<string, int> patchKb = null;
            try
            {
                await Task.Run(() =>
                {
                    // A font check failure is only logged, so it cannot stop the update plan
                    // below. The missing-font list then stays null and is shown as empty.
                    try { missingFonts = new InstallService(catalog).MissingFonts(client); }
                    catch (Exception ex) { Logger.Warn("Could not check the fonts the mods need: " + ex.Message); }
                    // If this throws, the outer catch logs it and found, handChanged and the rest
                    // stay null. The setters below turn those nulls into empty lists, Unknown or
                    // an empty dictionary.
                    found = new InstallService(catalog).PlanUpdates(client,
                        out bool editionUpToDate, out bool futureManifest, out bool legacyVersionFile, out handChanged);
                    // SAME planner as the camouflage apply, so a clean engine/border
                    // patch is included - otherwise "this mod is behind" says all is well
                    patchKb = new InstallService(catalog).CleanCamoPatchKb(client, found);
                    installedCatalog = InstalledCatalog.Decide(InstallService.ReadManifestHead(client),
                        GameClientService.ModsVersion(client), catalog, editionUpToDate, futureManifest, legacyVersionFile);
                    // The version stamp is touched only when the install matches the current
                    // catalog. Other kinds are reported and left as they are.
                    if (installedCatalog.Kind == InstalledCatalogKind.Current)
                        new InstallService(catalog).BringVersionStampUpToDate(client);
                });
            }
            catch (Exception ex) { Logger.Warn("Could not check which mods are behind: " + ex.Message); }

            // This runs after the await, so another check may have bumped the ticket while this
            // one was in the background.
            if (ticket != _outdatedTicket)
                return; // a newer check started - this one's answer is old, don't show it
            SetCatalogInstalled(installedCatalog);
            // Null becomes an empty dictionary, so later size lookups need no null check.
            _outdatedPatchKb = patchKb ?? new Dictionary<string, int>();
            SetOutdated(found);
            SetHandChanged(handChanged, client);
            SetMissingFonts(missingFonts);
            Logger.Info(HasOutdated
                ? "Mods behind the catalog: " + OutdatedCount + " (" + OutdatedSizeText + ")"
                : "Mods behind the catalog: none");
        }

        /// <summary>Fires when the catalog this install is on changed, so the window can show the note about the catalog update.</summary>
        public event Action CatalogInstalledChanged;

        private void SetCatalogInstalled(InstalledCatalog installed)
        {
            // Null is stored as Unknown. SameAs keeps the log line and the event from firing when
            // a check repeats the same answer.
            installed = installed ?? InstalledCatalog.Unknown;
            if (installed.SameAs(CatalogInstalled))
                return;
            CatalogInstalled = installed;
            Logger.Info("Installed catalog: " + installed);
            CatalogInstalledChanged?.Invoke();
        }

        // Mods the user changed by hand: no notice until the user asks to install or
        // continues the game - loud text is not a good idea while play is offered.
        public bool HasHandChangedNotice => _handChanged.Count > 0 && _restoreIds.Count == 0;

        public string HandChangedText
        {
            get
            {
                if (_handChanged.Count == 0)
                    return String.Empty;
                // More than three mods gives the count plus the first three names. For example, 5
                // changed mods gives "5 mods ... for example: A, B, C."
                if (_handChanged.Count > HandChangedNamed)
                    return String.Format(Loc("Mods.HandChangedLots", "{0} mods are not the modpack versions, because their files were changed or removed outside the app, for example: {1}."),
                        _handChanged.Count, string.Join(", ", _handChanged.Take(HandChangedNamed).Select(HandChangedName)));
                string names = String.Join(", ", _handChanged.Select(HandChangedName));
                return _handChanged.Count == 1
                    ? String.Format(Loc("Mods.HandChangedOne", "{0} is not the modpack version: its files were changed or removed outside the app."), names)
                    : String.Format(Loc("Mods.HandChangedMany", "These mods are not the modpack versions, because their files were changed or removed outside the app: {0}."), names);
            }
        }

        private string HandChangedName(CatalogMod mod)
        {
            // Prefers the screen item's display name, matched by Id ignoring case. A mod not on
            // the screen is shown by its Id.
            return AllMods().FirstOrDefault(candidate => String.Equals(candidate.Id, mod.Id, StringComparison.OrdinalIgnoreCase))?.Name ?? mod.Id;
        }

        /// <summary>Restore the mods back to the modpack version: the check rebuilds them from the catalog (or brings them back from the offline cache), the same as bringing an outdated mod up to date. Mods that are left out of the check again normally do not change.</summary>
        public RelayCommand RestoreHandChangedCommand { get; private set; }

        /// <summary>Leave the changed mods as they are, for now: no restore, but the check asks again when it finds others changed.</summary>
        public RelayCommand KeepHandChangedCommand { get; private set; }

        private void SetHandChanged(List<CatalogMod> mods, string client)
        {
            // A mod KEPT changed for this client, still off the current catalog, stays OUT of
            // the list (its persistent tick remembers it), and a kept mark whose mod is not off
            // the catalog any more - updated or removed - is dropped, so a stale one cannot hide
            // a LATER hand change under the same catalog version.
            string key = ClientKey(client);
            List<ClientMark> kept = _configuration?.Config?.Options?.KeptHandChanged;
            // When the check failed (mods is null), the kept marks are neither pruned nor applied,
            // so a failed check cannot wipe them.
            if (mods != null && kept != null && !String.IsNullOrEmpty(key))
            {
                HashSet<string> ids = new HashSet<string>(mods.Select(mod => mod.Id), StringComparer.OrdinalIgnoreCase);
                // Only marks for this client are pruned; marks for other game folders stay. The
                // configuration is saved only when something was removed.
                if (kept.RemoveAll(mark => SameClient(mark.Client, key) && !ids.Contains(mark.Id ?? String.Empty)) > 0)
                    _configuration.Save();
                mods = mods.Where(mod => !kept.Any(mark => SameClient(mark.Client, key)
                    && String.Equals(mark.Id, mod.Id, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            // Clearing pending restores only after _handChanged is replaced means ids are tested
            // against the new list, not the old one.
            _handChanged = mods ?? new List<CatalogMod>();
            // Mods that are off the list again were restored (or kept) - drop any pending pick for them.
            if (_restoreIds.RemoveWhere(id => !_handChanged.Any(mod => String.Equals(mod.Id, id, StringComparison.OrdinalIgnoreCase))) > 0)
                RaisePendingChanged();
            RaiseHandChanged();
        }

        private void RaiseHandChanged()
        {
            OnPropertyChanged(nameof(HasHandChangedNotice));
            OnPropertyChanged(nameof(HandChangedText));
            OnPropertyChanged(nameof(HasAnyMessage));
        }

        /// <summary>Asked for by the user: the change becomes pending (the same review box as any other pick) - taken only when the user picks apply or continues the game.</summary>
        private void RestoreHandChanged()
        {
            // Adding an id already pending does nothing. Once any restore is pending,
            // HasHandChangedNotice turns false.
            foreach (CatalogMod mod in _handChanged)
                _restoreIds.Add(mod.Id);
            Logger.Info("Restore modpack version asked for: " + String.Join(", ", _restoreIds));
            RaisePendingChanged();
            RaiseHandChanged();
        }

        /// <summary>The user kept the changed mods as they are for THIS game folder: remember
        /// each, persistently, so the notice no longer comes back for this same catalog
        /// entry - but still shows again when any of the mods is updated or restored.</summary>
        private void KeepHandChanged()
        {
            string key = ClientKey(ActiveClientPath);
            List<ClientMark> kept = _configuration?.Config?.Options?.KeptHandChanged;
            // With no configuration or no client folder nothing is remembered, and the notice
            // stays.
            if (kept == null || String.IsNullOrEmpty(key))
                return;
            // A mod already kept for this client is not added again, so repeated keeps do not grow
            // the list.
            foreach (CatalogMod mod in _handChanged)
                if (!kept.Any(mark => SameClient(mark.Client, key) && String.Equals(mark.Id, mod.Id, StringComparison.OrdinalIgnoreCase)))
                    kept.Add(new ClientMark { Id = mod.Id, Client = key });
            _configuration.Save();
            Logger.Info("Kept as changed outside the app: " + String.Join(", ", _handChanged.Select(mod => mod.Id)));
            // The list is emptied at once without a new check. The next check filters these mods
            // out through the saved marks.
            _handChanged = new List<CatalogMod>();
            RaiseHandChanged();
        }

        /// <summary>Mods the catalog has a newer version of, with the size of those downloads.</summary>
        private void SetOutdated(List<CatalogMod> mods)
        {
            _outdated = mods ?? new List<CatalogMod>();
            // The "changed" result is ignored here: a new outdated list always raises every
            // dependent property.
            RecountOutdated();
            RaiseOutdatedChanged();
            // A change in the list re-narrows a shown "mods to update" filter
            if (OutdatedFilterActive)
                ApplySearchVisibility();
        }

        /// <summary>
        /// The "N to update" messages and the button state count only the outdated mods that
        /// will actually be installed: a mod on the screen counts when it (or one of its
        /// options) is ticked to install, one not on the screen when anything is ticked.
        /// RETURNS whether the counts changed.
        /// </summary>
        private bool RecountOutdated()
        {
            Dictionary<string, ModItem> wanted = new Dictionary<string, ModItem>(StringComparer.OrdinalIgnoreCase);
            bool checkAll = false;
            foreach (ModItem item in AllMods())
            {
                // With duplicate Ids the first item on the screen wins, the same rule
                // FindRuleConflicts uses for byId.
                if (item.Id != null && !wanted.ContainsKey(item.Id))
                    wanted[item.Id] = item;
                if (item.WillInstall)
                    checkAll = true; // anything ticked to install pulls in the outdated mods not on the screen
            }

            List<CatalogMod> kept = new List<CatalogMod>();
            int listed = 0;
            // Example: outdated A (on screen, ticked), B (on screen, not ticked) and C (not on
            // screen). Kept is A and C, listed is 1. With nothing ticked, kept is empty and listed
            // is 0.
            foreach (CatalogMod entry in _outdated)
            {
                if (entry?.Id != null && wanted.TryGetValue(entry.Id, out ModItem item))
                {
                    if (!Flatten(item).Any(one => one.WillInstall))
                        continue; // not ticked to install - not counted
                    listed++;
                }
                else if (!checkAll)
                    continue; // not on the screen and nothing pulls everything in
                kept.Add(entry);
            }

            // Callers can skip raising the many notifications when neither the count nor the kept
            // entries differ from the last recount.
            bool changed = listed != _outdatedListed || !kept.SequenceEqual(_outdatedKept);
            _outdatedKept = kept;
            _outdatedListed = listed;
            return changed;
        }

        private void RaiseOutdatedChanged()
        {
            OnPropertyChanged(nameof(OutdatedMods));
            OnPropertyChanged(nameof(OutdatedCount));
            OnPropertyChanged(nameof(HasOutdated));
            OnPropertyChanged(nameof(HasAnyOutdated));
            OnPropertyChanged(nameof(HasEditionUpdates));
            OnPropertyChanged(nameof(AllOutdatedCount));
            OnPropertyChanged(nameof(AllOutdatedSizeText));
            OnPropertyChanged(nameof(OutdatedKb));
            OnPropertyChanged(nameof(OutdatedSizeText));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(OutdatedUnfilteredText));
            OnPropertyChanged(nameof(OutdatedFilteredText));
            OnPropertyChanged(nameof(OutdatedFilterShown));
            OnPropertyChanged(nameof(OutdatedListedCount));
            OnPropertyChanged(nameof(CanShowOutdatedList));
            OnPropertyChanged(nameof(ShowOutdatedThemButton));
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
            OutdatedChanged?.Invoke();
        }

        /// <summary>What the CHANGES would download, in KB (rough estimate for the overlay).</summary>
        public int PendingDownloadKb =>
            Installable().Where(m => m.WillInstall && !m.IsInstalled).Sum(m => m.SizeKb);

        /// <summary>The install summary's download total, as text - empty when nothing downloads.</summary>
        public string PendingDownloadText =>
            _edition?.DownloadSizeUnknown == true
                ? String.Empty
                : Downloader.FormatSize((long)PendingDownloadKb * 1024 + (_edition?.DownloadBytes ?? 0));

        public bool HasPendingDownloadText => PendingDownloadText.Length > 0;
        public bool HasSelection => AllMods().Any(m => m.IsChecked);

        /// <summary>Found conflicts (empty list when none).</summary>
        public IReadOnlyList<ModConflict> Conflicts => _conflicts;
        public bool HasConflicts => _conflicts.Count > 0;

        private void RefreshConflicts()
        {
            // The previous list is kept so that mods which no longer conflict still have their
            // opponents cleared and their icons refreshed.
            List<ModConflict> before = _conflicts;
            _conflicts = FindConflicts();
            NoteCatalogConflicts();

            // Update HasConflict and the icon in one pass: the bad items from BEFORE + from now.
            List<ModItem> affected = before.Select(c => c.Mod).Concat(_conflicts.Select(c => c.Mod)).Distinct().ToList();
            // Every affected mod is cleared before any are refilled, so a mod in several pairs
            // lists each opponent once.
            foreach (ModItem item in affected)
                item.ConflictsWith.Clear();
            foreach (ModConflict conflict in _conflicts)
                // Name the OPTION that is ticked (for a non-group mod the opponent IS itself).
                if (!conflict.Mod.ConflictsWith.Contains(conflict.Other.Name))
                    conflict.Mod.ConflictsWith.Add(conflict.Other.Name);
            foreach (ModItem item in affected)
                item.NotifyConflictChanged();
            OnPropertyChanged(nameof(Conflicts));
            OnPropertyChanged(nameof(HasConflicts));
            OnPropertyChanged(nameof(MainButtonEnabled));
            OnPropertyChanged(nameof(CanReinstall));
            OnPropertyChanged(nameof(ShowInstallButton));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowApplyButton));
            OnPropertyChanged(nameof(ShowPlayButton));
            OnPropertyChanged(nameof(PlayBlockedByRunningGame));
            OnPropertyChanged(nameof(ShowPlayLabel));
            OnPropertyChanged(nameof(ShowRunningLabel));
            OnPropertyChanged(nameof(ShowLaunchingLabel));
            OnPropertyChanged(nameof(HasOutdatedNotice));
            OnPropertyChanged(nameof(OutdatedNoticeText));
            OnPropertyChanged(nameof(OutdatedUnfilteredText));
            OnPropertyChanged(nameof(OutdatedFilteredText));
            OnPropertyChanged(nameof(OutdatedFilterShown));
            // Conflicts gone: the "only clash" filter has nothing to filter - drop it
            if (!HasConflicts)
                ConflictFilterActive = false;
            OnPropertyChanged(nameof(ConflictBlockText));
            OnPropertyChanged(nameof(ConflictBlockUnfilteredText));
            OnPropertyChanged(nameof(ConflictBlockFilteredText));
            OnPropertyChanged(nameof(HasConflictBlock));
            OnPropertyChanged(nameof(HasAnyMessage));

            // The group ICON - refresh it for ALL groups, not just the previously/ currently
            // red ones. We compare the actual value before overwriting, so the icon is
            // only notified when it really changes.
            foreach (CategoryItem cat in Categories)
            {
                // Categories are recomputed from every item's HasConflict, since a category can
                // turn red or clear without any of its items being in the affected list.
                bool anyConflict = cat.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Any(m => m.HasConflict);
                if (cat.HasConflict != anyConflict)
                {
                    cat.HasConflict = anyConflict;
                    cat.NotifyConflictChanged();
                }
            }

            // Each pair is stored twice, side by side in both directions. So the count is halved,
            // and the even indices list each pair once.
            if (_conflicts.Count > 0)
                Logger.Info("Conflicting picks: " + (_conflicts.Count / 2) + " pair(s) - "
                    + string.Join(", ", _conflicts.Where((c, index) => index % 2 == 0).Select(c => c.Mod.Id + " vs " + c.Other.Id)));
        }

        /// <summary>Canonical conflict list: the catalog's rules. These are not one-sided: the UI paints the pair from either side, so we emit both directions.</summary>
        private List<ModConflict> FindConflicts() => FindRuleConflicts();

        /// <summary>
        /// Rule-based: the mods the rule drops are paired with the ticked mods its condition names.
        /// Facts from the screen are EVERY item with WillInstall (a radio member who wins counts - something gets installed for him).
        /// We deliberately do not invent anything for mods that the modpack does not know about: it does not create noise over unknown names.
        /// </summary>
        private List<ModConflict> FindRuleConflicts()
        {
            List<ModConflict> result = new List<ModConflict>();
            List<CatalogConflictRule> rules = _catalog?.Conflicts;
            if (rules == null || rules.Count == 0)
                return result;

            // Who is ticked: installable members (any event/script/settings/payload) and each group's pick by Id.
            HashSet<string> ticked = new HashSet<string>(AllMods().Where(m => m.WillInstall).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            // Nothing ticked means no rule can drop anything. The return comes before group and
            // category names are added as facts.
            if (ticked.Count == 0)
                return result;
            foreach (CategoryItem cat in Categories)
            {
                bool anyTicked = false;
                foreach (ModGroup group in cat.Groups)
                    if (group.Mods.SelectMany(Flatten).Any(m => m.WillInstall))
                    {
                        anyTicked = true;
                        // A group's PersistId and a category's NameKey become facts too, so rule
                        // conditions can name a whole group or category.
                        if (!String.IsNullOrEmpty(group.PersistId))
                            ticked.Add(group.PersistId);
                    }
                // The category name (if is a rule fact): whether something in it is ticked.
                if (anyTicked && !String.IsNullOrEmpty(cat.NameKey))
                    ticked.Add(cat.NameKey);
            }

            // Resolving the rule target by Id: the first mod on the screen with that Id.
            Dictionary<string, ModItem> byId = AllMods().Where(m => m.Id != null).GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // a mod pair once, not twice (if several rules apply)
            // Disabled rules and rules without a condition are never evaluated.
            IEnumerable<CatalogConflictRule> active = rules.Where(r => r.Enabled && r.Condition != null);
            foreach (CatalogConflictRule rule in active)
            {
                if (!Expression.Eval(rule.Condition, ticked))
                    continue; // condition not met - the rule is not in force

                // WHO the rule drops: ONLY a mod that means to install.
                List<ModItem> dropped = ResolveToMods(rule.Drop, byId).Where(m => m.WillInstall).ToList();
                if (dropped.Count == 0)
                    continue; // the thing it controls is not installed - the rule does not apply
                HashSet<string> droppedIds = new HashSet<string>(dropped.Select(m => m.Id), StringComparer.OrdinalIgnoreCase);

                // The other side: the ticked names in the condition, as the mods that will install.
                List<ModItem> blockers = Expression.Identifiers(rule.Condition)
                    .Where(id => ticked.Contains(id) && !droppedIds.Contains(id) && !String.Equals(id, rule.Drop, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(id => ResolveToMods(id, byId))
                    .Where(m => m.WillInstall && !droppedIds.Contains(m.Id))
                    .Distinct()
                    .ToList();
                foreach (ModItem item in dropped)
                    foreach (ModItem blocker in blockers)
                        if (item != blocker)
                        {
                            // The key is ordered, so that item "b" with blocker "a" gives "a|b". A
                            // pair hit by several rules is recorded only for the first rule that
                            // names it.
                            string key = String.CompareOrdinal(item.Id, blocker.Id) < 0 ? item.Id + "|" + blocker.Id : blocker.Id + "|" + item.Id;
                            if (!added.Add(key))
                                continue;
                            // The two directions are added next to each other. The pair count in
                            // the log in RefreshConflicts depends on that order.
                            result.Add(new ModConflict(item, blocker, rule));
                            result.Add(new ModConflict(blocker, item, rule));
                        }
            }
            return result;
        }

        /// <summary>A mod counts for a rule when it brings files, actions or packages.</summary>
        private static bool Counts(ModItem mod) => mod.HasPayload || mod.HasActions || mod.AffectsPackages;
        private IEnumerable<ModItem> ResolveToMods(string id, Dictionary<string, ModItem> byId)
        {
            if (String.IsNullOrEmpty(id))
                return Enumerable.Empty<ModItem>();
            // Resolution order is mod Id, then group PersistId, then category NameKey, so a mod Id
            // wins over a group or category with the same name. Items for which Counts is false
            // are never returned.
            if (byId.TryGetValue(id, out ModItem item))
                return Flatten(item).Where(Counts);
            // A radio group is identified in the screen by its PersistId; a category in the rule fact is stored as NameKey.
            ModGroup group = Categories.SelectMany(c => c.Groups).FirstOrDefault(g => String.Equals(g.PersistId, id, StringComparison.OrdinalIgnoreCase));
            if (group != null)
                return group.Mods.SelectMany(Flatten).Where(Counts);
            CategoryItem category = Categories.FirstOrDefault(c => String.Equals(c.NameKey, id, StringComparison.OrdinalIgnoreCase));
            if (category != null)
                return category.Groups.SelectMany(g => g.Mods).SelectMany(Flatten).Where(Counts);
            return Enumerable.Empty<ModItem>();
        }

        // ---- Control panel: show/hide the selected mods panel -----------------------

        /// <summary>Whether the selected mods panel should be drawn (there is something selected and the user has not hidden it).</summary>
        public bool IsSelectedPanelVisible => HasSelection && _configuration.Config.Options.ShowSelectedPanel;

        /// <summary>Update the binding when the setting is changed (we are not IN this class).</summary>
        public void NotifySelectedPanelChanged()
        {
            OnPropertyChanged(nameof(IsSelectedPanelVisible));
            OnPropertyChanged(nameof(IsSelectedPanelHandleVisible));
            OnPropertyChanged(nameof(SelectedPanelHandleGlyph));
            OnPropertyChanged(nameof(SelectedPanelHandleTip));
        }

        /// <summary>The mod-update switch changed: refresh the notes that show its state.</summary>
        public void NotifyAutoUpdateAppChanged()
        {
            OnPropertyChanged(nameof(OutdatedUnfilteredText));
            OnPropertyChanged(nameof(OutdatedNoticeText));
        }

        /// <summary>The button is drawn whenever there is something selected, regardless of whether the panel is currently shown.</summary>
        public bool IsSelectedPanelHandleVisible => HasSelection;

        /// <summary>The icon for SHOW/HIDE (it has the opposite meaning of the current state, like a toggle).</summary>
        public string SelectedPanelHandleGlyph => IsSelectedPanelVisible ? "\uE76C" : "\uE76B";
        public string SelectedPanelHandleTip => IsSelectedPanelVisible
            ? Loc("Mods.HideSelectedPanel", "Hide the selected mods panel")
            : Loc("Mods.ShowSelectedPanel", "Show the selected mods panel");

        /// <summary>The small button on the list: turns the display of the selected mods panel on/off (the ticks themselves remain).</summary>
        public RelayCommand ToggleSelectedPanelCommand { get; }

        public RelayCommand ResetCommand { get; }
        public RelayCommand UndoCommand { get; }
        public RelayCommand RedoCommand { get; }
        public RelayCommand PlayCommand { get; }
        public RelayCommand PlaySafeModeCommand { get; }
        public RelayCommand PlayDefaultGraphicsCommand { get; }
        public RelayCommand InstallOrPlayCommand { get; }
        public RelayCommand ToggleModCommand { get; }
        public RelayCommand JumpToModCommand { get; }
        public RelayCommand OpenNewModCommand { get; }
        public RelayCommand MarkAllNewCommand { get; }
        public RelayCommand ClearNewListCommand { get; }
        public RelayCommand UncheckModCommand { get; }
        public RelayCommand UncheckCategoryCommand { get; }
        public RelayCommand OpenLinkCommand { get; }
        public RelayCommand PlayMovieCommand { get; }
        public RelayCommand StopCommand { get; }
    }
}
