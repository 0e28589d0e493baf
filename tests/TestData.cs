using Microsoft.Win32;

// One test at a time: Mono has crashed (SIGSEGV) when tests loaded the program's types on several
// threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calvomex.ModManager.Tests
{
    /// <summary>
    /// Points the program's data folder (the DataDir registry value ConfigurationService reads) at a
    /// fresh temp folder, and hands out temp folders that are removed afterwards.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cmx-" + Guid.NewGuid().ToString("N"));

        // pack: URIs (LocalizationService names its strings so) parse once WPF has registered the scheme;
        // under Mono there is no WPF to do it.
        static TempDir()
        {
            if (!UriParser.IsKnownScheme("pack")) UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        public TempDir() { Directory.CreateDirectory(Path); }

        public string File(string relative, string text)
        {
            var full = System.IO.Path.Combine(Path, relative);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }

        // A game folder of the stub catalog's version, as the clients page recognizes one.
        public string Client(string name = "game")
        {
            File(name + "/WorldOfTanks.exe", "");
            File(name + "/version.xml", "<version.xml><version> v." + StubCatalog.Version + " #1180</version></version.xml>");
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch { }
        }

        public static TempDir AsDataDirectory()
        {
            var dir = new TempDir();
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Calvomex\WoTModManager"))
            {
                key.SetValue("DataDir", dir.Path);
                key.Flush();
            }
            return dir;
        }
    }

    /// <summary>stubs/catalog, found upwards from the test's output folder, and served from a copy.</summary>
    public static class StubCatalog
    {
        public const string Version = "1.24.0.1";

        public static readonly string Folder = Find(AppDomain.CurrentDomain.BaseDirectory);

        private static string Find(string from) =>
            Directory.Exists(Path.Combine(from, "stubs", "catalog")) ? Path.Combine(from, "stubs", "catalog") : Find(Path.GetDirectoryName(from.TrimEnd('/', '\\')));

        // The catalog copied to <data>/server, so a test can change it, and named in brand.override.xml at the
        // address given (the copy itself when none); gives the copy's folder for Version.
        public static string Serve(TempDir data, string address = null)
        {
            var server = Path.Combine(data.Path, "server");
            foreach (var file in Directory.GetFiles(Folder, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(server, file.Substring(Folder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            var root = Path.Combine(server, "root.xml");
            File.WriteAllText(root, File.ReadAllText(root).Replace("http://127.0.0.1:8080", address ?? server));
            Brand.LoadOverrides(data.File("brand.override.xml", "<BrandOverride><RootConfigUrl>" + (address != null ? address + "/root.xml" : root) + "</RootConfigUrl></BrandOverride>"));
            return Path.Combine(server, Version);
        }
    }

    [CollectionDefinition("data folder", DisableParallelization = true)]
    public class DataFolderCollection { }
}
