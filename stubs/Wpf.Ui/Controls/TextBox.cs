// Stands in for the WPF-UI package (not served here): only the members the program uses.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// A text box that shows a placeholder while empty and has a clear button in its template
    /// (the template lives in ControlsDictionary).
    /// </summary>
    public class TextBox : System.Windows.Controls.TextBox
    {
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
                new PropertyMetadata(string.Empty));

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("ClearButton") is ButtonBase clear)
            {
                clear.Click += (s, e) => Clear();
            }
        }
    }
}
