/*
 * Checks how the first-run language is chosen. An installer language written to the current user's
 * registry key wins when a translation exists for it. Otherwise the remembered Windows culture is
 * tried, and English is the last resort. Each test writes the registry value, asserts through
 * LocalizationService and ConfigurationService.InstallerLanguage, and deletes the value in finally
 * so the next test starts without it.
 */
using System.Globalization;
using Calvomex.ModManager.Services;
using Microsoft.Win32;

namespace Calvomex.ModManager.Tests
{
    /// <summary>The program embeds Languages/pl.yml; Languages/ua.yml lies beside the tests, as a translation may lie beside the program.</summary>
    [Collection("data folder")]
    public class LanguageTests
    {
        // WPF's Application registers the pack: scheme at start; LocalizationService's English source needs it.
        static LanguageTests()
        {
            // Registering only when the scheme is unknown avoids an error when it has already been
            // registered.
            if (!UriParser.IsKnownScheme("pack")) UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
        }

        /// <summary>
        /// Null removes the value, and false means no error if it is absent. Flush writes the key
        /// out before the service under test reads it.
        /// </summary>
        private static void SetInstallerLanguage(string code)
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Calvomex\WoTModManager");
            if (code == null) key.DeleteValue("InstallerLanguage", false);
            else key.SetValue("InstallerLanguage", code);
            key.Flush();
        }

        [Fact]
        public void FirstRunStartsInTheInstallerLanguage()
        {
            SetInstallerLanguage("PL");
            try
            {
                // English comes first, then the embedded Polish, then the Ukrainian file found
                // beside the tests.
                Assert.Equal(new[] { "en-US", "pl-PL", "uk-UA" }, LocalizationService.Languages.Select(l => l.Code));
                // The upper-case two-letter installer code "PL" still maps to the full culture
                // pl-PL.
                Assert.Equal("pl-PL", LocalizationService.PickForFirstRun(ConfigurationService.InstallerLanguage));
            }
            finally { SetInstallerLanguage(null); }
        }

        [Fact]
        public void AnInstallerLanguageWithoutTranslationGivesWayToWindows()
        {
            // "de" has no translation, so the Windows language decides: uk-UA is translated and
            // taken, while cs-CZ is not, which leads to en-US.
            SetInstallerLanguage("de");
            try
            {
                LocalizationService.RememberWindowsLanguage(new CultureInfo("uk-UA"));
                Assert.Equal("uk-UA", LocalizationService.PickForFirstRun(ConfigurationService.InstallerLanguage));
                LocalizationService.RememberWindowsLanguage(new CultureInfo("cs-CZ"));
                Assert.Equal("en-US", LocalizationService.PickForFirstRun(ConfigurationService.InstallerLanguage));
            }
            finally { SetInstallerLanguage(null); }
        }
    }
}
