using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Catalog;

namespace Calvomex.ModManager
{
    /// <summary>The command line App starts with, and the preset its unattended install takes; no WPF here.</summary>
    public static class CommandLine
    {
        // Arguments for an unattended install, given by the installer's post-update restart:
        // /SILENT /DIR="<game folder>" /PRESET="<preset name>" /LOG="<file>" plus the accustomed
        // Inno switches and an optional positional preset file path. Every option is applied to
        // the same models the interface uses.
        public class CliOptions
        {
            public bool Silent;
            public bool VerySilent;
            public bool SuppressMsgBoxes;
            public string Dir;
            public string Lang;
            public string Preset;       // preset file path or preset name
            public string Log;          // file to copy the run log to
            public string ImportPreset; // a .wotpreset file path
            public bool AutoStart;      // minimized/tray at Windows startup
            public bool Headless => Silent || VerySilent;
        }

        // Test switches for the server message and the new-mods list.
        public static bool TestMessages { get; private set; }
        public static bool TestNewMods { get; private set; }
        public static int TestNewCount { get; private set; } = 8;

        // Reads the unattended-run options as the manager's own install does: '/NAME',
        // case-insensitive, values in double quotes stripped. Unknown options are ignored, and so
        // is anything that is not a preset file path - nothing here may fail a start.
        public static CliOptions ParseCommandLine(string[] arguments)
        {
            var cli = new CliOptions();
            foreach (string raw in arguments)
            {
                if (raw.Equals("/TESTMSG", StringComparison.OrdinalIgnoreCase)) { TestMessages = true; continue; }
                if (raw.StartsWith("/TESTNEW", StringComparison.OrdinalIgnoreCase))
                {
                    TestNewMods = true;
                    int count;
                    int equals = raw.IndexOf('=');
                    if (equals > 0 && int.TryParse(raw.Substring(equals + 1), out count) && count > 0)
                        TestNewCount = count;
                    continue;
                }
                if (raw.Equals("/SILENT", StringComparison.OrdinalIgnoreCase)) cli.Silent = true;
                else if (raw.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase)) cli.VerySilent = true;
                else if (raw.Equals("/SUPPRESSMSGBOXES", StringComparison.OrdinalIgnoreCase)) cli.SuppressMsgBoxes = true;
                else if (raw.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase))
                    cli.Dir = raw.Substring(5).Trim('"');
                else if (raw.StartsWith("/LANG=", StringComparison.OrdinalIgnoreCase))
                    cli.Lang = raw.Substring(6).Trim('"');
                else if (raw.StartsWith("/PRESET=", StringComparison.OrdinalIgnoreCase))
                    cli.Preset = raw.Substring(8).Trim('"');
                else if (raw.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))
                    cli.Log = raw.Substring(5).Trim('"');
                else if (raw.StartsWith("/IMPORTPRESET=", StringComparison.OrdinalIgnoreCase))
                    cli.ImportPreset = raw.Substring(14).Trim('"');
                else if (raw.Equals("/AUTOSTART", StringComparison.OrdinalIgnoreCase))
                    cli.AutoStart = true;
                else if (IsPresetPath(raw))
                    cli.ImportPreset = raw.Trim('"');
            }
            return cli;
        }

        // A preset file path given as a bare argument. False when the argument is not one,
        // so other arguments are never mistaken for a preset.
        private static bool IsPresetPath(string argument)
        {
            string value = (argument ?? string.Empty).Trim('"');
            return !value.StartsWith("/", StringComparison.Ordinal)
                && !value.StartsWith("-", StringComparison.Ordinal)
                && (value.EndsWith(".wotpreset", StringComparison.OrdinalIgnoreCase)
                    || value.EndsWith(".aslpreset", StringComparison.OrdinalIgnoreCase));
        }

        // The mods a preset file selects, resolved against the current catalog. Unknown names
        // are skipped; a file that is not a preset or selects nothing current is an error worth
        // telling the installer about.
        public static List<string> ResolvePresetIds(CatalogData catalog, string preset, string language, Action<string> CliError)
        {
            string file = preset;
            if (!File.Exists(file))
                file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Calvomex_Modpack_Presets", "WoT_Manager", preset + ".wotpreset");
            if (!File.Exists(file)) { CliError("Preset not found: " + preset); return null; }
            try
            {
                XElement root = XDocument.Load(file).Root;
                string game = (string)root?.Attribute("Game");
                if (!string.IsNullOrEmpty(game) && !game.Equals("WoT", StringComparison.OrdinalIgnoreCase))
                { CliError("This preset was saved for a different game (" + game + "): " + file); return null; }
                List<XElement> entries = root?.Descendants("Mod").ToList() ?? new List<XElement>();
                var ids = new HashSet<string>(entries.Select(e => (string)e.Attribute("Id")).Where(v => !string.IsNullOrEmpty(v)), StringComparer.OrdinalIgnoreCase);
                var names = new HashSet<string>(entries.Where(e => string.IsNullOrEmpty((string)e.Attribute("Id")))
                    .Select(e => e.Value).Where(v => !string.IsNullOrEmpty(v)), StringComparer.OrdinalIgnoreCase);
                string lang = language;
                var matched = new List<string>();
                foreach (CatalogMod mod in catalog.Categories
                    .SelectMany(c => c.Groups)
                    .SelectMany(g => g.Mods)
                    .SelectMany(FlattenCatalogMods))
                {
                    if (!mod.Enabled || mod.SelectionContainer) continue;
                    // Only an entry that installs or changes something can be selected.
                    bool hasWork = mod.AllPackages().Any() || mod.Actions.Count > 0 || mod.AffectsPackages;
                    if (!hasWork) continue;
                    CatalogLoc loc = CatalogData.PickLoc(mod.Locs, lang);
                    if (ids.Contains(mod.Id) || names.Contains(loc?.Name ?? mod.Id)) matched.Add(mod.Id);
                }
                Logger.Info("Command-line install: preset " + file + " resolved to " + matched.Count
                    + " of " + entries.Count + " entries");
                if (matched.Count == 0)
                { CliError("Preset matched no mods of the current catalog: " + file); return null; }
                return matched;
            }
            catch (Exception ex)
            {
                Logger.Error("Preset parse failed: " + file, ex);
                CliError("Preset file could not be read: " + file);
                return null;
            }
        }

        // The same flattening the interface uses, reduced to what preset resolution needs.
        private static IEnumerable<CatalogMod> FlattenCatalogMods(CatalogMod mod)
        {
            yield return mod;
            foreach (CatalogMod child in mod.Children)
                foreach (CatalogMod next in FlattenCatalogMods(child))
                    yield return next;
        }
    }
}
