// Stands in for the WPF-UI package (not served here): only the members the program uses.
using System.Windows;

namespace Wpf.Ui.Controls
{
    /// <summary>A button with an accent (Primary) look; the style lives in ControlsDictionary.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty =
            DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
                new PropertyMetadata(ControlAppearance.Secondary));

        public ControlAppearance Appearance
        {
            get => (ControlAppearance)GetValue(AppearanceProperty);
            set => SetValue(AppearanceProperty, value);
        }
    }
}
