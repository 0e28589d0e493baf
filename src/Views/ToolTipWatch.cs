using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Closes a tooltip the moment the pointer leaves the control it belongs to. The tooltips follow
    /// the pointer and let clicks through (App), so one left open would sit over whatever is next.
    /// </summary>
    internal static class ToolTipWatch
    {
        public static void Start()
        {
            EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.MouseLeaveEvent,
                new MouseEventHandler(OnMouseLeave));
        }

        private static void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is FrameworkElement owner && owner.ToolTip is ToolTip tip && tip.IsOpen)
                tip.IsOpen = false;
        }
    }
}
