// Stands in for the WPF-UI package (not served here): only the members the program uses.
namespace Wpf.Ui.Appearance
{
    /// <summary>The light or dark palette of the application.</summary>
    public enum ApplicationTheme
    {
        Light,
        Dark,
    }
}
