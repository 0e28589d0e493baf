// Stands in for the WPF-UI package (not served here): only the members the program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    /// <summary>Shows a <see cref="SymbolRegular"/> icon as a Segoe MDL2 Assets glyph.</summary>
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty =
            DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
                new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

        public SymbolIcon()
        {
            FontFamily = new FontFamily("Segoe MDL2 Assets");
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        private static string Glyph(SymbolRegular symbol) => symbol == SymbolRegular.Document24 ? "\uE8A5" : string.Empty;
    }
}
