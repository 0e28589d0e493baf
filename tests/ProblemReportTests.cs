/*
 * Checks that BuildArchive packs the app logs, the config, the current selection and the client's
 * own logs into one zip. The zip also gets a report.txt describing the system and the client. The
 * session log stays open for writing during the build, so the service must read it while it is
 * shared. The archive path it returns is deleted in finally.
 */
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
            // notes.txt is not a log, so it must not appear in the archive.
            dir.File("notes.txt", "not a log");
            var config = dir.File("Calvomex.WoTModManager.config", "<AppConfig/>");
            var selection = new XDocument(new XElement("Preset", new XElement("Mod", new XAttribute("Id", "xvm"))));
            var client = dir.Client();
            dir.File("game/xvm.log", "xvm started");

            string archive;
            // The session log is open for writing while the report is built.
            using (new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                archive = ProblemReportService.BuildArchive(dir.Path, config, selection, client);

            try
            {
                using var zip = ZipFile.OpenRead(archive);
                // Entries are sorted ordinally, so the check does not depend on zip order. The
                // selection is stored as selection.wotpreset and client logs go under
                // client_logs/.
                Assert.Equal(new[] { "Calvomex.WoTModManager.1.log", "Calvomex.WoTModManager.config", "Calvomex.WoTModManager.log", "client_logs/xvm.log", "report.txt", "selection.wotpreset" },
                    zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal("session", Read(zip, "Calvomex.WoTModManager.log"));
                Assert.Equal("xvm started", Read(zip, "client_logs/xvm.log"));
                var report = Read(zip, "report.txt");
                Assert.StartsWith("OS: ", report);
                // The report names each client log and where it sits in the archive.
                Assert.Contains("xvm.log: in this report as client_logs/xvm.log", report);
                Assert.Contains("Active bin: 1.24.0.1", report);
            }
            finally { File.Delete(archive); }
        }

        private static string Read(ZipArchive zip, string entry)
        {
            using var reader = new StreamReader(zip.GetEntry(entry).Open());
            return reader.ReadToEnd();
        }
    }
}
