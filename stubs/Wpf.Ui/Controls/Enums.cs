// Stands in for the WPF-UI package (not served here): only the values the program uses.
namespace Wpf.Ui.Controls
{
    /// <summary>Look of a <see cref="Button"/>.</summary>
    public enum ControlAppearance
    {
        Secondary,
        Primary,
    }

    /// <summary>Window backdrop; the stub draws none.</summary>
    public enum WindowBackdropType
    {
        None,
    }

    /// <summary>Icons shown by <see cref="SymbolIcon"/>.</summary>
    public enum SymbolRegular
    {
        Empty,
        Document24,
    }
}
