// Stands in for the WPF-UI package (not served here): only the members the program calls.
using System.Windows;
using Wpf.Ui.Controls;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance
{
    /// <summary>Switches the application's theme dictionary between light and dark.</summary>
    public static class ApplicationThemeManager
    {
        /// <summary>
        /// Replaces the ThemesDictionary among the application's merged dictionaries with one for
        /// <paramref name="theme"/>, in the same slot (first slot when there was none). The stub
        /// draws no backdrop, so <paramref name="backgroundEffect"/> is not used.
        /// </summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect = WindowBackdropType.None, bool updateAccent = true)
        {
            var merged = Application.Current.Resources.MergedDictionaries;
            var themes = new ThemesDictionary { Theme = theme };
            int at = 0;
            while (at < merged.Count && !(merged[at] is ThemesDictionary)) at++;
            if (at < merged.Count) merged[at] = themes;
            else merged.Insert(0, themes);

            if (updateAccent)
            {
                ApplicationAccentColorManager.Apply(ApplicationAccentColorManager.GetColorizationColor(), theme, false);
            }
        }
    }
}
