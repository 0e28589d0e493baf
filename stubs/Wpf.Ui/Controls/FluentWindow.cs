// Stands in for the WPF-UI package (not served here): only the members the program uses.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls
{
    /// <summary>A window on the theme's background that can draw its own title bar.</summary>
    public class FluentWindow : Window
    {
        public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
            DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
                new PropertyMetadata(false, OnExtendsContentIntoTitleBarChanged));

        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        }

        /// <summary>When true, the system caption goes away and the content fills the whole window; the edges still resize.</summary>
        public bool ExtendsContentIntoTitleBar
        {
            get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
            set => SetValue(ExtendsContentIntoTitleBarProperty, value);
        }

        private static void OnExtendsContentIntoTitleBarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WindowChrome.SetWindowChrome((Window)d, (bool)e.NewValue
                ? new WindowChrome
                {
                    CaptionHeight = 0,
                    GlassFrameThickness = new Thickness(0),
                    ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                    UseAeroCaptionButtons = false,
                }
                : null);
        }
    }
}
