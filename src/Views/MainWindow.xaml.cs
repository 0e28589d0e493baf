/*
 * Runs the guided tour, an overlay placed over RootLayout that moves through named steps,
 * switching pages and opening previews. For each step it computes a highlight rectangle in the
 * overlay's coordinates. Starting is gated: OfferGuidedTourOnce marks startup as ready, and
 * QueueGuidedTour then posts one Background-priority attempt. That attempt starts the tour only
 * when the configuration has it pending with the welcome shown, and the window is visible, active,
 * not minimized and has no visible owned window. QueueGuidedTour also runs on activation,
 * visibility and state changes. StartGuidedTour records the page, focus, settings section and
 * authors state, and EndGuidedTour restores them and clears the pending flag.
 * OfferGuidedTourOnceAsync returns a task that completes true when the tour ends and false when
 * the window closes first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Diagnostics;
using Calvomex.ModManager.ViewModels;
using Calvomex.ModManager.Views.Pages;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using ListBox = System.Windows.Controls.ListBox;
using Visibility = System.Windows.Visibility;

namespace Calvomex.ModManager.Views
{
    public partial class MainWindow : FluentWindow
    {
        private GuidedTour _guidedTour;
        private bool _tourStartupReady;
        private bool _tourQueued;
        private bool _tourWindowClosed;
        /// <summary>
        /// Shared by every caller of OfferGuidedTourOnceAsync while a tour is awaited; cleared when
        /// it completes.
        /// </summary>
        private TaskCompletionSource<bool> _tourCompletion;
        private int _tourStep;
        private object _tourPreviousPage;
        private IInputElement _tourPreviousFocus;
        private bool _tourPresetsPreview;
        /// <summary>
        /// Holds the child's local IsHitTestVisible value, or UnsetValue when none was set, so the
        /// preview can restore it exactly.
        /// </summary>
        private object _tourPresetHitTest;
        private bool _tourPresetStaysOpen;
        /// <summary>
        /// Saved popup settings that the Presets step changes and CloseTourPresetPreview puts back.
        /// </summary>
        private double _tourPresetOffset;
        private string _tourSettingsSection;
        private ModsPage _tourModsPage;
        private string[] _tourSteps;
        private bool _tourAuthorsWereOpen;

        public bool IsGuidedTourOpen => _guidedTour?.IsOpen ?? false;

        private void InitializeGuidedTour()
        {
            _tourSteps = GuidedTourSteps();
            _guidedTour = new GuidedTour();
            // Spans both layout rows at z-index 200, so it sits above the title bar and the pages.
            Grid.SetRowSpan(_guidedTour, 2);
            Panel.SetZIndex(_guidedTour, 200);
            RootLayout.Children.Add(_guidedTour);
            _guidedTour.MoveRequested += MoveGuidedTour;
            _guidedTour.SkipRequested += () => EndGuidedTour("skipped");
            PreviewKeyDown += OnGuidedTourKeyDown;
            // Any of these events can be the one that finally meets the readiness conditions
            // checked in the queued callback.
            Activated += (_, _) => QueueGuidedTour();
            IsVisibleChanged += (_, _) => QueueGuidedTour();
            StateChanged += (_, _) => QueueGuidedTour();
            Closed += (_, _) =>
            {
                CloseTourPresetPreview();
                _tourModsPage?.ShowTourSelectionPreview(false);
                _guidedTour.HideTour();
                _tourWindowClosed = true;
                // Completes with false so anything awaiting the tour does not wait forever after
                // the window is gone.
                _tourCompletion?.TrySetResult(false);
                _tourCompletion = null;
            };
        }

        /// <summary>
        /// Nineteen steps by default. Unless AuthorsPlacement is "Off", "Authors" is inserted just
        /// before "Updates", at index 16, making twenty.
        /// </summary>
        private string[] GuidedTourSteps()
        {
            var steps = new List<string> { "Client", "ModsTab", "Mods", "Search", "Selected", "Remove",
                                           "Presets", "Bell", "Language", "Theme",
                                           "Reinstall", "Reset", "Undo", "Redo", "Expand", "Install",
                                           "Updates", "Settings", "Help" };
            if (_configuration.Config.Options.AuthorsPlacement != "Off")
            {
                steps.Insert(steps.IndexOf("Updates"), "Authors");
            }
            return steps.ToArray();
        }

        public void OfferGuidedTourOnce()
        {
            _tourStartupReady = true;
            QueueGuidedTour();
        }

        public Task<bool> OfferGuidedTourOnceAsync()
        {
            // A closed window gets false at once. A tour that is not due gets true at once,
            // without waiting.
            if (_tourWindowClosed)
            {
                return Task.FromResult(false);
            }
            if (_configuration.Config.Options.GuidedTourPending != true
                || !_configuration.Config.Options.GuidedTourWelcomeShown)
            {
                return Task.FromResult(true);
            }
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside
            // EndGuidedTour or the Closed handler.
            _tourCompletion ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            OfferGuidedTourOnce();
            return _tourCompletion.Task;
        }

        private void QueueGuidedTour()
        {
            // _tourQueued collapses several triggers into a single pending attempt.
            if (!_tourStartupReady || _tourQueued || IsGuidedTourOpen
                || _configuration.Config.Options.GuidedTourPending != true
                || !_configuration.Config.Options.GuidedTourWelcomeShown)
            {
                return;
            }
            _tourQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _tourQueued = false;
                if (IsVisible && IsActive && WindowState != WindowState.Minimized
                    && !OwnedWindows.Cast<Window>().Any(window => window.IsVisible))
                {
                    StartGuidedTour();
                }
            }));
        }

        public void StartGuidedTour()
        {
            // Never starts twice, without a main view model, or while an install is running.
            if (IsGuidedTourOpen || DataContext is not MainViewModel viewModel || viewModel.Mods.IsBusy)
            {
                return;
            }
            _tourPreviousPage = viewModel.CurrentViewModel;
            _tourPreviousFocus = Keyboard.FocusedElement;
            _tourSettingsSection = viewModel.Settings.SelectedSection;
            // Builds the mods page if it does not exist yet, because most steps locate controls
            // inside it.
            _tourModsPage = (ModsPage)PageFor(viewModel.Mods);
            _tourAuthorsWereOpen = viewModel.Mods.IsAuthorsDirectory;
            // Rebuilt so that a change to AuthorsPlacement since construction is reflected.
            _tourSteps = GuidedTourSteps();
            // Start from a closed, known state so the preset and language visuals
            // are neither half-open nor stale when the tour reopens later.
            PresetsToggle.IsChecked = false;
            NewModsToggle.IsChecked = false;
            LanguageBox.IsDropDownOpen = false;
            _tourStep = 0;
            Logger.Info("Guided tour started");
            ShowGuidedTourStep();
        }

        private void MoveGuidedTour(int direction)
        {
            if (!IsGuidedTourOpen)
            {
                return;
            }
            // Moving past the last step completes the tour; moving before the first step is
            // ignored.
            int next = _tourStep + direction;
            if (next >= _tourSteps.Length)
            {
                EndGuidedTour("completed");
                return;
            }
            if (next < 0)
            {
                return;
            }
            _tourStep = next;
            ShowGuidedTourStep();
        }

        private void ShowGuidedTourStep()
        {
            var viewModel = (MainViewModel)DataContext;
            var step = _tourSteps[_tourStep];
            // Each step first undoes the previous step's previews, then switches page, then forces
            // layout so the target has current bounds before it is measured.
            CloseTourPresetPreview();
            _tourModsPage.ShowTourSelectionPreview(false);
            // Updates and Help are sections of the settings page; every other step except Client
            // shows the mod list.
            if (step == "Updates" || step == "Help")
            {
                viewModel.Settings.SelectedSection = step;
                viewModel.CurrentViewModel = viewModel.Settings;
            }
            else if (step == "Client")
            {
                viewModel.CurrentViewModel = viewModel.Clients;
            }
            else
            {
                viewModel.ShowModList();
            }
            if (step == "Authors")
            {
                viewModel.Mods.ShowAuthorsDirectory();
            }
            else
            {
                viewModel.Mods.LeaveAuthorsDirectory();
            }
            RootLayout.UpdateLayout();
            var modsPage = _tourModsPage;
            if (step == "Selected" || step == "Remove")
            {
                modsPage.ShowTourSelectionPreview(true);
                RootLayout.UpdateLayout();
            }
            FrameworkElement target = null;
            string hintKey = null;
            switch (step)
            {
                case "Client":
                    target = TourCaption(TourClientsTab);
                    break;
                case "ModsTab":
                    target = TourCaption(TourModsTab);
                    break;
                case "Mods":
                    // The tour is a user tutorial, not a UI element inventory. Pointing
                    // at hidden support wrappers makes that tutorial visually dishonest.
                    var modList = (FrameworkElement)modsPage.FindName("ModList");
                    var visibleModBounds = TourBounds(modList);
                    // Uses the first row visible inside the list, or the whole list when none is
                    // found.
                    target = FirstTourModRow(modList, visibleModBounds) ?? modList;
                    break;
                case "Search":
                    target = SearchBox;
                    break;
                case "Remove":
                    target = (FrameworkElement)modsPage.FindName("SelectedPanel");
                    break;
                case "Selected":
                    target = (FrameworkElement)modsPage.FindName("SelectedPanel");
                    break;
                case "Presets":
                    target = TourGlyph(PresetsToggle, "Glyph");
                    break;
                case "Bell":
                    target = TourGlyph(NewModsToggle, "Glyph");
                    break;
                case "Language":
                    target = TourGlyph(LanguageBox, "Letters");
                    break;
                case "Theme":
                    target = (FrameworkElement)TourThemeButton.Content;
                    break;
                case "Reinstall":
                    target = (FrameworkElement)modsPage.FindName("ReinstallAllButton");
                    hintKey = "Mods.ReinstallHint";
                    break;
                case "Reset":
                    target = (FrameworkElement)modsPage.FindName("TourResetButton");
                    hintKey = "Mods.ResetHint";
                    break;
                case "Undo":
                    target = (FrameworkElement)modsPage.FindName("TourUndoButton");
                    hintKey = "Mods.UndoHint";
                    break;
                case "Redo":
                    target = (FrameworkElement)modsPage.FindName("TourRedoButton");
                    hintKey = "Mods.RedoHint";
                    break;
                case "Expand":
                    target = (FrameworkElement)modsPage.FindName("TourExpandButton");
                    break;
                case "Install":
                    target = (FrameworkElement)modsPage.FindName("MainActionButton");
                    break;
                case "Updates":
                    target = TourCaption(TourUpdatesTab);
                    break;
                case "Authors":
                    // With no Authors tab, the step points at the last rail entry. It is scrolled
                    // into view first, and the target is null if its container was not generated.
                    if (viewModel.Settings.ShowAuthorsTab)
                    {
                        target = TourCaption(AuthorsTab);
                    }
                    else
                    {
                        var railList = (ListBox)modsPage.FindName("RailList");
                        target = railList.ItemContainerGenerator
                            .ContainerFromIndex(railList.Items.Count - 1)
                            as FrameworkElement;
                        target?.BringIntoView();
                        RootLayout.UpdateLayout();
                        hintKey = "Tour.AuthorsRail.Body";
                    }
                    break;
                case "Settings":
                    target = TourCaption((System.Windows.Controls.Control)modsPage.FindName("TourSettingsButton"));
                    break;
                // Only "Help" reaches this case; it points at the settings page's launch button,
                // scrolled into view.
                default:
                    if (target == null)
                    {
                        target = (FrameworkElement)PageFor(viewModel.Settings).FindName("TourLaunchButton");
                        target.BringIntoView();
                        RootLayout.UpdateLayout();
                    }
                    break;
            }
            if (step == "Presets")
            {
                // The preview needs an open child, but a hit-testable child would make
                // its sliding cards clickable as real menu buttons during the tour.
                _tourPresetHitTest = PresetsPopup.Child.ReadLocalValue(UIElement.IsHitTestVisibleProperty);
                _tourPresetStaysOpen = PresetsPopup.StaysOpen;
                _tourPresetOffset = PresetsPopup.HorizontalOffset;
                _tourPresetsPreview = true;
                PresetsPopup.Child.IsHitTestVisible = false;
                PresetsPopup.StaysOpen = true;
                PresetsToggle.IsChecked = true;
                if (PresetsPopup.Child is FrameworkElement preview)
                {
                    preview.UpdateLayout();
                    // The transparent grid is wider than the button; WPF centres
                    // that width on the anchor. Shift the root back to keep the
                    // visible Presets menu spatially honest in the explanation.
                    PresetsPopup.HorizontalOffset = -Math.Max(0, preview.ActualWidth - PresetsToggle.ActualWidth);
                }
            }
            // The bounds are passed as a callback, so they are computed when the overlay asks for
            // them rather than at this point.
            _guidedTour.ShowStep(step, _tourStep, _tourSteps.Length, () =>
            {
                // The list fills the page, so the padded page corners would let the
                // spotlight cover empty space to the side of the row or the search box.
                var bounds = step == "Search" ? TourSearchBounds()
                    : step == "Mods" ? TourRowBounds(target)
                    : step == "Selected" || step == "Remove" ? TourSelectionBounds(target, step == "Remove")
                    : TourBounds(target);
                if (_tourPresetsPreview && PresetsPopup.IsOpen
                    && PresetsPopup.Child is FrameworkElement previewChild
                    && previewChild.IsVisible)
                {
                    // The open preview lives in its own popup window, so its screen corners are
                    // converted into overlay coordinates and added to the highlight.
                    bounds.Union(new Rect(
                        _guidedTour.PointFromScreen(previewChild.PointToScreen(new Point(0, 0))),
                        _guidedTour.PointFromScreen(previewChild.PointToScreen(new Point(
                            previewChild.ActualWidth, previewChild.ActualHeight)))));
                }
                return bounds;
            }, hintKey);
        }

        /// <summary>
        /// Depth-first in visual order, yielding only FrameworkElements while still descending
        /// through other nodes.
        /// </summary>
        private static IEnumerable<FrameworkElement> TourDescendants(DependencyObject parent)
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is FrameworkElement element)
                {
                    yield return element;
                }
                foreach (var descendant in TourDescendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Narrows a tab or button to its first ContentPresenter, the caption, falling back to the
        /// whole control.
        /// </summary>
        private static FrameworkElement TourCaption(System.Windows.Controls.Control control) =>
            TourDescendants(control).OfType<System.Windows.Controls.ContentPresenter>().FirstOrDefault()
                ?? (FrameworkElement)control;

        /// <summary>
        /// The first visible descendant with the given name, or the control itself when there is
        /// none.
        /// </summary>
        private static FrameworkElement TourGlyph(System.Windows.Controls.Control control, string name) =>
            TourDescendants(control).FirstOrDefault(element => element.Name == name && element.IsVisible) ?? control;

        private Rect TourRowBounds(FrameworkElement row)
        {
            // A DockPanel row is highlighted as the union of its children, with each toggle
            // narrowed to its glyph. Any other element uses its own bounds.
            if (row is not DockPanel dock)
            {
                return TourBounds(row);
            }
            var bounds = Rect.Empty;
            foreach (FrameworkElement child in dock.Children)
            {
                FrameworkElement part = child is ToggleButton toggle ? TourGlyph(toggle, "Glyph") : child;
                bounds.Union(TourBounds(part));
            }
            return bounds;
        }

        private Rect TourSearchBounds()
        {
            var bounds = Rect.Empty;
            // Covers only the box's text blocks and its text host, so the border and padding stay
            // out of the highlight.
            foreach (FrameworkElement element in TourDescendants(SearchBox)
                .Where(element => element is System.Windows.Controls.TextBlock
                    || element.Name == "PART_ContentHost"))
            {
                bounds.Union(TourBounds(element));
            }
            return bounds;
        }

        // Two real selections stack in this panel, so the rectangle is the panel
        // that contains whatever is visible rather than a wrapper around either
        // row. Only the part the current step is explaining is highlighted.
        private Rect TourSelectionBounds(FrameworkElement panel, bool buttonsOnly)
        {
            var viewport = TourBounds(panel);
            if (viewport.IsEmpty)
            {
                return Rect.Empty;
            }
            var bounds = Rect.Empty;
            string[] names = buttonsOnly
                ? new[] { "TourRemoveCategory", "TourRemoveMod", "TourExampleCategoryX",
                          "TourExampleModX" }
                : new[] { "TourSelectedHeader", "TourSelectedRow", "TourExampleHeader",
                          "TourExampleRow" };
            foreach (string name in names)
            {
                // For each name, takes the first visible match whose rectangle lies fully inside
                // the panel, so rows scrolled partly out of view are skipped.
                var found = TourDescendants(panel)
                    .Where(element => element.Name == name && element.IsVisible)
                    .Select(TourBounds)
                    .FirstOrDefault(rect => !rect.IsEmpty && viewport.Contains(rect));
                if (found.Width > 0 && found.Height > 0)
                {
                    bounds.Union(found);
                }
            }
            if (!bounds.IsEmpty)
            {
                return bounds;
            }
            // When nothing matched, falls back to the panel shrunk by 12 on every side; for
            // example, 300×200 becomes 276×176.
            viewport.Inflate(-12, -12);
            return viewport;
        }

        private Rect TourBounds(FrameworkElement element)
        {
            // A hidden or zero-sized element gives Rect.Empty, which adds nothing to a union.
            if (element == null || !element.IsVisible || element.ActualWidth <= 0
                || element.ActualHeight <= 0)
            {
                return Rect.Empty;
            }
            return element.TransformToVisual(_guidedTour)
                .TransformBounds(new Rect(element.RenderSize));
        }

        /// <summary>
        /// Returns the parent of the first visible RowCheck whose top-left corner lies inside the
        /// viewport, or the check itself when it has no FrameworkElement parent.
        /// </summary>
        private FrameworkElement FirstTourModRow(DependencyObject parent, Rect viewport)
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is CheckBox check && check.Name == "RowCheck" && check.IsVisible)
                {
                    var bounds = TourBounds(check);
                    if (!bounds.IsEmpty && viewport.Contains(bounds.TopLeft))
                    {
                        return check.Parent as FrameworkElement ?? check;
                    }
                }
                var nested = FirstTourModRow(child, viewport);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }

        private void CloseTourPresetPreview()
        {
            if (!_tourPresetsPreview)
            {
                return;
            }
            _tourPresetsPreview = false;
            PresetsToggle.IsChecked = false;
            // When no local value had been set before, the value is cleared instead of being set,
            // so styles and inheritance apply again.
            if (_tourPresetHitTest == DependencyProperty.UnsetValue)
            {
                PresetsPopup.Child.ClearValue(UIElement.IsHitTestVisibleProperty);
            }
            else
            {
                PresetsPopup.Child.SetValue(UIElement.IsHitTestVisibleProperty, _tourPresetHitTest);
            }
            PresetsPopup.StaysOpen = _tourPresetStaysOpen;
            PresetsPopup.HorizontalOffset = _tourPresetOffset;
        }

        private void EndGuidedTour(string outcome)
        {
            CloseTourPresetPreview();
            _tourModsPage?.ShowTourSelectionPreview(false);
            _guidedTour.HideTour();
            // Saved before the view is restored, so the tour is never offered again once it has
            // ended either way.
            _configuration.Config.Options.GuidedTourPending = false;
            _configuration.Save();
            if (DataContext is MainViewModel viewModel)
            {
                if (_tourAuthorsWereOpen)
                {
                    viewModel.Mods.ShowAuthorsDirectory();
                }
                else
                {
                    viewModel.Mods.LeaveAuthorsDirectory();
                }
                viewModel.Settings.SelectedSection = _tourSettingsSection;
                if (_tourPreviousPage != null)
                {
                    viewModel.CurrentViewModel = _tourPreviousPage;
                }
            }
            // Focus goes back to where it was only if that element is still visible and enabled;
            // otherwise it goes to the page host.
            if (_tourPreviousFocus is UIElement element && element.IsVisible && element.IsEnabled)
            {
                Keyboard.Focus(_tourPreviousFocus);
            }
            else
            {
                PageHost.Focus();
            }
            Logger.Info("Guided tour " + outcome);
            _tourCompletion?.TrySetResult(true);
            _tourCompletion = null;
        }

        /// <summary>
        /// While the tour is open it consumes every key except Escape, Left and Right, which it
        /// acts on itself. Plain Tab, Enter and Space, Shift+Tab and Alt+F4 are passed through;
        /// Alt+F4 arrives as a system key.
        /// </summary>
        private void OnGuidedTourKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsGuidedTourOpen)
            {
                return;
            }
            if (e.Key == Key.Escape)
            {
                EndGuidedTour("skipped");
            }
            else if (e.Key == Key.Right)
            {
                MoveGuidedTour(1);
            }
            else if (e.Key == Key.Left)
            {
                MoveGuidedTour(-1);
            }
            else if ((Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Tab or Key.Return or Key.Space)
                || (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift)
                || (e.SystemKey == Key.F4 && Keyboard.Modifiers == ModifierKeys.Alt))
            {
                return;
            }
            e.Handled = true;
        }
    }
}
