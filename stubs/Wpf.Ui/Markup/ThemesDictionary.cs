// Stands in for the WPF-UI package (not served here): only the members the program uses.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup
{
    /// <summary>
    /// The theme's base colours and brushes, light or dark; merged into the application
    /// resources (ApplicationThemeManager.Apply swaps it for the other theme).
    /// </summary>
    public class ThemesDictionary : ResourceDictionary
    {
        // Colour key (null when only the brush exists), brush key, light value, dark value.
        private static readonly (string Color, string Brush, uint Light, uint Dark)[] Palette =
        {
            ("ApplicationBackgroundColor", "ApplicationBackgroundBrush", 0xFFF3F3F3, 0xFF202020),
            ("TextFillColorPrimary", "TextFillColorPrimaryBrush", 0xFF1B1B1B, 0xFFFFFFFF),
            ("TextFillColorSecondary", "TextFillColorSecondaryBrush", 0xFF5F5F5F, 0xFFC8C8C8),
            ("TextOnAccentFillColorPrimary", "TextOnAccentFillColorPrimaryBrush", 0xFFFFFFFF, 0xFF000000),
            ("TextOnAccentFillColorDisabled", "TextOnAccentFillColorDisabledBrush", 0xFFFFFFFF, 0xFF878787),
            ("ControlFillColorDefault", "ControlFillColorDefaultBrush", 0xFFFFFFFF, 0xFF2D2D2D),
            ("ControlStrokeColorDefault", "ControlStrokeColorDefaultBrush", 0xFFD0D0D0, 0xFF3A3A3A),
            ("CardBackgroundFillColorDefault", "CardBackgroundFillColorDefaultBrush", 0xFFFBFBFB, 0xFF2B2B2B),
            (null, "ControlElevationBorderBrush", 0xFFCCCCCC, 0xFF404040),
        };

        private ApplicationTheme _theme;

        public ThemesDictionary()
        {
            Theme = ApplicationTheme.Light;
        }

        public ApplicationTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                foreach (var entry in Palette)
                {
                    uint argb = value == ApplicationTheme.Dark ? entry.Dark : entry.Light;
                    var color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
                    var brush = new SolidColorBrush(color);
                    brush.Freeze();
                    if (entry.Color != null) this[entry.Color] = color;
                    this[entry.Brush] = brush;
                }
            }
        }
    }
}
