using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;
using Calvomex.ModManager.Views;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Calvomex.ModManager.ViewModels
{
    public partial class ModsViewModel : ObservableObject
    {
        private const string PresetFileFilter = "Calvomex's WoT Mod Manager preset (*.wotpreset)|*.wotpreset";

        private RelayCommand _renamePresetCommand;
        private RelayCommand _exportPresetCommand;

        /// <summary>One preset of the list: its name and how many mods it holds (-1 when its file cannot be read).</summary>
        public sealed class PresetEntry
        {
            public PresetEntry(string name, int modCount)
            {
                Name = name;
                ModCount = modCount;
            }

            public string Name { get; }
            public int ModCount { get; }
        }

        public RelayCommand RenamePresetCommand => _renamePresetCommand ?? (_renamePresetCommand = new RelayCommand(_ => RenamePreset()));

        public RelayCommand ExportPresetCommand => _exportPresetCommand ?? (_exportPresetCommand = new RelayCommand(_ => ExportPreset()));

        private static MessageBoxResult ShowPresetBox(string text, MessageBoxImage icon) =>
            ShowPresetBox(text, MessageBoxButton.OK, icon);

        private static MessageBoxResult ShowPresetBox(string text, MessageBoxButton buttons, MessageBoxImage icon) =>
            AppDialog.Show(text, Loc("Presets.Title", "Presets"), buttons, icon);

        /// <summary>Saves what is ticked over the selected preset.</summary>
        private void UpdateSelectedPreset()
        {
            string name = SelectedPreset;
            if (string.IsNullOrEmpty(name))
                return;
            try
            {
                BuildPresetDocument().Save(PresetPath(name));
                Logger.Info("Preset saved over: " + name);
                RefreshPresets();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to save preset " + name, e);
            }
        }

        private void DeleteSelectedPreset() => DeletePreset(SelectedPreset);

        private void DeletePresetItem(PresetEntry entry) => DeletePreset(entry?.Name);

        private void DeletePreset(string name)
        {
            if (string.IsNullOrEmpty(name)
                || ShowPresetBox(string.Format(Loc("Presets.DeleteQuestion", "Delete the preset '{0}'?"), name),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                File.Delete(PresetPath(name));
                Logger.Info("Preset deleted: " + name);
                if (string.Equals(_configuration.Config.Options.LastPreset, name, StringComparison.OrdinalIgnoreCase))
                {
                    _configuration.Config.Options.LastPreset = string.Empty;
                    _configuration.Save();
                }
                if (string.Equals(_selectedPreset, name, StringComparison.OrdinalIgnoreCase))
                {
                    _selectedPreset = null;
                    OnPropertyChanged(nameof(SelectedPreset));
                    OnPropertyChanged(nameof(HasSelectedPreset));
                }
                RefreshPresets();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete preset " + name, e);
            }
        }

        /// <summary>Import: a preset file is filed in the list and applied; nothing is installed.</summary>
        private void LoadPreset()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Calvomex's WoT Mod Manager preset (*.wotpreset;*.aslpreset)|*.wotpreset;*.aslpreset",
                InitialDirectory = PresetsDirectory
            };
            if (!LocalizationService.ShowInWindowsLanguage(dialog, null).GetValueOrDefault())
                return;
            try
            {
                // A preset already in the list is applied, not filed a second time.
                if (string.Equals(Path.GetDirectoryName(dialog.FileName), PresetsDirectory, StringComparison.OrdinalIgnoreCase))
                    ApplyPresetByName(Path.GetFileNameWithoutExtension(dialog.FileName));
                else if (ImportPresetFileToLibrary(dialog.FileName, out var added))
                    ApplyPresetByName(added);
            }
            catch (Exception e)
            {
                Logger.Error("Preset import failed: " + dialog.FileName, e);
                ShowPresetBox(Loc("Presets.ImportFailed", "This preset file could not be read."), MessageBoxImage.Exclamation);
            }
        }

        private void RenamePreset()
        {
            string name = SelectedPreset;
            if (string.IsNullOrEmpty(name))
                return;
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = PresetFileFilter, FileName = name + ".wotpreset", InitialDirectory = PresetsDirectory
                };
                if (!LocalizationService.ShowInWindowsLanguage(dialog, null).GetValueOrDefault())
                    return;
                string renamed = Path.GetFileNameWithoutExtension(dialog.FileName);
                string source = PresetPath(name);
                string target = PresetPath(renamed);
                if (string.Equals(source, target, StringComparison.Ordinal))
                    return;
                // The dialog asked before replacing another preset; a change of case only keeps the file.
                if (File.Exists(target) && !string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                    File.Delete(target);
                File.Move(source, target);
                Logger.Info("Preset renamed: " + name + " -> " + renamed);
                if (string.Equals(_configuration.Config.Options.LastPreset, name, StringComparison.OrdinalIgnoreCase))
                {
                    _configuration.Config.Options.LastPreset = renamed;
                    _configuration.Save();
                }
                _selectedPreset = renamed;
                OnPropertyChanged(nameof(SelectedPreset));
                RefreshPresets();
            }
            catch (Exception e)
            {
                Logger.Error("Failed to rename preset " + name, e);
            }
        }

        /// <summary>Saves a copy of the selected preset where the user picks, to pass it on.</summary>
        private void ExportPreset()
        {
            string name = SelectedPreset;
            if (string.IsNullOrEmpty(name))
                return;
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = PresetFileFilter, FileName = name + ".wotpreset" };
                if (!LocalizationService.ShowInWindowsLanguage(dialog, null).GetValueOrDefault())
                    return;
                File.Copy(PresetPath(name), dialog.FileName, true);
                Logger.Info("Preset exported: " + name + " -> " + dialog.FileName);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to export preset " + name, e);
            }
        }

        /// <summary>What is ticked, as a preset document, for the diagnostic files. Call on the UI thread.</summary>
        public XDocument BuildPresetSnapshot() => BuildPresetDocument();

        /// <summary>What a preset selects, as one comparable text: its ids (names where an entry has none), sorted.</summary>
        private static string PresetModsKey(XElement root)
        {
            return string.Join("|", root.Descendants("Mod")
                .Select(entry => ((string)entry.Attribute("Id") is { Length: > 0 } id ? id : "name:" + entry.Value).ToLowerInvariant())
                .Distinct()
                .OrderBy(key => key, StringComparer.Ordinal));
        }

        /// <summary>The name of the preset in the list that selects exactly these mods, or null.</summary>
        private static string PresetHolding(string modsKey)
        {
            if (!Directory.Exists(PresetsDirectory))
                return null;
            foreach (var file in PresetFiles())
            {
                try
                {
                    var root = XDocument.Load(file).Root;
                    if (root != null && root.Name == "Preset" && PresetModsKey(root) == modsKey)
                        return Path.GetFileNameWithoutExtension(file);
                }
                catch (Exception e)
                {
                    Logger.Warn("Preset could not be read: " + file, e);
                }
            }
            return null;
        }

        /// <summary>
        /// Files a preset from the settings file under its own name, with a counter on a clash. The
        /// same preset already here under that name is not filed again; <paramref name="saved"/>
        /// names it then.
        /// </summary>
        private bool FileTransferredPreset(string name, XElement root, out string saved)
        {
            saved = null;
            try
            {
                string raw = name ?? string.Empty;
                foreach (char invalid in Path.GetInvalidFileNameChars())
                    raw = raw.Replace(invalid, '_');
                raw = raw.Trim();
                if (raw.Length == 0)
                    raw = TimestampedPresetName(DateTime.Now);
                string existing = PresetPath(raw);
                if (File.Exists(existing) && PresetModsKey(XDocument.Load(existing).Root) == PresetModsKey(root))
                {
                    saved = raw;
                    return false;
                }
                saved = FreeNameInLibrary(raw);
                new XDocument(new XElement(root)).Save(PresetPath(saved));
                Logger.Info("Preset from the settings file filed: " + saved);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Preset from the settings file could not be filed: " + name, e);
                saved = null;
                return false;
            }
        }

        // Aggiorna i preset consegnati con l'app: gli stessi di sempre
        // aggiornati e quelli nuovi, mai quelli dell'utente.
        private void SyncStarterPresets()
        {
            OptionsConfig options = _configuration?.Config?.Options;
            // Missing presets are handed over only when neither StarterPresetsGiven nor
            // StarterPresetsDone is set.
            bool handOver = options != null && !options.StarterPresetsGiven && !options.StarterPresetsDone;
            // The marker says done only when nothing failed: a write that errors
            // must leave the presets to be offered again at the next launch
            bool complete = true;
            try
            {
                Assembly mine = Assembly.GetExecutingAssembly();
                int refreshed = 0;
                foreach (string resource in mine.GetManifestResourceNames())
                {
                    // Content/Presets/<name>.xml
                    int at = resource.IndexOf(".Presets.", StringComparison.Ordinal);
                    if (at < 0 || !resource.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    string name = resource.Substring(at + ".Presets.".Length);
                    // This drops ".xml". For example, a resource ending ".Presets.Basic.xml"
                    // yields "Basic".
                    name = name.Substring(0, name.Length - 4);
                    // Names that are empty or hold characters invalid in a file name are skipped
                    // and not recorded as shipped.
                    if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                    // A name is recorded as shipped whether or not its file is written below, so
                    // IsShippedPreset follows the resources, not the disk.
                    ShippedPresets.Add(name);
                    byte[] bytes;
                    using (Stream stream = mine.GetManifestResourceStream(resource))
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        stream.CopyTo(buffer);
                        bytes = buffer.ToArray();
                    }
                    string target = PresetPath(name);
                    bool had = File.Exists(target);
                    // Missing presets are back once per generation only: anything
                    // deleted later stays deleted
                    if (!had && !handOver) continue;
                    // Identical files are not rewritten, so _refreshedPresets and the notice only
                    // cover presets whose content really changed.
                    if (had && SameContent(File.ReadAllBytes(target), bytes)) continue;
                    Directory.CreateDirectory(PresetsDirectory);
                    File.WriteAllBytes(target, bytes);
                    _refreshedPresets.Add(name);
                    refreshed++;
                }
                if (refreshed > 0) Logger.Info((handOver ? "Presets shipped with the app handed over: " : "Presets shipped with the app refreshed: ") + refreshed);
            }
            catch (Exception ex)
            {
                // Any exception aborts the remaining resources, and StarterPresetsGiven stays
                // unset.
                complete = false;
                Logger.Error("Failed to refresh the presets shipped with the app", ex);
            }
            // Only closed when everything was written: otherwise offered again at
            // the next launch
            if (handOver && complete && options != null)
            {
                options.StarterPresetsGiven = true;
                _configuration.Save();
            }
        }

        private static bool SameContent(byte[] left, byte[] right)
        {
            // A null array or a length mismatch counts as different, so the file is rewritten.
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++) if (left[i] != right[i]) return false;
            return true;
        }

        /// <summary>The presets shipped inside the app, by name.</summary>
        private static readonly HashSet<string> ShippedPresets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsShippedPreset(string name) => !string.IsNullOrEmpty(name) && ShippedPresets.Contains(name);
        // Shipped presets that were written this run, by name
        private readonly List<string> _refreshedPresets = new List<string>();

        // ----- Share code -----

        /// <summary>Puts the share code of what is ticked on the clipboard.</summary>
        private void CopyShareCode()
        {
            FlushHeavyRefresh();
            var ids = TickedIds();
            string code = ShareCodeService.Encode(ids, SelectedPreset);
            if (code == null)
            {
                SetNotice(Loc("Mods.ShareCodeEmpty", "Nothing is selected, so there is no share code to copy."), 5);
                return;
            }
            try
            {
                System.Windows.Clipboard.SetText(code);
            }
            catch (Exception ex)
            {
                Logger.Warn("The share code could not be put on the clipboard", ex);
                return;
            }
            SetNotice(Loc("Mods.ShareCodeCopied", "The share code of your selection is on the clipboard."), 5);
            Logger.Info("Share code copied: " + ids.Count + " mod(s)");
        }

        /// <summary>Selects the mods of the share code typed in, in place of the current selection; nothing is installed.</summary>
        private void ImportShareCode()
        {
            string code = (ShareCodeText ?? string.Empty).Trim();
            if (code.Length == 0)
                return;
            var known = AllMods().Where(m => m.Id != null).Select(m => m.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> ids = ShareCodeService.Decode(code, known, out string name, out int unknown);
            if (ids == null)
            {
                SetNotice(Loc("Mods.ShareCodeInvalid", "This share code could not be read, or none of its mods are in the current mod list."), 8);
                return;
            }
            ForgetCurrentSetup();
            ModItem.ClearSelectionBranches(Categories.SelectMany(c => c.Groups).SelectMany(g => g.Mods));
            int applied = ApplySelectionIds(ids);
            ShareCodeText = string.Empty;
            SetNotice(string.Format(Loc("Mods.ShareCodeLoaded", "Share code loaded: {0} mods selected, {1} not in the current mod list. Nothing changes in the game until you install."),
                applied, unknown), 8);
            Logger.Info("Share code loaded" + (string.IsNullOrEmpty(name) ? string.Empty : " (" + name + ")") + ": " + applied + " mod(s), " + unknown + " unknown");
            ShowModsRequested?.Invoke();
        }

        /// <summary>
        /// Ticks the mods with these ids, each with its default pick below unless a lower row is
        /// named too; the rest of the selection stays. Returns how many rows were found.
        /// </summary>
        public int ApplySelectionIds(IEnumerable<string> ids)
        {
            var wanted = new HashSet<string>(ids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var mods = AllMods().Where(m => m.Id != null && wanted.Contains(m.Id)).ToList();
            var named = new HashSet<ModItem>(mods);
            foreach (var mod in mods)
            {
                if (!Flatten(mod).Skip(1).Any(named.Contains))
                    mod.SelectDefaultDescendant(false);
            }
            RaisePendingChanged();
            return mods.Count;
        }

        // ----- Ready-made setups -----

        private void RefreshReadyMadeSetups()
        {
            ReadyMadeSetups.Clear();
            foreach (CatalogSetup setup in _catalog?.Setups ?? new List<CatalogSetup>())
                ReadyMadeSetups.Add(new ReadyMadeSetup(setup.Name, setup.ModIds, ApplyReadyMadeSetup));
            if (_currentSetupName != null && !ReadyMadeSetups.Any(setup => setup.Name == _currentSetupName))
                ForgetCurrentSetup();
        }

        /// <summary>The setup's mods replace the selection; nothing is installed.</summary>
        private void ApplyReadyMadeSetup(ReadyMadeSetup setup)
        {
            ApplyPresetSelection(new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                new HashSet<string>(setup.ModIds, StringComparer.OrdinalIgnoreCase));
            _currentSetupName = setup.Name;
            Logger.Info("Ready-made setup applied: " + setup.Name + " (" + setup.ModIds.Count + " mods)");
            ShowModsRequested?.Invoke();
        }

        /// <summary>The selection no longer comes from a ready-made setup.</summary>
        private void ForgetCurrentSetup()
        {
            if (_currentSetupName == null)
                return;
            Logger.Info("Ready-made setup replaced: " + _currentSetupName);
            _currentSetupName = null;
        }

        /// <summary>Rows that stand for the app's own work rather than a catalog mod, never reported as removed.</summary>
        private static bool IsStatusRow(string id) => InstallService.IsReservedId(id);
    }
}
