/*
 * Saves the manager's preferences, collapsed groups and, optionally, carried presets and selection
 * to an XML file rooted at CalvomexSettings, and reads such a file back into an AppConfig. Export
 * builds the whole document at once through the typed Value helpers, which write invariant-culture
 * text. Import loads it with DTDs forbidden, then applies each element through Text, Flag, Number
 * or Whole, each returning 1 only when a value was parsed and set, so their sum is the count of
 * applied preferences. Missing or unparsable elements leave the current value alone, and presets
 * and selection are handed back in a TransferredMods rather than applied here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Calvomex.ModManager.Models;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Writes the manager's preferences to a file and reads them back.
    /// </summary>
    public static class SettingsTransferService
    {
        /// <summary>
        /// Written to the Version attribute; Import does not check it.
        /// </summary>
        private const int FormatVersion = 1;

        /// <summary>
        /// The presets and the checked selection that travel with the settings; the mods view
        /// model fills and files them, and Restore reports back what was kept.
        /// </summary>
        public class TransferredMods
        {
            /// <summary>
            /// The first child element under Selection on import; null when the file has none.
            /// </summary>
            public XElement Selection;
            /// <summary>
            /// Name and first child element of each Preset, in file order; duplicate names are all
            /// kept.
            /// </summary>
            public List<KeyValuePair<string, XElement>> Presets = new List<KeyValuePair<string, XElement>>();
            /// <summary>
            /// Parsed from the root's Created attribute; null when it is missing or not in the
            /// layout Export writes.
            /// </summary>
            public DateTime? Saved;
            public int PresetsAdded;
            public string SelectionPreset;

            /// <summary>
            /// A file with a Mods element but no usable selection or preset counts as empty.
            /// </summary>
            public bool IsEmpty => Selection == null && Presets.Count == 0;
            /// <summary>
            /// Counts only direct Mod children of the selection element, 0 when there is none.
            /// </summary>
            public int SelectionCount => Selection?.Elements("Mod").Count() ?? 0;
        }

        public static string FileExtension
        {
            // Gives ".settingswot".
            get { return ".settings" + "WoT".ToLowerInvariant(); }
        }

        /// <summary>Writes the settings to <paramref name="path"/>.</summary>
        public static void Export(AppConfig config, string path, TransferredMods mods = null)
        {
            // The element names are the file format. PreviewStars is written as PreviewWeight, and
            // Import maps it back, so renaming it breaks files already exported. Version, Product,
            // Created and AppVersion are written, but Import reads only Game.
            var options = config.Options;
            // LINQ to XML drops null content, so with no mods the Mods element is left out
            // entirely, and with no selection only Preset elements go under Mods.
            var document = new XDocument(
                new XElement("CalvomexSettings",
                    new XAttribute("Version", FormatVersion),
                    new XAttribute("Game", "WoT"),
                    new XAttribute("Product", "Calvomex's WoT Mod Manager"),
                    new XAttribute("Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
                    new XAttribute("AppVersion", Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty),
                    new XElement("Language", config.Language ?? string.Empty),
                    new XElement("Options",
                        Value("Theme", options.Theme),
                        Value("ModListWidth", options.ModListWidth),
                        Value("SelectedPanelWidth", options.SelectedPanelWidth),
                        Value("PreviewWeight", options.PreviewStars),
                        Value("CleanInstall", options.CleanInstall),
                        Value("CleanInstallConfigs", options.CleanInstallConfigs),
                        Value("SearchJumpMode", options.SearchJumpMode),
                        Value("AccentChoice", options.AccentChoice),
                        Value("ShowCategoryNames", options.ShowCategoryNames),
                        Value("ShowSelectedPanel", options.ShowSelectedPanel),
                        Value("ShowAllCategories", options.ShowAllCategories),
                        Value("MinimizeToTray", options.MinimizeToTray),
                        Value("MinimizeOnPlay", options.MinimizeOnPlay),
                        Value("AutoUpdateMods", options.AutoUpdateMods),
                        Value("AutoUpdateApp", options.AutoUpdateApp),
                        Value("AutoUpdateIntervalMinutes", options.AutoUpdateIntervalMinutes),
                        Value("AutoHideScrollbars", options.AutoHideScrollbars),
                        Value("ShareStatistics", options.ShareStatistics)),
                    new XElement("CollapsedGroups",
                        config.CollapsedGroups.ConvertAll(group => new XElement("Group", group))),
                    mods == null ? null : new XElement("Mods",
                        mods.Selection == null ? null : new XElement("Selection", mods.Selection),
                        mods.Presets.Select(p => new XElement("Preset", new XAttribute("Name", p.Key), p.Value)))));

            // Save replaces any file already at the path; a write error propagates to the caller.
            document.Save(path);
            Logger.Info("Settings exported to " + path);
        }

        /// <summary>
        /// Reads <paramref name="path"/> into <paramref name="config"/>.
        /// </summary>
        /// <returns>The number of settings that were applied, or -1 when the file is not ours.</returns>
        public static int Import(AppConfig config, string path, out string exportedFromGame)
        {
            // The carried mods are discarded; preferences are still applied.
            return Import(config, path, out exportedFromGame, out _);
        }

        /// <summary>As Import, also handing back the presets and selection the file carries.</summary>
        public static int Import(AppConfig config, string path, out string exportedFromGame, out TransferredMods mods)
        {
            exportedFromGame = null;
            mods = null;

            XDocument document;
            // A file with a DTD is refused with an XmlException and no external resource is
            // resolved; a missing or malformed file throws to the caller rather than returning -1.
            using (var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                document = XDocument.Load(reader);
            var root = document.Root;
            // Only a root named exactly CalvomexSettings, with no namespace, is accepted; on -1
            // nothing in config has changed.
            if (root == null || root.Name != "CalvomexSettings")
                return -1;

            // The game is handed back but not compared here; it is null when the attribute is
            // missing.
            exportedFromGame = (string)root.Attribute("Game");
            var applied = 0;

            var language = (string)root.Element("Language");
            // A blank language leaves the current one and is not counted.
            if (!string.IsNullOrWhiteSpace(language))
            {
                config.Language = language.Trim();
                applied++;
            }

            var options = root.Element("Options");
            if (options != null)
            {
                var target = config.Options;
                // Each line adds 1 only when its value was read and set, e.g. Theme "Dark" with
                // ModListWidth "wide" adds 1, not 2.
                applied += Text(options, "Theme", value => target.Theme = value);
                applied += Number(options, "ModListWidth", value => target.ModListWidth = value);
                applied += Number(options, "SelectedPanelWidth", value => target.SelectedPanelWidth = value);
                // PreviewWeight is the file's name for PreviewStars, matching what Export writes.
                applied += Number(options, "PreviewWeight", value => target.PreviewStars = value);
                applied += Flag(options, "CleanInstall", value => target.CleanInstall = value);
                applied += Flag(options, "CleanInstallConfigs", value => target.CleanInstallConfigs = value);
                applied += Flag(options, "SearchJumpMode", value => target.SearchJumpMode = value);
                applied += Text(options, "AccentChoice", value => target.AccentChoice = value);
                // Export never writes UseSystemAccent; when a file has it true, it runs after
                // AccentChoice and overrides it with "System", and false still counts as applied
                // though nothing changes.
                applied += Flag(options, "UseSystemAccent", value => { if (value) target.AccentChoice = "System"; });
                applied += Flag(options, "ShowCategoryNames", value => target.ShowCategoryNames = value);
                applied += Flag(options, "ShowSelectedPanel", value => target.ShowSelectedPanel = value);
                applied += Flag(options, "ShowAllCategories", value => target.ShowAllCategories = value);
                applied += Flag(options, "MinimizeToTray", value => target.MinimizeToTray = value);
                applied += Flag(options, "MinimizeOnPlay", value => target.MinimizeOnPlay = value);
                applied += Flag(options, "AutoUpdateMods", value => target.AutoUpdateMods = value);
                applied += Flag(options, "AutoUpdateApp", value => target.AutoUpdateApp = value);
                // Must parse as a whole number; "30.5" is rejected and the interval kept.
                applied += Whole(options, "AutoUpdateIntervalMinutes", value => target.AutoUpdateIntervalMinutes = value);
                applied += Flag(options, "AutoHideScrollbars", value => target.AutoHideScrollbars = value);
                applied += Flag(options, "ShareStatistics", value => target.ShareStatistics = value);
            }

            // A present CollapsedGroups replaces the list even when it holds no groups, and counts
            // as one preference however many it has; blank names are dropped; a missing element
            // leaves the list as it is.
            var groups = root.Element("CollapsedGroups");
            if (groups != null)
            {
                config.CollapsedGroups.Clear();
                foreach (var group in groups.Elements("Group"))
                {
                    var name = (string)group;
                    if (!string.IsNullOrWhiteSpace(name))
                        config.CollapsedGroups.Add(name);
                }
                applied++;
            }

            var carried = root.Element("Mods");
            if (carried != null)
            {
                // mods stays null unless the file has a Mods element; nothing carried here is
                // counted in applied.
                mods = new TransferredMods { Selection = carried.Element("Selection")?.Elements().FirstOrDefault() };
                // Uses the same format Export writes for Created, so a stamp in any other layout
                // leaves Saved null.
                if (DateTime.TryParseExact((string)root.Attribute("Created"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var saved))
                    mods.Saved = saved;
                // A Preset with no child element or with a blank Name is skipped.
                foreach (var preset in carried.Elements("Preset"))
                    if (preset.Elements().FirstOrDefault() is XElement body && !string.IsNullOrWhiteSpace((string)preset.Attribute("Name")))
                        mods.Presets.Add(new KeyValuePair<string, XElement>((string)preset.Attribute("Name"), body));
            }

            Logger.Info("Settings imported from " + path + " (" + applied + " preference(s))");
            return applied;
        }

        private static XElement Value(string name, string value)
        {
            // A null string is written as an empty element, which Text later treats as absent.
            return new XElement(name, value ?? string.Empty);
        }

        private static XElement Value(string name, bool value)
        {
            // bool.TryParse on import accepts these, ignoring case.
            return new XElement(name, value ? "true" : "false");
        }

        private static XElement Value(string name, double value)
        {
            // "R" with the invariant culture writes text that parses back to the same double, with
            // a dot as separator, e.g. 1.5 rather than 1,5.
            return new XElement(name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        private static XElement Value(string name, int value)
        {
            return new XElement(name, value.ToString(CultureInfo.InvariantCulture));
        }

        private static int Text(XElement parent, string name, Action<string> apply)
        {
            var value = (string)parent.Element(name);
            // Values are trimmed before use; an empty or blank element returns 0 and calls
            // nothing.
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            apply(value.Trim());
            return 1;
        }

        private static int Flag(XElement parent, string name, Action<bool> apply)
        {
            var value = (string)parent.Element(name);
            // Anything but true or false in some casing, such as "1" or "yes", returns 0 and
            // leaves the option unchanged.
            return value != null && bool.TryParse(value.Trim(), out var flag) ? Applied(apply, flag) : 0;
        }

        private static int Number(XElement parent, string name, Action<double> apply)
        {
            var value = (string)parent.Element(name);
            // Float allows a sign, a decimal point and an exponent but no thousands separators, so
            // "1,5" fails and "1.5e2" gives 150.
            return value != null && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? Applied(apply, number)
                : 0;
        }

        private static int Whole(XElement parent, string name, Action<int> apply)
        {
            var value = (string)parent.Element(name);
            return value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                ? Applied(apply, number)
                : 0;
        }

        private static int Applied<T>(Action<T> apply, T value)
        {
            // Runs the setter and yields 1, letting each helper both apply and count within a
            // single conditional.
            apply(value);
            return 1;
        }
    }
}
