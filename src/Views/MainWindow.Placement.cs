/*
 * Fits the saved window rectangle onto the current desktop. The size is clamped to the virtual
 * screen, and the window is then either kept where it was, pulled fully inside the screen, or
 * centred on the primary work area when less than half of it would be visible.
 */
using System.Windows;
using System.Windows.Interop;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow
    {
        private void FitToDesktop()
        {
            if (_savedPlacement == Rect.Empty)
            {
                return;
            }
            var virtualScreen = new Rect(
                SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            double width = Clamp(_savedPlacement.Width, MinWidth, virtualScreen.Width);
            double height = Clamp(_savedPlacement.Height, MinHeight, virtualScreen.Height);
            var candidate = new Rect(_savedPlacement.Left, _savedPlacement.Top, width, height);
            Width = width;
            Height = height;
            var visible = Rect.Intersect(candidate, virtualScreen);
            // For example, a saved 1000×800 window at Left 2500 on a 1920×1080 virtual screen has
            // no overlap, so it is centred. A window half off the edge with an exactly equal area
            // visible is kept.
            if (visible == Rect.Empty || visible.Width * visible.Height < candidate.Width * candidate.Height / 2)
            {
                var work = SystemParameters.WorkArea;
                Left = work.Left + (work.Width - width) / 2;
                Top = work.Top + (work.Height - height) / 2;
            }
            else
            {
                // Keeps an acceptable rectangle but moves it so no edge hangs outside the virtual
                // screen.
                Left = Clamp(candidate.Left, virtualScreen.Left, virtualScreen.Right - width);
                Top = Clamp(candidate.Top, virtualScreen.Top, virtualScreen.Bottom - height);
            }
        }
    }
}
