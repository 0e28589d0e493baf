using System.IO.Compression;
using System.Xml.Linq;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Tests
{
    public class ProblemReportTests
    {
        [Fact]
        public void ArchiveHoldsTheLogsTheSettingsAndTheSelection()
        {
            using var dir = new TempDir();
            var log = dir.File("Calvomex.WoTModManager.log", "session");
            dir.File("Calvomex.WoTModManager.1.log", "before");
            dir.File("notes.txt", "not a log");
            var config = dir.File("Calvomex.WoTModManager.config", "<AppConfig/>");
            var selection = new XDocument(new XElement("Preset", new XElement("Mod", new XAttribute("Id", "xvm"))));

            string archive;
            // The session log is open for writing while the report is built.
            using (new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                archive = ProblemReportService.BuildArchive(dir.Path, config, selection);

            try
            {
                using var zip = ZipFile.OpenRead(archive);
                Assert.Equal(new[] { "Calvomex.WoTModManager.1.log", "Calvomex.WoTModManager.config", "Calvomex.WoTModManager.log", "selection.wotpreset" },
                    zip.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
                using var reader = new StreamReader(zip.GetEntry("Calvomex.WoTModManager.log").Open());
                Assert.Equal("session", reader.ReadToEnd());
            }
            finally { File.Delete(archive); }
        }
    }
}
