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

    [CollectionDefinition("data folder", DisableParallelization = true)]
    public class DataFolderCollection { }
}
