/*
 * Defines small data holders used by the install service, and writes the install record as an XML
 * document in the client folder. SaveManifest turns each manifest entry, keyed by mod id, into a
 * Mod element listing its files, restores, preserved files, shortcuts, own folders and kept files.
 * It then adds a Selections list of the chosen ids. The document goes to a temporary file first,
 * is flushed to disk, is swapped over or moved onto the final name, and is then marked hidden. Any
 * failure is logged and not thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Calvomex.ModManager.Hub;
using Calvomex.ModManager.Services.Catalog;
using SevenZipRead = SharpCompress.Archives.SevenZip;
using RarRead = SharpCompress.Archives.Rar;

namespace Calvomex.ModManager.Services
{
    public partial class InstallService
    {
        private class CustomItem
        {
            public string Source, Id;
            public string DirectTarget;
            public bool Extract;
        }

        public class CustomModInfo
        {
            public string RelativePath { get; set; }
            public string FullPath { get; set; }
            public long SizeBytes { get; set; }
        }

        private class ExtractState
        {
            public string StatusPrefix;
            public long Total;
            public long Done;
            public long LastDone;
            public int LastReport;
            public double Speed;
            /// <summary>
            /// LastTick starts at the tick count taken when the object is built, so the first
            /// measured interval runs from construction.
            /// </summary>
            public int LastTick = Environment.TickCount;
        }

        private class PreservedFile
        {
            public string Path { get; set; }
            public string OriginalAs { get; set; }
        }

        private class ManifestEntry
        {
            /// <summary>
            /// The collections start as empty lists so that SaveManifest can enumerate them without
            /// null checks.
            /// </summary>
            public List<string> Files { get; set; } = new List<string>();
            public string Package { get; set; }
            public List<ClientRestore> Restores { get; set; } = new List<ClientRestore>();
            public List<PreservedFile> Preserved { get; set; } = new List<PreservedFile>();
            public List<string> OwnFolders { get; set; } = new List<string>();
            public List<string> Shortcuts { get; set; } = new List<string>();
            /// <summary>
            /// SaveManifest does not read this property; the Bytes attribute it writes comes from
            /// MeasureEntry instead.
            /// </summary>
            public long Bytes { get; set; }
            public List<KeptFile> Keeps { get; set; } = new List<KeptFile>();
        }

        private class KeptFile
        {
            public string Path { get; set; }
            public bool Created { get; set; }
        }

        /// <summary>
        /// A null selectedIds is treated as empty. Empty and reserved ids are dropped, and
        /// duplicates are compared ignoring case, with the first spelling kept: ["A", "a", ""]
        /// writes a single Mod with Id "A".
        /// </summary>
        private static void SaveManifest(string clientPath, Dictionary<string, ManifestEntry> manifest,
            IEnumerable<string> selectedIds)
        {
            try
            {
                // Null strings from restores and preserved files are written as empty attributes,
                // because XAttribute rejects a null value.
                var doc = new XDocument(
                    new XElement("Installed",
                        new XAttribute("Game", "WoT"),
                        new XAttribute("Version", TryDetectVersion(clientPath) ?? string.Empty),
                        manifest.Select(pair => new XElement("Mod",
                            new XAttribute("Id", pair.Key),
                            new XAttribute("Package", pair.Value.Package),
                            new XAttribute("Bytes", MeasureEntry(clientPath, pair.Value)),
                            pair.Value.Files.Select(f => new XElement("File", f)),
                            pair.Value.Restores.Select(restore =>
                                new XElement("Restore",
                                    new XAttribute("Path", restore.Path ?? string.Empty),
                                    new XAttribute("Type", restore.Type ?? string.Empty),
                                    new XAttribute("Match", restore.Match ?? string.Empty),
                                    new XAttribute("Was", restore.Was ?? string.Empty),
                                    new XAttribute("Now", restore.Now ?? string.Empty),
                                    new XAttribute("Anchor", restore.Anchor ?? string.Empty))),
                            pair.Value.Preserved.Select(p => new XElement("Preserved",
                                new XAttribute("Path", p.Path ?? string.Empty),
                                new XAttribute("As", p.OriginalAs ?? string.Empty))),
                            pair.Value.Shortcuts.Select(s => new XElement("Shortcut", s)),
                            pair.Value.OwnFolders.Select(f => new XElement("OwnFolder", f)),
                            pair.Value.Keeps.Select(keep => new XElement("Keep",
                                new XAttribute("Created", keep.Created),
                                keep.Path)))),
                        new XElement("Selections",
                            (selectedIds ?? Enumerable.Empty<string>())
                                .Where(id => !string.IsNullOrEmpty(id) && !IsReservedId(id))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Select(id => new XElement("Mod", new XAttribute("Id", id))))));
                string path = Path.Combine(clientPath, ManifestFileName);
                // Writing to a side file means a crash mid-write leaves the existing manifest
                // untouched.
                string tmp = path + ".tmp";
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    doc.Save(stream);
                    // Flush(true) pushes operating-system buffers to disk before the swap, so the
                    // replacement carries the complete content.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    // A previous save leaves the manifest hidden, so the flag is cleared before
                    // File.Replace overwrites it. The null backup argument means no copy of the
                    // old file is kept.
                    ClearHiddenAttribute(path);
                    File.Replace(tmp, path, null);
                }
                else
                    File.Move(tmp, path);
                // By this point the manifest is already saved, so failing to hide it is only
                // logged.
                try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
                catch (Exception ex) { Logger.Info("Could not hide the manifest: " + ex.Message); }
                // This is reached only after the new file is in place; any earlier failure skips
                // it.
                InvalidateManifestCache();
            }
            catch (Exception ex)
            {
                // The error is swallowed, so a caller cannot tell that the save failed.
                Logger.Error("Failed to save install manifest", ex);
            }
        }
    }
}
