/*
 * Runs the window's close path and closes the title-bar popups when a click lands outside them.
 * When a close is requested, OnClosingSavePlacement first refuses while the mod list reports an
 * install in progress. It then hides the window to the tray if that option is on and a tray icon
 * can be made. Next it asks ConfirmDiscardingSelection about an unsaved selection and checks the
 * busy state again, since an install may have started while the question was open. Last, it writes
 * the window state and normal-size bounds to the configuration. CloseWithoutAsking sets a flag
 * that skips both the tray hide and the question. The outside-click helpers walk visual and
 * logical parents, so content inside a popup counts as part of that popup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Makes later closes skip both the tray hide and the unsaved-selection question; the close
        /// path itself never clears this flag.
        /// </summary>
        internal void CloseWithoutAsking()
        {
            _closeWithoutAsking = true;
        }

        /// <summary>
        /// The order of the checks matters: busy, tray, question, busy again, then save. Any branch
        /// that sets e.Cancel returns before the placement is written.
        /// </summary>
        private void OnClosingSavePlacement(object sender, CancelEventArgs e)
        {
            // Checked before anything else, so a busy window is neither hidden to the tray nor
            // asked about its selection.
            if (DataContext is MainViewModel busyModel && busyModel.Mods.IsBusy)
            {
                e.Cancel = true;
                Logger.Info("Close blocked: installation in progress");
                return;
            }
            // Only a plain close hides to the tray. The tray menu's Exit sets _exitRequested, so
            // Exit really quits even with MinimizeToTray on.
            if (!_exitRequested && !_closeWithoutAsking && _configuration.Config.Options.MinimizeToTray)
            {
                e.Cancel = true;
                Hide();
                if (EnsureTrayIcon())
                {
                    Logger.Info("Window hidden to tray");
                    return;
                }
                // No notification area could be found, so the window comes back and the cancel is
                // withdrawn; the close then carries on as if the tray option were off.
                Show();
                e.Cancel = false;
            }
            if (!_closeWithoutAsking && !ConfirmDiscardingSelection())
            {
                e.Cancel = true;
                // A refused close also drops any pending Exit request, so the next plain close
                // goes back to hiding in the tray.
                _exitRequested = false;
                return;
            }
            if (DataContext is MainViewModel lateModel && lateModel.Mods.IsBusy)
            {
                // ConfirmDiscardingSelection can block for seconds while the question
                // is open, and an installation started inside that window would
                // otherwise be hidden or closed under the user.
                e.Cancel = true;
                _exitRequested = false;
                Logger.Info("Close blocked: an install started while the question was open");
                return;
            }
            try
            {
                var options = _configuration.Config.Options;
                // While minimized, WindowState cannot tell whether the window was maximized, so
                // the state recorded before minimizing decides. For example, maximize, minimize,
                // then close saves IsMaximized as true.
                options.IsMaximized = WindowState == WindowState.Minimized
                    ? _stateBeforeMinimize == WindowState.Maximized
                    : WindowState == WindowState.Maximized;
                // RestoreBounds is the pre-maximize rect.
                if (WindowState == WindowState.Normal)
                {
                    // In Normal state the live properties are the window's real rectangle.
                    options.Left = Left;
                    options.Top = Top;
                    options.Width = Width;
                    options.Height = Height;
                }
                else
                {
                    // Maximized or minimized windows report their Normal-state rectangle here, so
                    // the next start restores down to that size.
                    var r = RestoreBounds;
                    options.Left = r.Left;
                    options.Top = r.Top;
                    options.Width = r.Width;
                    options.Height = r.Height;
                }
                _configuration.Save();
            }
            catch (Exception ex)
            {
                // A failed save is only logged, so it can never stop the window from closing.
                Logger.Error("Failed to persist window placement", ex);
            }
        }

        /// <summary>
        /// Lists at most ten ids in parentheses and adds ", ..." when there are more. For example,
        /// twelve ids give "(a, b, ..., j, ...)"; null or an empty list gives the empty string.
        /// </summary>
        private static string IdList(List<string> ids) => ids == null || ids.Count == 0
            ? string.Empty
            : " (" + string.Join(", ", ids.Take(10)) + (ids.Count > 10 ? ", ..." : string.Empty) + ")";

        /// <summary>
        /// Returns true when the close may go on. A true result comes from nothing being unsaved, a
        /// Yes answer, or any exception along the way.
        /// </summary>
        private bool ConfirmDiscardingSelection()
        {
            try
            {
                var mods = (DataContext as MainViewModel)?.Mods;
                var changes = mods?.DescribeUnsavedSelection();
                if (changes == null)
                {
                    // No view model, or nothing unsaved reported, means there is nothing to ask
                    // about.
                    return true;
                }
                // Same situation as minimizing: asking for a decision on a window
                // that is not on screen is a prompt nobody can answer.
                if (!IsVisible)
                {
                    try
                    {
                        // The window can be hidden in the tray at this point, for example after
                        // Exit from the tray menu. Showing it first gives the dialog a visible
                        // owner.
                        RestoreFromTray();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Could not bring the window back before asking about the selection", ex);
                    }
                }
                Logger.Info("Close with an unsaved selection: " + changes.Added.Count
                    + " never installed" + IdList(changes.Added) + ", "
                    + changes.Dropped.Count + " unticked but still installed" + IdList(changes.Dropped));
                // Each text is looked up as a resource and falls back to built-in English when the
                // key is not found.
                string removedTitle = TryFindResource("Mods.CloseUnsavedTitle") as string ?? "Your selection is not installed";
                string message;
                // The three messages cover picks and untickings together, picks only, and
                // otherwise untickings only.
                if (changes.Added.Count > 0 && changes.Dropped.Count > 0)
                {
                    message = string.Format(
                        TryFindResource("Mods.CloseUnsavedBoth") as string
                        ?? "You picked {0} mod(s) that are not installed yet, and unticked {1} that are still in the game.\n\nNothing is saved and nothing in the game changes until you install. Close the app now and both are lost.\n\nClose anyway?",
                        changes.Added.Count, changes.Dropped.Count);
                }
                else if (changes.Added.Count > 0)
                {
                    message = string.Format(
                        TryFindResource("Mods.CloseUnsavedPicked") as string
                        ?? "You picked {0} mod(s) that are not installed yet.\n\nA selection is only saved when you install it. Close the app now and these picks are gone, and nothing in the game changes.\n\nClose anyway?",
                        changes.Added.Count);
                }
                else
                {
                    message = string.Format(
                        TryFindResource("Mods.CloseUnsavedRemoved") as string
                        ?? "You unticked {0} installed mod(s), and they are still in the game.\n\nMods are only removed when you install. Close the app now and they stay exactly where they are.\n\nClose anyway?",
                        changes.Dropped.Count);
                }
                // Any answer other than Yes keeps the app open and the selection on screen,
                // including dismissing the dialog.
                if (AppDialog.Show(message, removedTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, this) != MessageBoxResult.Yes)
                {
                    Logger.Info("Close cancelled - the selection stays on screen");
                    return false;
                }
                // Each list is written to the log on its own, so it is clear which changes were
                // lost and which mods remain installed.
                if (changes.Added.Count > 0)
                {
                    Logger.Block("Closed without installing, these picks were discarded:", changes.Added);
                }
                if (changes.Dropped.Count > 0)
                {
                    Logger.Block("Closed without installing, these stay installed:", changes.Dropped);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Never trap the user inside the app over a confirmation check.
                Logger.Error("Unsaved-selection check failed", ex);
                return true;
            }
        }

        /// <summary>
        /// Unlike Math.Clamp, NaN maps to min. For example, Clamp(NaN, 800, 1920) is 800 and
        /// Clamp(2500, 800, 1920) is 1920. min is tested before max.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (double.IsNaN(value))
            {
                return min;
            }
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        /// <summary>
        /// Climbs from the clicked entry through logical parents, falling back to visual parents,
        /// until it reaches the ContextMenu that holds the entry, then closes it. Nothing happens
        /// if no ContextMenu is found.
        /// </summary>
        private void OnPresetMenuEntryClick(object sender, RoutedEventArgs e)
        {
            var start = sender as FrameworkElement;
            while (start != null)
            {
                if (start is ContextMenu menu)
                {
                    menu.IsOpen = false;
                    return;
                }
                start = start.Parent as FrameworkElement
                        ?? System.Windows.Media.VisualTreeHelper.GetParent(start) as FrameworkElement;
            }
        }

        private void OnPresetItemClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores clicks on anything other than a ComboBoxItem whose data is a preset entry.
            if ((sender as ComboBoxItem)?.DataContext is not ModsViewModel.PresetEntry preset)
            {
                return;
            }
            var mods = (DataContext as MainViewModel)?.Mods;
            if (mods == null)
            {
                return;
            }
            mods.ApplyPresetByName(preset.Name);
        }

        /// <summary>
        /// As a Preview handler it sees every click before the clicked control does. While the
        /// guided tour is open, no popup is closed this way.
        /// </summary>
        private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var clicked = e.OriginalSource as DependencyObject;
            if (IsGuidedTourOpen)
            {
                return;
            }
            // Inside the setups list counts as the control too - the list is a
            // separate popup, so it has to be exempt from the outside-click check
            // below or choosing a setup would close the control out from under it.
            bool onSetups = IsInside(clicked, SetupsPopup.Child);
            if (!onSetups)
            {
                // The presets popup is closed only when the click is also outside the setups list;
                // the new-mods popup below is always checked.
                CloseMenuOnOutsideClick(PresetsPopup, PresetsToggle, clicked);
            }
            CloseMenuOnOutsideClick(NewModsPopup, NewModsToggle, clicked);
        }

        /// <summary>
        /// Leaves the popup open when the click lands in its content, on the popup itself, or on
        /// its owning toggle. The toggle case leaves that click to the toggle's own handling
        /// instead of closing the popup here.
        /// </summary>
        private static void CloseMenuOnOutsideClick(Popup menu, DependencyObject owner, DependencyObject clicked)
        {
            if (menu == null || !menu.IsOpen)
            {
                return;
            }
            if (IsInside(clicked, menu.Child) || IsInside(clicked, menu)
                || (owner != null && IsInside(clicked, owner)))
            {
                return;
            }
            menu.IsOpen = false;
        }

        /// <summary>
        /// Uses the visual parent for Visual and Visual3D nodes and otherwise, or when there is no
        /// visual parent, the logical parent. The logical step is what lets the walk leave popup
        /// content, whose visual tree ends at its own root, and reach the Popup. It returns false
        /// when root is null.
        /// </summary>
        private static bool IsInside(DependencyObject node, DependencyObject root)
        {
            while (node != null)
            {
                if (ReferenceEquals(node, root))
                {
                    return true;
                }
                var parent = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node) : null;
                node = parent ?? System.Windows.LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

    }
}
