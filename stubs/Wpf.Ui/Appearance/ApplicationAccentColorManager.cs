// Stands in for the WPF-UI package (not served here): only the members the program calls.
using System;
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance
{
    /// <summary>Writes the accent colours and brushes into the application resources.</summary>
    public static class ApplicationAccentColorManager
    {
        /// <summary>The Windows (DWM) colorization colour.</summary>
        public static Color GetColorizationColor() => SystemParameters.WindowGlassColor;

        /// <summary>
        /// Sets SystemAccentColor to <paramref name="systemAccent"/> and derives the primary and
        /// secondary shades from it: lighter for the dark theme, darker for the light theme (the
        /// brightest channel moves by 0.05 and 0.10). They go straight into the application's own
        /// resources, as colours and as SystemAccentColorPrimaryBrush / AccentFillColorDefaultBrush.
        /// <paramref name="systemGlassColor"/> is accepted for the callers' signature and not used.
        /// </summary>
        public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool systemGlassColor = false)
        {
            double step = applicationTheme == ApplicationTheme.Dark ? 0.05 : -0.05;
            Color primary = ShiftValue(systemAccent, step);
            Color secondary = ShiftValue(systemAccent, step * 2);

            var resources = Application.Current.Resources;
            resources["SystemAccentColor"] = systemAccent;
            resources["SystemAccentColorPrimary"] = primary;
            resources["SystemAccentColorSecondary"] = secondary;
            resources["SystemAccentColorPrimaryBrush"] = Frozen(primary);
            resources["AccentFillColorDefaultBrush"] = Frozen(primary);
        }

        // Scales the colour so its brightest channel (HSV value) moves by delta, within 0..1.
        private static Color ShiftValue(Color color, double delta)
        {
            double value = Math.Max(color.R, Math.Max(color.G, color.B)) / 255.0;
            if (value <= 0) return color;
            double factor = Math.Max(0, Math.Min(1, value + delta)) / value;
            return Color.FromArgb(color.A, Scale(color.R, factor), Scale(color.G, factor), Scale(color.B, factor));
        }

        private static byte Scale(byte channel, double factor) => (byte)Math.Min(255, Math.Round(channel * factor));

        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
