using System.Windows;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Set on the mods page while the keyboard cursor walks the list. It is inherited, so a row
    /// can hold back its pointer highlight meanwhile.
    /// </summary>
    public static class KeyboardCursor
    {
        public static readonly DependencyProperty ActiveProperty =
            DependencyProperty.RegisterAttached("Active", typeof(bool), typeof(KeyboardCursor),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        public static bool GetActive(DependencyObject element) =>
            (bool)element.GetValue(ActiveProperty);

        public static void SetActive(DependencyObject element, bool value) =>
            element.SetValue(ActiveProperty, value);
    }
}
