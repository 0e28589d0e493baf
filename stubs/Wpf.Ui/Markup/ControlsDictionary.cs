// Stands in for the WPF-UI package (not served here): only the members the program uses.
using System;
using System.Windows;

namespace Wpf.Ui.Markup
{
    /// <summary>The styles of the stub's controls (Resources/Controls.xaml), for the application resources.</summary>
    public class ControlsDictionary : ResourceDictionary
    {
        public ControlsDictionary()
        {
            Source = new Uri("pack://application:,,,/Wpf.Ui;component/Resources/Controls.xaml", UriKind.Absolute);
        }
    }
}
