/*
 * Handles the title bar's popups and the resize grip. Each of the presets and new-mods toggles has
 * a Pressed and Released handler that share two flags with its popup's Closed handler. A press
 * arms the flags, a popup closing during the press records it, and the release then swallows the
 * click. This stops the click that closed a popup from toggling it open again. The setups list is
 * a separate popup placed beside the presets row by a custom callback, and its chevron shows which
 * side it opened on. The new-mods popup tells the mod list when its first removed entry has really
 * been on screen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;
using Calvomex.ModManager.Views.Pages;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Only a Normal window can be resized from the grip. Handing the press to Windows' own
        /// sizing loop gives native resizing without extra code here.
        /// </summary>
        private void OnResizeGripMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            // WM_NCLBUTTONDOWN on HTBOTTOMRIGHT
            SendMessage(new WindowInteropHelper(this).Handle, 0x00A1, (IntPtr)17, IntPtr.Zero);
            e.Handled = true;
        }
        private void OnPresetsPopupClosed(object sender, EventArgs e)
        {
            // Records whether this close happened during a press on the toggle. It also closes the
            // setups list, which is a popup of its own and would otherwise stay open.
            _presetsClosedDuringPress = _presetsPressSeen;
            SetupsPopup.IsOpen = false;
        }
        private void OnSetupsRowClick(object sender, RoutedEventArgs e)
        {
            SetupsPopup.IsOpen = !SetupsPopup.IsOpen;
        }

        private CustomPopupPlacement[] PlaceSetupsList(Size popupSize, Size targetSize, Point offset)
        {
            // targetSize may not be in the row's layout units, so scale is their ratio and every
            // offset is multiplied by it. For example, a 200-wide row with a 300-wide target gives
            // scale 1.5 and a gap of 22.5.
            double scale = SetupsRow.ActualWidth > 0 ? targetSize.Width / SetupsRow.ActualWidth : 1.0;
            double gap = 15 * scale;
            // The first placement puts the list to the right of the row, overlapping it by 2 and
            // raised by the gap. The second puts it to the left with a 14-unit space.
            return new[]
            {
                new CustomPopupPlacement(new Point(targetSize.Width - 2 * scale, -gap),
                    PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point(-popupSize.Width - 14 * scale, -gap),
                    PopupPrimaryAxis.Horizontal),
            };
        }

        // Decided fresh on every open from where the list actually landed.
        private void OnSetupsListOpened(object sender, EventArgs e)
        {
            // Compares the screen x of the list with that of the row, so the chevron follows
            // whichever placement was used.
            bool listOnTheLeft = SetupsPopup.Child.PointToScreen(new Point(0, 0)).X < SetupsRow.PointToScreen(new Point(0, 0)).X;
            SetupsChevron.Text = listOnTheLeft ? "\uE76B" : "\uE76C";
        }

        private void OnNewModsPopupClosed(object sender, EventArgs e)
        {
            // Closing the box also marks the removed entries it showed as seen.
            _newModsClosedDuringPress = _newModsPressSeen;
            (DataContext as MainViewModel)?.Mods?.MarkShownRemovedSeen();
        }
        private void OnNewModsPopupOpened(object sender, EventArgs e)
        {
            // Deferred to Loaded priority so the list's item containers exist and have positions
            // when the check runs.
            Dispatcher.BeginInvoke(new Action(CheckGoneInSight), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        private void OnNewModsScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            CheckGoneInSight();
        }

        // Counts the first of these lists' remaining changed mods "seen" only once it
        // is really on screen - opening the box and scrolling within it both have to
        // ask the same question.
        private void CheckGoneInSight()
        {
            if (!NewModsPopup.IsOpen || !GoneList.IsVisible || GoneList.Items.Count == 0)
            {
                return;
            }
            // The first row's container may not be generated yet, and then nothing is marked.
            if (GoneList.ItemContainerGenerator.ContainerFromIndex(0) is not FrameworkElement first)
            {
                return;
            }
            var top = first.TranslatePoint(new Point(0, 0), NewModsScroll).Y;
            // The row counts as shown only when it lies fully inside the viewport, with 1 unit of
            // tolerance for rounding. For example, with a 300 viewport a row at 280 that is 20
            // tall passes, since 300 ≤ 301.
            if (top >= 0 && top + first.ActualHeight <= NewModsScroll.ViewportHeight + 1)
            {
                (DataContext as MainViewModel)?.Mods?.NoteRemovedShown();
            }
        }

        private void OnNewModsTogglePressed(object sender, MouseButtonEventArgs e)
        {
            _newModsPressSeen = true;
            _newModsClosedDuringPress = false;
        }

        private void OnNewModsToggleReleased(object sender, MouseButtonEventArgs e)
        {
            // Swallows a release that had no matching press on the toggle, or one during which the
            // popup closed. Both flags are cleared either way, ready for the next press.
            bool shouldSwallow = !_newModsPressSeen || _newModsClosedDuringPress;
            _newModsPressSeen = false;
            _newModsClosedDuringPress = false;
            if (!shouldSwallow)
            {
                return;
            }
            // The toggle may have captured the mouse on press. Marking the release handled skips
            // its own release handling, so the capture is dropped here.
            if (NewModsToggle.IsMouseCaptured)
            {
                NewModsToggle.ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        private void OnPresetsTogglePressed(object sender, MouseButtonEventArgs e)
        {
            _presetsPressSeen = true;
            _presetsClosedDuringPress = false;
        }

        private void OnPresetsToggleReleased(object sender, MouseButtonEventArgs e)
        {
            bool shouldSwallow = !_presetsPressSeen || _presetsClosedDuringPress;
            _presetsPressSeen = false;
            _presetsClosedDuringPress = false;
            if (!shouldSwallow)
            {
                return;
            }
            if (PresetsToggle.IsMouseCaptured)
            {
                PresetsToggle.ReleaseMouseCapture();
            }
            e.Handled = true;
        }

        private void OnOpenPresetsRequested()
        {
            // Checks the presets toggle when the mod list asks; OnPresetMenuClick clears it again.
            PresetsToggle.IsChecked = true;
        }
        private void OnPresetsOpened(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel)
            {
                // The preset list is refreshed on every open, so it reflects presets saved since
                // the last open.
                viewModel.Mods.RefreshPresetsCommand.Execute(null);
            }
        }

        private void OnPresetMenuClick(object sender, RoutedEventArgs e)
        {
            PresetsToggle.IsChecked = false;
        }

        private void OnPickerContextMenu(object sender, ContextMenuEventArgs e)
        {
            // Walks from the clicked element up to the sender. If anything on the way has its own
            // ContextMenu, that menu is allowed to open; otherwise the event is handled and no
            // menu appears.
            for (DependencyObject hit = e.OriginalSource as DependencyObject;
                 hit != null && !ReferenceEquals(hit, sender);
                 hit = ParentOf(hit))
            {
                if (hit is FrameworkElement { ContextMenu: not null })
                {
                    return;
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Prefers the visual parent and uses the logical parent for non-visuals or when there is
        /// no visual parent.
        /// </summary>
        private static DependencyObject ParentOf(DependencyObject node)
        {
            if (node is Visual)
            {
                var visualParent = System.Windows.Media.VisualTreeHelper.GetParent(node);
                if (visualParent != null)
                {
                    return visualParent;
                }
            }
            return System.Windows.LogicalTreeHelper.GetParent(node);
        }
    }
}
