using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;
using WpfUi = Wpf.Ui.Controls;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Switches the whole application between the dark and light palettes by building an
    /// override resource pack for the chosen accent and mode and merging it as the last
    /// dictionary, so every DynamicResource binding follows the switch.
    /// </summary>
    public static class ThemeService
    {
        public const string AccentBlue = "Blue";
        public const string AccentRed = "Red";
        public const string AccentGreen = "Green";
        public const string AccentOrange = "Orange";
        /// <summary>The Windows accent colour.</summary>
        public const string AccentSystem = "System";
        public const string DefaultAccent = AccentOrange;

        /// <summary>
        /// Lookups ignore case. "System" is not in this table; SourceAccent handles it separately.
        /// </summary>
        private static readonly Dictionary<string, string> Palette = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [AccentBlue] = "#2E67C8",
            [AccentRed] = "#AB4C32",
            [AccentGreen] = "#348838",
            [AccentOrange] = "#BE7A17",
        };

        /// <summary>
        /// The override pack currently merged on top of the palette, or null while none is.
        /// Kept so the next switch can replace it.
        /// </summary>
        private static ResourceDictionary _overrides;

        /// <summary>
        /// Keyed by accent colour and theme, so each pair runs ApplyAccentColor only once per
        /// session.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> AccentSets =
            new Dictionary<string, Dictionary<string, object>>();

        public static string AccentChoice { get; set; } = DefaultAccent;

        public static bool IsDark { get; private set; } = true;

        /// <summary>
        /// A null or unknown choice falls back to the default Orange.
        /// </summary>
        public static Color ColorOf(string choice)
            => (Color)ColorConverter.ConvertFromString(
                choice != null && Palette.TryGetValue(choice, out string hex) ? hex : Palette[DefaultAccent]);

        /// <summary>The colour the next switch will apply.</summary>
        public static Color AccentColor => SourceAccent;

        /// <summary>The chosen accent; with the system choice, the Windows accent made readable.</summary>
        private static Color SourceAccent
        {
            get
            {
                // Any choice other than System goes through ColorOf, including unknown names.
                if (!AccentSystem.Equals(AccentChoice, StringComparison.OrdinalIgnoreCase))
                {
                    return ColorOf(AccentChoice);
                }

                try
                {
                    return Readable(ApplicationAccentColorManager.GetColorizationColor());
                }
                catch (Exception exc)
                {
                    Logger.Error("Cannot read the Windows accent color", exc);
                    // If the Windows accent cannot be read, the result is Orange, not the previous
                    // colour.
                    return ColorOf(AccentOrange);
                }
            }
        }

        /// <summary>
        /// A colour whose luminance lies outside 18 % to 62 % is scaled until it lands on the
        /// nearer bound. Colours already inside pass through unchanged.
        /// </summary>
        private static Color Readable(Color color)
        {
            // Weighted luminance from 0 to 1. For example, (20,20,20) gives 0.078, the factor
            // becomes 0.18/0.078 ≈ 2.3, and the colour scales to (46,46,46). White gives 1.0, and
            // 0.62 scales it to (158,158,158).
            double luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
            if (luminance >= 0.18 && luminance <= 0.62)
            {
                return color;
            }

            // Pure black has zero luminance and keeps a factor of 1, which avoids dividing by
            // zero; it stays black. A channel that clamps at 255 can leave the result short of the
            // bound.
            double factor = luminance <= 0 ? 1 : (luminance < 0.18 ? 0.18 : 0.62) / luminance;
            return Color.FromRgb(Clamp(color.R * factor), Clamp(color.G * factor), Clamp(color.B * factor));
        }

        private static byte Clamp(double value)
            => (byte)Math.Max(0, Math.Min(255, Math.Round(value)));

        /// <summary>
        /// Applies the chosen palette to the running application and refreshes the WPF-UI
        /// theme. Colours come from a pack this function builds itself and merges as the
        /// last dictionary.
        /// </summary>
        public static void Apply(bool dark)
        {
            // Set first, because ApplyAccentPair reads IsDark while it builds the pack.
            IsDark = dark;
            // Read once, so every resource in this pass uses the same colour even with the System
            // choice.
            Color accent = SourceAccent;
            ApplicationTheme theme = dark ? ApplicationTheme.Dark : ApplicationTheme.Light;

            // Every accent resource ApplyAccentColor writes, captured once per accent and theme.
            Dictionary<string, object> accentSet = AccentResources(accent, theme);

            // A fresh pack each time, so keys set for the other mode do not carry over.
            var pack = new ResourceDictionary();
            foreach (var entry in accentSet)
            {
                pack[entry.Key] = entry.Value;
            }

            // The accent set goes in first, so the steps below overwrite or remove keys it also
            // holds.
            ApplyTextTint(pack, dark);
            ApplyAccentPair(pack, accent, accentSet);
            ApplyMessageBars(pack, dark);
            Publish(pack);
            ApplicationThemeManager.Apply(theme, WpfUi.WindowBackdropType.None, false);
            // Raised on the calling thread, after both the pack and the WPF-UI theme are in place.
            Applied?.Invoke();
        }

        /// <summary>Raised after the application dictionary has switched; listeners refresh theme-dependent state.</summary>
        public static event Action Applied;

        /// <summary>
        /// The accent resource set for one (accent, theme) pair. ApplicationAccentColorManager
        /// writes its resources into the app dictionary itself, so its own entries are
        /// captured before and after, the delta stored, and whatever it added or changed is
        /// removed from the app dictionary right away.
        /// </summary>
        private static Dictionary<string, object> AccentResources(Color accent, ApplicationTheme theme)
        {
            // For example, "#FF2E67C8/Dark": the colour as #AARRGGBB plus the theme.
            string key = accent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + theme;
            if (AccentSets.TryGetValue(key, out Dictionary<string, object> cached))
            {
                // A cached set does not call ApplyAccentColor, so the top-level SystemAccentColor
                // has to be restored by hand.
                KeepTopLevelAccent(cached);
                return cached;
            }

            ResourceDictionary app = Application.Current.Resources;
            // Only the application dictionary's own string-keyed entries are compared; merged
            // dictionaries are not.
            Dictionary<string, object> before = OwnEntries(app);
            ApplicationAccentColorManager.Apply(accent, theme, false);
            Dictionary<string, object> after = OwnEntries(app);

            var delta = new Dictionary<string, object>();
            foreach (var entry in after)
            {
                // Both new keys and changed values belong to the set.
                if (!before.TryGetValue(entry.Key, out object old) || !Equals(old, entry.Value))
                {
                    delta[entry.Key] = entry.Value;
                }
            }

            // SystemAccentColor is carried by the set and also stays in the app dictionary.
            if (app.Contains("SystemAccentColor"))
            {
                // Always stored, even when unchanged, so a cached set can restore it later.
                delta["SystemAccentColor"] = app["SystemAccentColor"];
            }

            foreach (string accentKey in delta.Keys)
            {
                if (accentKey != "SystemAccentColor")
                {
                    // Own entries of the application dictionary take precedence over merged
                    // dictionaries. Removing them lets the pack's copies apply. SystemAccentColor
                    // stays top-level, which is why KeepTopLevelAccent exists.
                    app.Remove(accentKey);
                }
            }

            AccentSets[key] = delta;
            return delta;
        }

        /// <summary>
        /// Keeps the application-level SystemAccentColor matching a cached accent set, which
        /// is reused without calling ApplyAccentColor again.
        /// </summary>
        private static void KeepTopLevelAccent(Dictionary<string, object> accentSet)
        {
            if (!accentSet.TryGetValue("SystemAccentColor", out object accent))
            {
                return;
            }

            ResourceDictionary app = Application.Current.Resources;
            // Writes only when the value differs, to avoid a needless write.
            if (app.Contains("SystemAccentColor") && Equals(app["SystemAccentColor"], accent))
            {
                return;
            }

            app["SystemAccentColor"] = accent;
        }

        private static Dictionary<string, object> OwnEntries(ResourceDictionary resources)
        {
            var values = new Dictionary<string, object>();
            foreach (System.Collections.DictionaryEntry entry in resources)
            {
                // Non-string keys, such as type-keyed styles, are left out.
                if (entry.Key is string key)
                {
                    values[key] = entry.Value;
                }
            }

            return values;
        }

        /// <summary>
        /// Puts the override pack in the last slot of the application's merged dictionaries:
        /// replaced in place when the previous pack is already last, otherwise the previous
        /// one is removed and the new one appended.
        /// </summary>
        private static void Publish(ResourceDictionary pack)
        {
            System.Collections.ObjectModel.Collection<ResourceDictionary> merged = Application.Current.Resources.MergedDictionaries;
            // If the previous pack is no longer merged, its index is -1 and the new pack is simply
            // appended.
            int at = _overrides == null ? -1 : merged.IndexOf(_overrides);
            // Among merged dictionaries, the last one wins lookups. If something was merged after
            // the old pack, the new pack is moved to the end instead of being replaced in place.
            if (at >= 0 && at == merged.Count - 1)
            {
                merged[at] = pack;
            }
            else
            {
                if (at >= 0)
                {
                    merged.RemoveAt(at);
                }

                merged.Add(pack);
            }

            _overrides = pack;
        }

        /// <summary>
        /// Brand, highlight and menu keys move with the accent. The pair colours come from the
        /// accent set that ApplyAccentColor just wrote.
        /// </summary>
        private static void ApplyAccentPair(ResourceDictionary pack, Color accent, Dictionary<string, object> accentSet)
        {
            Color primary = ReadAccent(accentSet, "SystemAccentColorPrimary");
            Color secondary = ReadAccent(accentSet, "SystemAccentColorSecondary");
            SetColorAndBrush(pack, "CalvomexAccent", primary);
            SetColorAndBrush(pack, "CalvomexAccentHover", secondary);
            SetColorAndBrush(pack, "CalvomexBrand", accent);
            // Moves 12 % toward white, truncating. For example, #BE7A17 becomes (197,137,50).
            SetColorAndBrush(pack, "CalvomexBrandLight", Lighten(accent, 0.12));
            SetColorAndBrush(pack, "CalvomexElevated", IsDark ? Color.FromRgb(0x2D, 0x2D, 0x2D) : Color.FromRgb(0xFA, 0xFA, 0xFA));
            SetColorAndBrush(pack, "CalvomexDisabledInk", IsDark ? Color.FromRgb(0x9E, 0x9E, 0x9E) : Color.FromRgb(0xC1, 0xC1, 0xC1));
            SetColorAndBrush(pack, "CalvomexDisabledFill", IsDark ? Color.FromRgb(0x2A, 0x2A, 0x2A) : Color.FromRgb(0xFA, 0xFA, 0xFA));
            SetColorAndBrush(pack, "CalvomexMenuDisabledInk", IsDark ? Color.FromRgb(0x6E, 0x6E, 0x6E) : Color.FromRgb(0xC1, 0xC1, 0xC1));
            ApplyMenuHighlights(pack, primary);
            // Translucent, so the row content beneath shows through. Only the brush opacity is
            // set; the colour's own alpha is left alone.
            SetTintBrush(pack, "CalvomexRowHoverBrush", accent, 0.28);
            SetTintBrush(pack, "CalvomexRowHoverSoftBrush", accent, 0.12);
            ScrollBarAutoHide.Reapply();
        }

        /// <summary>
        /// Fixed warning, error and quiet tones per mode.
        /// </summary>
        private static void ApplyMessageBars(ResourceDictionary pack, bool dark)
        {
            if (dark)
            {
                SetBrush(pack, "CalvomexWarnBarBrush", 42, 33, 19);
                SetBrush(pack, "CalvomexWarnBarBorderBrush", 92, 74, 33);
                SetBrush(pack, "CalvomexWarnBarInkBrush", 224, 198, 138);
                SetBrush(pack, "CalvomexErrorBarBrush", 43, 22, 24);
                SetBrush(pack, "CalvomexErrorBarBorderBrush", 94, 44, 48);
                SetBrush(pack, "CalvomexErrorBarInkBrush", 224, 180, 182);
                SetBrush(pack, "CalvomexErrorBarDismissBrush", 168, 121, 123);
                SetBrush(pack, "CalvomexQuietInkBrush", 132, 132, 132);
                SetBrush(pack, "CalvomexQuietMetaBrush", 154, 154, 154);
                SetBrush(pack, "CalvomexQuietChipBrush", 188, 188, 188);
                return;
            }

            SetBrush(pack, "CalvomexWarnBarBrush", 253, 246, 231);
            SetBrush(pack, "CalvomexWarnBarBorderBrush", 240, 214, 154);
            SetBrush(pack, "CalvomexWarnBarInkBrush", 117, 83, 12);
            SetBrush(pack, "CalvomexErrorBarBrush", 253, 240, 240);
            SetBrush(pack, "CalvomexErrorBarBorderBrush", 240, 196, 198);
            SetBrush(pack, "CalvomexErrorBarInkBrush", 125, 43, 46);
            SetBrush(pack, "CalvomexErrorBarDismissBrush", 163, 119, 122);
            SetBrush(pack, "CalvomexQuietInkBrush", 95, 95, 95);
            SetBrush(pack, "CalvomexQuietMetaBrush", 118, 118, 118);
            SetBrush(pack, "CalvomexQuietChipBrush", 118, 118, 118);
        }

        /// <summary>Frozen opaque brush read by the warning and error bars.</summary>
        private static void SetBrush(ResourceDictionary pack, string key, byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            pack[key] = brush;
        }

        /// <summary>
        /// Menu rows tint with the given accent, the selected row one step deeper than
        /// the hover.
        /// </summary>
        private static void ApplyMenuHighlights(ResourceDictionary resources, Color accent)
        {
            // Rising opacities of 0.22, 0.42 and 0.55 give hover, selected and selected-hover
            // rows.
            SetTintBrush(resources, "CalvomexMenuHoverBrush", accent, 0.22);
            SetTintBrush(resources, "CalvomexMenuSelectedBrush", accent, 0.42);
            SetTintBrush(resources, "CalvomexMenuSelectedHoverBrush", accent, 0.55);
        }

        /// <summary>
        /// The colour under the key in the accent set, else in the application resources,
        /// else the current accent colour.
        /// </summary>
        private static Color ReadAccent(Dictionary<string, object> accentSet, string key)
        {
            try
            {
                if (accentSet.TryGetValue(key, out object captured) && captured is Color tracked)
                {
                    return tracked;
                }

                // The indexer also searches merged dictionaries, including the previous pack.
                if (Application.Current.Resources[key] is Color color)
                {
                    return color;
                }
            }
            catch (Exception exc)
            {
                Logger.Error("Failed to read accent resource " + key, exc);
            }

            // AccentColor reads SourceAccent again, so with the System choice Windows is queried
            // again.
            return AccentColor;
        }

        private static readonly string[] DarkDrops =
        {
            "ControlStrokeColorDefault", "ControlStrokeColorDefaultBrush"
        };

        /// <summary>
        /// Keys dropped from the pack in light mode; in dark mode the text levels are pinned
        /// to fixed inks instead.
        /// </summary>
        private static readonly string[] LightDrops =
        {
            "TextFillColorPrimary", "TextFillColorPrimaryBrush",
            "TextFillColorSecondary", "TextFillColorSecondaryBrush",
            "TextOnAccentFillColorDisabled", "TextOnAccentFillColorDisabledBrush"
        };

        private static void ApplyTextTint(ResourceDictionary pack, bool dark)
        {
            // Each mode removes the keys that the other mode pins, so that those keys fall back to
            // the values beneath the pack.
            string[] drops = dark ? DarkDrops : LightDrops;
            foreach (string key in drops)
            {
                pack.Remove(key);
            }

            if (dark)
            {
                SetColorAndBrush(pack, "TextFillColorPrimary", Color.FromRgb(0xE1, 0xE0, 0xD9));
                SetColorAndBrush(pack, "TextFillColorSecondary", Color.FromRgb(0x84, 0x84, 0x84));
                SetColorAndBrush(pack, "TextOnAccentFillColorDisabled", Color.FromRgb(0x9E, 0x9E, 0x9E));
                return;
            }

            SetColorAndBrush(pack, "ControlStrokeColorDefault", Color.FromRgb(0xAD, 0xAD, 0xAD));
        }

        private static Color Lighten(Color color, double amount)
            => Color.FromRgb(
                (byte)(color.R + ((255 - color.R) * amount)),
                (byte)(color.G + ((255 - color.G) * amount)),
                (byte)(color.B + ((255 - color.B) * amount)));

        private static void SetColorAndBrush(ResourceDictionary resources, string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush cannot change later and can be shared across threads.
            brush.Freeze();

            // The colour goes under the key and the brush under key + "Brush", matching the WPF-UI
            // naming pairs.
            resources[key] = color;
            resources[key + "Brush"] = brush;
        }

        private static void SetTintBrush(ResourceDictionary resources, string key, Color color, double opacity)
        {
            var brush = new SolidColorBrush(color) { Opacity = opacity };
            brush.Freeze();
            resources[key] = brush;
        }
    }
}
