/*
 * Manages mod presets and the per-client record of mods that left the modpack or came back to it.
 * Presets are XML files with a Preset root and Mod elements that carry an optional Id attribute
 * and the mod name as text. They are counted for the preset list, applied to the checkboxes, saved
 * from the checked rows, imported into the presets folder under a free name, and carried in the
 * settings transfer file. For removed mods, RecordRemovedMods first checks that the catalog on
 * screen belongs to the active client; RecordClientNews then compares the selected and installed
 * ids with the current list, and the config is saved only when an entry changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        /// <summary>
        /// Counts the rows that a preset would show, or returns -1 when the file cannot be read. A
        /// missing root also ends up in the catch. Only direct Mod children of the root are read
        /// here, while applying a preset reads Mod elements at any depth.
        /// </summary>
        private int CountPresetMods(string file)
        {
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(file);
                var ids = new HashSet<string>(doc.Root.Elements("Mod")
                    .Select(element => (string)element.Attribute("Id"))
                    .Where(id => !string.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);
                // Presets that store only names, with no Id attributes, are counted one per
                // element.
                if (ids.Count == 0)
                {
                    return doc.Root.Elements("Mod").Count();
                }

                // Ids that match a listed mod count once per top-level ancestor, and ids not in
                // the list count one each. Example: ids A, A.x and Z, where A.x's parent is A and
                // Z is not listed, give tops {A} = 1 plus unknown 1, which is 2.
                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var tops = TopRowsOf(ids, known);
                int unknown = ids.Count(id => !known.Contains(id));
                return tops.Count + unknown;
            }
            catch (Exception e)
            {
                Logger.Warn($"Cannot count mods in preset {file}", e);
                return -1;
            }
        }

        /// <summary>
        /// Maps each listed mod whose id is in ids to the topmost row of its Parent chain, and the
        /// set keeps each top row once. The match follows the comparer of ids, which is
        /// case-insensitive for both callers here. When known is given, it collects the ids that
        /// were found.
        /// </summary>
        private HashSet<ModItem> TopRowsOf(HashSet<string> ids, HashSet<string> known = null)
        {
            var tops = new HashSet<ModItem>();
            foreach (var mod in AllMods())
            {
                if (mod.Id == null || !ids.Contains(mod.Id))
                    continue;
                known?.Add(mod.Id);
                var top = mod;
                while (top.Parent != null)
                    top = top.Parent;
                tops.Add(top);
            }
            return tops;
        }

        /// <summary>
        /// Fills both message areas with sample text, so the layout of the notice and of the
        /// install-failure banner can be seen without a real failure.
        /// </summary>
        private void ShowTestMessages()
        {
            NoticeText = "Test notice: this is what a transient message looks like.";
            InstallFailureText = "Test failure: 12 mods could not be downloaded, among them "
                + "Contour icons by Calvomex, Team Panels by Fennwick, Smart Horizon crosshair. "
                + "They stay checked, so Install retries exactly those.";
        }

        /// <summary>
        /// Records mods that dropped out of the modpack, then rebuilds the removed and new mod
        /// lists. The rebuild happens even when no recording took place. When the configuration or
        /// its options are missing, nothing is done.
        /// </summary>
        private void RecordRemovedMods(ICollection<string> selected, ICollection<string> installed)
        {
            var options = _configuration?.Config?.Options;
            if (options == null)
                return;
            try
            {
                // The client key is the normalized path, and it is the owner key on every recorded
                // entry. Without one, or with a catalog built for another game version, no entries
                // are touched and only the reason is logged.
                string thisClient = ClientKey(ActiveClientPath);
                string clientVersion = DetectActiveClientVersion();
                if (thisClient != null && CatalogFitsClient(clientVersion))
                    RecordClientNews(options, thisClient, selected, installed);
                else
                    Logger.Info("Removed and returned mods not checked: the catalog on screen ("
                        + (_catalog == null ? "none" : _catalog.IsDraft ? "test catalog " + _catalog.GameVersion : _catalog.GameVersion ?? "no game version")
                        + ") is not the one for this client's game version (" + (clientVersion ?? "unknown") + ")");
                RebuildRemovedMods();
                RebuildNewMods();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to note the mods that left the modpack", e);
            }
        }

        /// <summary>
        /// Compares what the user had (selected or installed ids) with the current mod list for one
        /// client. It records mods that vanished or became hidden as removed, marks them as
        /// announced, and turns announced marks whose mods are live and visible again into returned
        /// marks. It also keeps the known-name table for this client up to date.
        /// </summary>
        private void RecordClientNews(OptionsConfig options, string client,
            ICollection<string> selected, ICollection<string> installed)
        {
            // live holds every id in the current list, and liveNames holds the first non-empty
            // name for each id. off holds the ids of mods that are in the list but not visible.
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var liveNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in AllMods())
            {
                if (mod.Id == null)
                    continue;
                live.Add(mod.Id);
                if (!liveNames.ContainsKey(mod.Id) && !string.IsNullOrEmpty(mod.Name))
                    liveNames[mod.Id] = mod.Name;
            }
            var off = new HashSet<string>(
                AllMods().Where(mod => !mod.IsVisible).Select(mod => mod.Id),
                StringComparer.OrdinalIgnoreCase);
            var had = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            had.UnionWith(installed);
            // Entries with no owner are assigned to this client or dropped before any comparison,
            // so the per-client filters below see them.
            bool changed = AdoptUnassignedNews(options, client, had, live, off);
            var knownNames = options.KnownModNames;
            // The three RemoveAll counts are added together, so any entry dropped for an empty id
            // marks the config as changed.
            if (options.RemovedMods.RemoveAll(entry => string.IsNullOrEmpty(entry.Id))
                + options.AnnouncedGone.RemoveAll(mark => string.IsNullOrEmpty(mark.Id))
                + options.ReturnedMods.RemoveAll(mark => string.IsNullOrEmpty(mark.Id)) > 0)
                changed = true;
            // Names are remembered only for mods that are checked or installed. A known name is
            // overwritten when the current display name differs in any way, including case.
            foreach (var mod in AllMods())
            {
                if (mod.Id == null || !(mod.IsChecked || mod.IsInstalled))
                    continue;
                var known = knownNames.FirstOrDefault(m => m.Id == mod.Id);
                if (known == null)
                {
                    knownNames.Add(new NamedMod { Id = mod.Id, Name = mod.Name, Client = client });
                    changed = true;
                }
                else if (!string.Equals(known.Name, mod.Name, StringComparison.Ordinal))
                {
                    known.Name = mod.Name;
                    changed = true;
                }
            }
            // A had id is news when it is either gone from the list (reason "removed") or present
            // but hidden (reason "disabled").
            foreach (var id in had)
            {
                if (string.IsNullOrEmpty(id))
                    continue;
                bool gone = !live.Contains(id);
                if (!gone && !off.Contains(id))
                    continue;
                // The implicit entry, modhub ids and status rows are never announced. An id that
                // already has an announced mark for this client is skipped, so each departure is
                // recorded once.
                if (string.Equals(id, "_implicit", StringComparison.OrdinalIgnoreCase)
                    || id.StartsWith("modhub:", StringComparison.OrdinalIgnoreCase)
                    || IsStatusRow(id)
                    || options.AnnouncedGone.Any(mark => mark.Id == id && SameClient(mark.Client, client)))
                    continue;
                // The exact-case known name is preferred, with a case-insensitive match as
                // fallback. The stored name then falls back from the live name to the known name
                // to the id with underscores turned into spaces, for example Team_Panels becomes
                // "Team Panels".
                var known = knownNames.FirstOrDefault(m => m.Id == id)
                    ?? knownNames.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));
                liveNames.TryGetValue(id, out var currentName);
                options.RemovedMods.Add(new RemovedMod
                {
                    Id = id,
                    Name = !string.IsNullOrEmpty(currentName) ? currentName
                        : known != null && !string.IsNullOrEmpty(known.Name) ? known.Name : id.Replace('_', ' '),
                    Reason = gone ? "removed" : "disabled",
                    Client = client
                });
                options.AnnouncedGone.Add(new ClientMark { Id = id, Client = client });
                // A fresh departure cancels any returned mark for the same id, whatever client it
                // was recorded for.
                options.ReturnedMods.RemoveAll(mark => mark.Id == id);
                changed = true;
            }
            // Mods announced as gone for this client that are now live and visible get a returned
            // mark, unless one for that id already exists. The ToList snapshot allows the list to
            // be edited afterward.
            foreach (var mark in options.AnnouncedGone.Where(m => m.Client == client
                    && live.Contains(m.Id) && !off.Contains(m.Id)).ToList())
            {
                if (!options.ReturnedMods.Any(m => m.Id == mark.Id))
                {
                    options.ReturnedMods.Add(new ClientMark { Id = mark.Id, Client = client });
                    Logger.Info("Previously unavailable mod returned: " + mark.Id);
                }
            }
            // This predicate matches the loop above, so whenever returned marks were added, this
            // removal reports the change that triggers the save.
            if (options.AnnouncedGone.RemoveAll(mark => mark.Client == client
                    && live.Contains(mark.Id) && !off.Contains(mark.Id)) > 0)
                changed = true;
            if (options.RemovedMods.RemoveAll(entry => entry.Client == client
                    && live.Contains(entry.Id) && !off.Contains(entry.Id)) > 0)
                changed = true;
            // A known name of this client is dropped once its id is no longer in the list at all.
            // Hidden mods keep their known names.
            if (knownNames.RemoveAll(m => m.Client == client && !live.Contains(m.Id)) > 0)
                changed = true;
            if (changed)
                _configuration.Save();
        }

        // Entries recorded before clients were told apart have no owner: the
        // only client, or the one that held the mod, takes them; the rest are
        // dropped.
        private bool AdoptUnassignedNews(OptionsConfig options, string client,
            ISet<string> had, ISet<string> live, ISet<string> off)
        {
            // An unowned entry counts as held here only when this client had the id and that mod
            // is now gone or hidden, which is the same test used for recording a departure.
            bool HeldHere(string id) => had.Contains(id) && (!live.Contains(id) || off.Contains(id));
            // The client is the only one when no configured client has a different path. A null or
            // empty client list also counts as only one.
            bool onlyClient = !(_configuration.Config.Clients ?? new List<ClientConfig>()).Any(c => c.Path != client);
            bool changed = false;
            // Snapshots with ToList let entries be removed from the list while it is being walked.
            // Every unowned entry, whether adopted or dropped, sets changed.
            foreach (var mark in options.AnnouncedGone.Where(mark => mark.Client == null)
                .ToList())
            {
                if (onlyClient || HeldHere(mark.Id))
                    mark.Client = client;
                else
                    options.AnnouncedGone.Remove(mark);
                changed = true;
            }
            foreach (var entry in options.RemovedMods.Where(entry => entry.Client == null).ToList())
            {
                if (onlyClient || HeldHere(entry.Id))
                    entry.Client = client;
                else
                    options.RemovedMods.Remove(entry);
                changed = true;
            }
            // Returned marks are adopted only when there is a single client. With several clients
            // they are always dropped, because no held test applies to them.
            foreach (var mark in options.ReturnedMods.Where(mark => mark.Client == null).ToList())
            {
                if (onlyClient)
                    mark.Client = client;
                else
                    options.ReturnedMods.Remove(mark);
                changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Tells whether a folder holds the installed manifest file. A blank path or any error
        /// while checking gives false.
        /// </summary>
        private static bool HoldsManifest(string path)
        {
            try { return !string.IsNullOrEmpty(path) && System.IO.File.Exists(System.IO.Path.Combine(path, "calvomex_installed.xml")); }
            catch (Exception) { return false; }
        }

        // Removed mods are recorded from the catalog on screen, but only when
        // it is live and this client's own version; right after a client
        // switch the catalog still shows the other client's build until its
        // fetch lands.
        private bool CatalogFitsClient(string clientVersion)
        {
            // With no catalog, or a test catalog, nothing may be recorded.
            if (_catalog == null || _catalog.IsDraft)
                return false;
            // A catalog that names neither a game version nor any available versions is accepted
            // for any client.
            if (_catalog.AvailableVersions.Count == 0 && string.IsNullOrEmpty(_catalog.GameVersion))
                return true;
            // Otherwise the catalog's game version must equal the client's version, ignoring case.
            // An undetected client version never fits.
            return !string.IsNullOrEmpty(clientVersion)
                && string.Equals(_catalog.GameVersion, clientVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Normalizes a client path into the key stored on entries. Blank gives null. Otherwise the
        /// path is trimmed, made absolute when that succeeds (on failure the trimmed text is kept),
        /// and stripped of trailing slashes, so "C:\Games\WoT\" and "C:\Games\WoT" give the same
        /// key.
        /// </summary>
        private static string ClientKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            string key = path.Trim();
            try { key = System.IO.Path.GetFullPath(key); }
            catch (Exception) { }
            return key.TrimEnd('\\', '/');
        }

        /// <summary>
        /// A null on either side never matches. Otherwise paths compare without regard to case.
        /// </summary>
        private static bool SameClient(string recorded, string client)
            => recorded != null && client != null
                && string.Equals(recorded, client, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds the preset names and the counted entries from the presets folder, then restores
        /// the selection. The restored value is the current selection, or the last used preset,
        /// when that name is still listed.
        /// </summary>
        private void RefreshPresets()
        {
            string keep = SelectedPreset ?? _configuration.Config.Options.LastPreset;
            try
            {
                // AvailablePresets is always emptied, while PresetEntries is cleared only when the
                // folder exists. Each file is parsed once to count it, and an unreadable file
                // shows -1.
                AvailablePresets.Clear();
                if (System.IO.Directory.Exists(PresetsDirectory))
                {
                    PresetEntries.Clear();
                    foreach (var file in PresetFiles())
                    {
                        string name = System.IO.Path.GetFileNameWithoutExtension(file);
                        AvailablePresets.Add(name);
                        PresetEntries.Add(new PresetEntry(name, CountPresetMods(file)));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Failed to list presets", e);
            }
            // The backing field is set directly and both notifications are raised here, only when
            // the name is still listed and differs from the current one.
            if (!string.IsNullOrEmpty(keep) && AvailablePresets.Contains(keep) && _selectedPreset != keep)
            {
                _selectedPreset = keep;
                OnPropertyChanged("SelectedPreset");
                OnPropertyChanged("HasSelectedPreset");
            }
        }

        // A chosen preset is applied right away: the checkboxes take the
        // preset's mods. This deliberately does NOT install anything.
        private void ApplyPresetFile(string path)
        {
            // Parses the preset before anything changes, so a file that cannot be loaded leaves
            // the checkboxes as they were. The error is logged instead.
            try
            {
                var doc = System.Xml.Linq.XDocument.Load(path);
                var root = doc.Root;
                string presetGame = (string)root?.Attribute("Game");
                // A preset without a Game attribute is accepted. Any game other than WoT, ignoring
                // case, is refused with a dialog.
                if (!string.IsNullOrEmpty(presetGame) && !presetGame.Equals("WoT", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Info("Preset rejected (game " + presetGame + "): " + path);
                    Views.AppDialog.Show(string.Format(
                        Loc("Presets.PresetOtherGame", "This preset was saved by the app for a different game ({0})."),
                        presetGame), Loc("Presets.Title", "Presets"),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                    return;
                }
                // Mod elements are taken at any depth. An element without an Id is matched by its
                // text as a name, and one with an Id is matched by id only.
                var entries = (root?.Descendants("Mod") ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>()).ToList();
                var names = new HashSet<string>(entries.Where(e => string.IsNullOrEmpty((string)e.Attribute("Id")))
                    .Select(e => e.Value), StringComparer.OrdinalIgnoreCase);
                var ids = new HashSet<string>(entries.Select(e => (string)e.Attribute("Id"))
                    .Where(id => !string.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);
                ApplyPresetSelection(names, ids);
                Logger.Info("Preset applied: " + path + " (" + entries.Count + " mods)");
            }
            catch (Exception e)
            {
                Logger.Error("Failed to apply preset " + path, e);
            }
        }

        /// <summary>
        /// Clears the current setup and the selection branches of every mod in the categories, then
        /// checks the mods that match by name or id.
        /// </summary>
        private void ApplyPresetSelection(HashSet<string> names, HashSet<string> ids)
        {
            // The preset names the whole setup: start from nothing checked.
            ForgetCurrentSetup();
            bool Wanted(ModItem mod) => names.Contains(mod.Name)
                || (mod.Id != null && ids.Contains(mod.Id));
            var wanted = AllMods().Where(Wanted).ToList();
            var wantedSet = new HashSet<ModItem>(wanted);
            ModItem.ClearSelectionBranches(
                Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods));
            foreach (var mod in wanted)
            {
                // SelectDefaultDescendant(false) is called only for wanted mods whose Flatten rows
                // after the first contain no other wanted mod. A parent whose wanted descendant is
                // also listed is left to that descendant.
                if (!Flatten(mod).Skip(1).Any(wantedSet.Contains))
                    mod.SelectDefaultDescendant(false);
            }
        }

        /// <summary>
        /// Asks for a target file in the presets folder, which is created first so the dialog can
        /// open in it. The preset list is refreshed after a save, and cancelling the dialog writes
        /// nothing.
        /// </summary>
        private void SavePreset()
        {
            try
            {
                System.IO.Directory.CreateDirectory(PresetsDirectory);
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Calvomex's WoT Mod Manager preset (*.wotpreset)|*.wotpreset",
                    FileName = "WoT_preset.wotpreset", InitialDirectory = PresetsDirectory
                };
                if (!LocalizationService.ShowInWindowsLanguage(dialog, null).GetValueOrDefault())
                    return;
                var document = BuildPresetDocument();
                document.Save(dialog.FileName);
                Logger.Info("Preset saved: " + dialog.FileName);
                RefreshPresets();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to save preset", e);
            }
        }

        // Every checked mod is saved, not only the bottom rows: applying reads
        // each name and id as its own row, so an ancestor left out would
        // uncheck again one step later.
        private XDocument BuildPresetDocument()
        {
            // FlushHeavyRefresh runs first, so the checked states that are read are current.
            FlushHeavyRefresh();
            return BuildPresetDocumentCore();
        }

        /// <summary>
        /// Writes one Mod element per checked row, with the Id attribute only when the mod has an
        /// id and the name as text. The XElement constructor skips the null attribute. Saved is
        /// local time in invariant format.
        /// </summary>
        private XDocument BuildPresetDocumentCore()
        {
            return new XDocument(new XElement("Preset",
                new XAttribute("Game", "WoT"),
                new XAttribute("Saved", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture)),
                AllMods().Where(m => m.IsChecked).Select(m => new XElement("Mod",
                    m.Id == null ? null : new XAttribute("Id", m.Id), m.Name))));
        }

        // A preset named by a moment.
        public static string TimestampedPresetName(DateTime stamp)
            => "Report_" + stamp.ToString("yyyy-MM-dd_HHmm", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Asks before filing an external preset into the library. Nothing is selected or installed
        /// here. Parse errors thrown by the import are caught here and reported as an unreadable
        /// file.
        /// </summary>
        public void OfferPresetImport(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    Logger.Info("Preset import: file not found: " + path);
                    ShowPresetBox(string.Format(
                        Loc("Presets.ImportMissing", "This preset file no longer exists:\n\n{0}"),
                        path ?? string.Empty), System.Windows.MessageBoxImage.Exclamation);
                    return;
                }
                var answer = ShowPresetBox(string.Format(
                    Loc("Presets.ImportQuestion", "Add this preset to your preset list?\n\n{0}\n\nNothing is selected or installed now - the preset is only filed under the presets menu, ready for whenever you want to use it."),
                    System.IO.Path.GetFileName(path)), System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question);
                if (answer != System.Windows.MessageBoxResult.Yes)
                {
                    Logger.Info("Preset import declined: " + path);
                    return;
                }
                if (ImportPresetFileToLibrary(path, out var added))
                    ShowPresetBox(string.Format(
                        Loc("Presets.Imported", "The preset was added to your list as '{0}'. Pick it in the presets menu to apply it."), added),
                        System.Windows.MessageBoxImage.Asterisk);
            }
            catch (Exception e)
            {
                Logger.Error("Preset import failed: " + path, e);
                ShowPresetBox(Loc("Presets.ImportFailed", "This preset file could not be read."),
                    System.Windows.MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Loads the file, which throws on malformed XML and leaves the caller to handle it. It
        /// rejects roots other than Preset and presets for other games, each with a message and
        /// false. It then saves the parsed document under a free name and refreshes the list;
        /// presetName is null unless the result is true.
        /// </summary>
        public bool ImportPresetFileToLibrary(string path, out string presetName)
        {
            presetName = null;
            XDocument document = XDocument.Load(path);
            XElement root = document.Root;
            if (root == null || root.Name != "Preset")
            {
                Logger.Info("Preset import rejected (not a preset file): " + path);
                ShowPresetBox(Loc("Presets.ImportInvalid", "This is not a preset file of this app."),
                    System.Windows.MessageBoxImage.Exclamation);
                return false;
            }
            string presetGame = (string)root.Attribute("Game");
            if (!string.IsNullOrEmpty(presetGame) && !presetGame.Equals("WoT", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("Preset import rejected (game " + presetGame + "): " + path);
                ShowPresetBox(string.Format(
                    Loc("Presets.PresetOtherGame", "This preset was saved by the app for a different game ({0})."),
                    presetGame), System.Windows.MessageBoxImage.Exclamation);
                return false;
            }
            System.IO.Directory.CreateDirectory(PresetsDirectory);
            presetName = FreePresetName(path);
            string destination = PresetPath(presetName);
            document.Save(destination);
            Logger.Info("Preset imported: " + path + " -> " + destination);
            RefreshPresets();
            return true;
        }

        // The file name is the preset's name and may only hold what a file
        // name allows: anything else becomes '_'; an empty name becomes a
        // timestamp.
        private static string FreePresetName(string path)
        {
            // Example: a file named " .wotpreset" trims to an empty name, so it gets the Report_
            // name of its last write time.
            string raw = System.IO.Path.GetFileNameWithoutExtension(path) ?? string.Empty;
            foreach (char invalid in System.IO.Path.GetInvalidFileNameChars())
                raw = raw.Replace(invalid, '_');
            raw = raw.Trim();
            if (raw.Length == 0)
                raw = TimestampedPresetName(System.IO.File.GetLastWriteTime(path));
            return FreeNameInLibrary(raw);
        }

        // A preset of the same name is not asked about: a counter goes after
        // it instead.
        private static string FreeNameInLibrary(string raw)
        {
            // The counter is always appended to the base name, never to a numbered candidate: if
            // "Tanks" exists the result is "Tanks (2)", and if that exists too, "Tanks (3)".
            string candidate = raw;
            for (int counter = 2; System.IO.File.Exists(PresetPath(candidate)); counter++)
                candidate = raw + " (" + counter + ")";
            return candidate;
        }

        // Every preset and the checked selection, brought with the settings
        // transfer file so a computer comes up the way the other one was used.
        public SettingsTransferService.TransferredMods CollectTransferredMods()
        {
            var mods = new SettingsTransferService.TransferredMods();
            // The checked selection is carried only when a client is active and at least one mod
            // is checked.
            if (!string.IsNullOrEmpty(ActiveClientPath))
            {
                var selection = BuildPresetDocument().Root;
                if (selection != null && selection.Elements("Mod").Any())
                    mods.Selection = selection;
            }
            if (!System.IO.Directory.Exists(PresetsDirectory))
                return mods;
            // A file whose root is not Preset is left out silently. A file that fails to load is
            // left out with a warning, so one bad preset does not stop the export.
            foreach (var file in PresetFiles())
            {
                try
                {
                    var root = XDocument.Load(file).Root;
                    if (root != null && root.Name == "Preset")
                        mods.Presets.Add(new KeyValuePair<string, XElement>(
                            System.IO.Path.GetFileNameWithoutExtension(file), root));
                }
                catch (Exception e)
                {
                    Logger.Warn("Preset left out of the settings file, it cannot be read: " + file, e);
                }
            }
            return mods;
        }

        // Presets keep their own names; the selection is kept as a preset of
        // its own unless one here already holds it, and is offered for
        // selecting right away.
        public void RestoreTransferredMods(SettingsTransferService.TransferredMods mods)
        {
            // Files each carried preset under its own name. PresetsAdded counts only the filings
            // that succeeded.
            if (mods == null || mods.IsEmpty)
                return;
            System.IO.Directory.CreateDirectory(PresetsDirectory);
            foreach (var preset in mods.Presets)
            {
                if (FileTransferredPreset(preset.Key, preset.Value, out var ignored))
                    mods.PresetsAdded++;
            }
            if (mods.Selection != null)
            {
                // A file already brought here is reused: the same selection
                // transferred twice becomes one preset, not two.
                mods.SelectionPreset = PresetHolding(PresetModsKey(mods.Selection));
                if (mods.SelectionPreset != null)
                    Logger.Info("Selection from the settings file is the preset already here: " + mods.SelectionPreset);
                else
                {
                    // The fallback name uses the time the transfer file was saved, or the current
                    // time when that is missing.
                    string stamp = (mods.Saved ?? DateTime.Now).ToString("yyyy-MM-dd_HHmm",
                        System.Globalization.CultureInfo.InvariantCulture);
                    FileTransferredPreset(string.Format(
                        Loc("Presets.TransferredName", "From another computer {0}"), stamp),
                        mods.Selection, out var saved);
                    mods.SelectionPreset = saved;
                }
            }
            // The list is refreshed once, after all filings, and only when something was added or
            // a selection preset exists.
            if (mods.PresetsAdded > 0 || mods.SelectionPreset != null)
                RefreshPresets();
            if (mods.SelectionPreset == null)
                return;
            // Applying is offered only for the selection preset, whether it was reused or newly
            // filed. It is applied by name only after Yes.
            var answer = ShowPresetBox(string.Format(Loc("Settings.TransferSelectionQuestion",
                "The file also carries the {0} mods that were selected on the other computer. They are kept as the preset '{1}'.\n\nSelect them in the mod list now? Nothing is installed until you press Install."),
                mods.SelectionCount, mods.SelectionPreset), System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);
            Logger.Info("Settings file selection (" + mods.SelectionCount
                + " mod(s)) kept as the preset '" + mods.SelectionPreset + "', selected now: "
                + (answer == System.Windows.MessageBoxResult.Yes ? "yes" : "no"));
            if (answer == System.Windows.MessageBoxResult.Yes)
                ApplyPresetByName(mods.SelectionPreset);
        }
    }
}
