using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Switches the interface language by swapping one merged ResourceDictionary in the
    /// application's resources. Apply needs a running Application, since it reads
    /// Application.Current.Resources.
    /// </summary>
    public static class LocalizationService
    {
        /// <summary>
        /// This dictionary is always merged first under every language, so it has to hold every key
        /// the views use.
        /// </summary>
        private static readonly Uri EnglishSource = new Uri("pack://application:,,,/Resources/Strings/Strings.en.xaml");

        // Short code, culture code and native name of every language the app knows, in the picker's order.
        private static readonly (string, string, string)[] KnownLanguages =
        {
            ("en", "en-US", "English"),
            ("pl", "pl-PL", "Polski"),
            ("pt", "pt-BR", "Português"),
            ("es", "es-ES", "Español"),
            ("it", "it-IT", "Italiano"),
            ("jp", "ja-JP", "日本語"),
            ("fr", "fr-FR", "Français"),
            ("ru", "ru-RU", "Русский"),
            ("de", "de-DE", "Deutsch"),
            ("ko", "ko-KR", "한국어"),
            ("cn", "zh-CN", "中文(简体)"),
            ("cz", "cs-CZ", "Čeština"),
            ("ua", "uk-UA", "Українська"),
            ("nl", "nl-NL", "Nederlands"),
            ("hu", "hu-HU", "Magyar"),
            ("tr", "tr-TR", "Türkçe"),
        };

        /// <summary>Raised after a language was applied, so views with hard-coded texts can refresh them.</summary>
        public static event Action LanguageChanged;

        /// <summary>Languages that have a translation in the app itself, in the picker's order.</summary>
        public static IReadOnlyList<LanguageOption> Languages { get; } = BuildLanguageList();

        /// <summary>Currently applied language code, e.g. "en-US".</summary>
        public static string CurrentCode { get; private set; } = "en-US";

        /// <summary>
        /// The dictionary this service put into the application's resources. It is replaced in
        /// place on the next Apply, so its position among the other merged dictionaries stays the
        /// same. Held as object so this class also loads where WPF is absent (the tests, under Mono).
        /// </summary>
        private static object _activeDictionary;
        private static CultureInfo _windowsUiCulture;

        public static string LanguagesDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");

        /// <summary>The culture of the current language, for formatting dates and times.</summary>
        public static CultureInfo CurrentCulture
        {
            get
            {
                try
                {
                    // GetCultureInfo throws for a code it does not know, and invariant formatting
                    // is used then.
                    return CultureInfo.GetCultureInfo(CurrentCode);
                }
                catch
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }

        /// <summary>A long date in the current language, without the day name.</summary>
        public static string LongDate(DateTime value)
        {
            CultureInfo culture = CurrentCulture;
            try
            {
                // Drops the day name together with one neighbouring comma, so "dddd, MMMM d, yyyy"
                // becomes "MMMM d, yyyy". A pattern the edit leaves invalid falls back to the full
                // "D" form.
                string pattern = System.Text.RegularExpressions.Regex.Replace(culture.DateTimeFormat.LongDatePattern, @"(,\s*)?dddd(\s*,)?", "").Trim();
                return value.ToString(pattern, culture);
            }
            catch
            {
                return value.ToString("D", culture);
            }
        }

        /// <summary>A long time in the current language's format.</summary>
        public static string LongTime(DateTime value)
        {
            return value.ToString("T", CurrentCulture);
        }

        /// <summary>Records the visual Windows language, kept apart from the current (translated) culture.</summary>
        public static void RememberWindowsLanguage(CultureInfo culture)
        {
            if (culture != null)
                _windowsUiCulture = culture;
        }

        /// <summary>The visual Windows language - the remembered one, or the installed UI culture.</summary>
        public static CultureInfo WindowsLanguage => _windowsUiCulture ?? CultureInfo.InstalledUICulture;

        /// <summary>Shows the common dialog with the current thread's UI culture set to the Windows language.</summary>
        public static bool? ShowInWindowsLanguage(this CommonDialog dialog, Window owner = null)
        {
            // The previous UI culture is put back in the finally block, so the thread returns to
            // the app's language even when ShowDialog throws.
            Thread thread = Thread.CurrentThread;
            CultureInfo before = thread.CurrentUICulture;
            try
            {
                thread.CurrentUICulture = WindowsLanguage;
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
            finally
            {
                thread.CurrentUICulture = before;
            }
        }

        /// <summary>The language to start the app in on its first run - the one the installer was set to, or Windows's own.</summary>
        public static string PickForFirstRun(string installerLanguage)
        {
            // Only languages in Languages can match, so an installer code without a translation,
            // or null, falls through to the Windows language.
            LanguageOption fromInstaller = Languages.FirstOrDefault(option => string.Equals(option.ShortCode, installerLanguage, StringComparison.OrdinalIgnoreCase));
            if (fromInstaller == null)
                return PickForWindows();

            Logger.Info("First run: starting in " + fromInstaller.DisplayName + ", picked in the installer (" + fromInstaller.ShortCode + ")");
            return fromInstaller.Code;
        }

        /// <summary>The language to start the app in on its first run - the one Windows is set to, or English.</summary>
        public static string PickForWindows()
        {
            try
            {
                // For example, a Windows UI culture of cs-CZ gives "cs", which the switch maps to
                // the app's "cz".
                string windows = (_windowsUiCulture ?? CultureInfo.InstalledUICulture).TwoLetterISOLanguageName.ToLowerInvariant();
                // The app's short codes differ from the Windows ISO codes for these languages.
                switch (windows)
                {
                    case "cs": windows = "cz"; break;
                    case "uk": windows = "ua"; break;
                    case "ja": windows = "jp"; break;
                    case "zh": windows = "cn"; break;
                }
                LanguageOption language = Languages.FirstOrDefault(option => string.Equals(option.ShortCode, windows, StringComparison.OrdinalIgnoreCase));
                if (language == null)
                {
                    Logger.Info("First run: Windows is " + windows + ", which the app has no translation for - starting in English");
                    return "en-US";
                }

                Logger.Info("First run: starting in " + language.DisplayName + " to match Windows (" + windows + ")");
                return language.Code;
            }
            catch (Exception exception)
            {
                Logger.Warn("Could not read the Windows language: " + exception.Message);
                return "en-US";
            }
        }

        /// <summary>
        /// This runs once, when the type is first used, so translation files added later only
        /// appear after a restart. English comes first in KnownLanguages, so Languages[0] is always
        /// English, and Apply falls back on that.
        /// </summary>
        private static IReadOnlyList<LanguageOption> BuildLanguageList()
        {
            List<LanguageOption> list = new List<LanguageOption>();
            foreach ((string shortCode, string code, string displayName) in KnownLanguages)
            {
                if (shortCode == "en" || HasTranslation(shortCode))
                    list.Add(new LanguageOption(code, displayName, shortCode));
            }
            return list;
        }

        private static bool HasTranslation(string shortCode)
        {
            return File.Exists(Path.Combine(LanguagesDirectory, shortCode + ".yml"))
                   || FindEmbeddedName(shortCode) != null;
        }

        private static string FindEmbeddedName(string shortCode)
        {
            // Matches any resource name ending in ".Languages.jp.yml" (for "jp"), whatever the
            // namespace prefix. The first match wins.
            string suffix = ".Languages." + shortCode + ".yml";
            foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
            return null;
        }

        /// <summary>
        /// Codes not in the table fall back to their first segment, so "sv-SE" gives "sv", and null
        /// gives "en".
        /// </summary>
        public static string ShortCodeFor(string cultureCode)
        {
            foreach ((string shortCode, string code, string _) in KnownLanguages)
            {
                if (code == cultureCode)
                    return shortCode;
            }

            string[] parts = (cultureCode ?? "en").Split('-');
            return parts[0].ToLowerInvariant();
        }

        public static void Apply(string languageCode)
        {
            // An unknown or null code falls back to English.
            LanguageOption language = Languages.FirstOrDefault(l => l.Code == languageCode) ?? Languages[0];
            // First cannot throw here, because every entry in Languages was built from
            // KnownLanguages.
            string short2 = KnownLanguages.First(k => k.Item2 == language.Code).Item1;

            var newDict = new ResourceDictionary();
            // Always merge English first; later merged entries win, so missing keys fall back to English.
            newDict.MergedDictionaries.Add(new ResourceDictionary { Source = EnglishSource });

            // English needs no file, because the pack resource above already holds it. When no
            // translation loads, English is shown alone.
            if (short2 != "en")
            {
                ResourceDictionary external = TryLoadLanguageFile(short2);
                if (external != null)
                    newDict.MergedDictionaries.Add(external);
            }

            Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
            // If the old dictionary was removed from the resources by other code, the new one is
            // appended instead.
            if (_activeDictionary != null)
            {
                int idx = merged.IndexOf((ResourceDictionary)_activeDictionary);
                if (idx >= 0)
                    merged[idx] = newDict;
                else
                    merged.Add(newDict);
            }
            else
            {
                merged.Add(newDict);
            }

            _activeDictionary = newDict;
            // The code is set before the event, so handlers already read the new language.
            CurrentCode = language.Code;
            LanguageChanged?.Invoke();
        }

        // A translation is looked for on disk first, so one can be fixed or added without an app update - the app's own is only the fallback.
        private static ResourceDictionary TryLoadLanguageFile(string shortCode)
        {
            string filePath = Path.Combine(LanguagesDirectory, shortCode + ".yml");
            try
            {
                if (File.Exists(filePath))
                {
                    Logger.Info("Translation taken from disk instead of the app: " + filePath);
                    // A file that fails to read is logged, and the embedded copy is tried after
                    // it.
                    return ParseYaml(File.ReadAllLines(filePath, Encoding.UTF8));
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to load language file: " + filePath, exception);
            }

            string embedded = FindEmbeddedName(shortCode);
            if (embedded == null)
                return null;

            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(embedded))
                {
                    if (stream == null)
                        return null;
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return ParseYaml(ReadLines(reader));
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Failed to load the embedded translation: " + embedded, exception);
                return null;
            }
        }

        private static IEnumerable<string> ReadLines(StreamReader reader)
        {
            var lines = new List<string>();
            string line;
            while ((line = reader.ReadLine()) != null)
                lines.Add(line);
            return lines;
        }

        /// <summary>One flat <c>Key: Value</c> per line. Comment lines, blank lines and lines without a key are skipped.</summary>
        private static ResourceDictionary ParseYaml(IEnumerable<string> lines)
        {
            var dictionary = new ResourceDictionary();
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#"))
                    continue;

                int colon = raw.IndexOf(':');
                // Only the first colon separates the key, so "Title: Mods: all" stores "Mods: all"
                // under "Title". A colon in the first position means an empty key, and the line is
                // skipped.
                if (colon <= 0)
                    continue;

                string key = raw.Substring(0, colon).Trim();
                if (key.Length == 0)
                    continue;

                string value = raw.Substring(colon + 1);
                // Only one space after the colon is dropped. Further spaces and any quotes stay in
                // the text.
                if (value.StartsWith(" "))
                    value = value.Substring(1);

                // A literal backslash-n becomes a line break. When a key appears twice, the later
                // line wins.
                dictionary[key] = value.Replace("\\n", "\n");
            }
            return dictionary;
        }
    }

    /// <summary>One language the interface can be shown in, as the language picker lists it.</summary>
    public class LanguageOption
    {
        public LanguageOption(string code, string displayName, string shortCode)
        {
            Code = code;
            DisplayName = displayName;
            ShortCode = shortCode;
        }

        /// <summary>Culture code, e.g. "pl-PL".</summary>
        public string Code { get; }
        public string DisplayName { get; }
        /// <summary>The app's own short code, e.g. "pl", "cz", "jp".</summary>
        public string ShortCode { get; }

        public override string ToString() => DisplayName;
    }
}
