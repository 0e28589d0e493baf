/*
 * Shows a modal changelog window for modpack and app entries and reports what the user chose once
 * it closes. Show fills the dialog and picks two tabs or a single captioned list. It then sizes
 * the dialog against its owner or the screen, blocks in ShowDialog, and reads the window's final
 * state into an Outcome. Every list reaches ChangesBox through ShowEntries. With two tabs,
 * HoldOneHeight runs at SourceInitialized: it measures both lists in turn and fixes the window at
 * the taller height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views
{
    public partial class WhatsNewDialog : Window
    {
        private bool _fullHistory;
        private List<ChangelogEntry> _modpack = new();
        private List<ChangelogEntry> _app = new();

        private WhatsNewDialog()
        {
            InitializeComponent();
            PreviewKeyDown += OnKey;
        }

        /// <summary>Shows the modpack's and the app's changes, as two tabs when both have entries;
        /// a single group only gets a caption.</summary>
        public static Outcome Show(Window owner, List<ChangelogEntry> modpack, List<ChangelogEntry> app)
        {
            // Null lists become empty ones, so the counts below and ShowEntries never see null.
            var dialog = new WhatsNewDialog { _modpack = modpack ?? new List<ChangelogEntry>(), _app = app ?? new List<ChangelogEntry>() };
            bool both = dialog._modpack.Count > 0 && dialog._app.Count > 0;
            // When neither list has entries, both flags are false and the empty modpack list is
            // shown under the modpack caption.
            bool showApp = !both && dialog._app.Count > 0;
            dialog.CaptionText.Text = both ? Loc("WhatsNew.Title", "What's new")
                : showApp ? Loc("WhatsNew.TitleApp", "What's new in the app")
                : Loc("WhatsNew.TitleModpack", "What's new in the modpack");
            if (both)
            {
                dialog.TabsRow.Visibility = Visibility.Visible;
                dialog.ModpackTab.IsChecked = true;
            }
            else
            {
                dialog.ShowEntries(showApp ? dialog._app : dialog._modpack);
            }

            if (owner is { IsLoaded: true, IsVisible: true })
            {
                dialog.Owner = owner;
                // The floor of 320 applies even below a short owner: an owner 250 high still gives
                // a MaxHeight of 320.
                dialog.MaxHeight = Math.Max(320, owner.ActualHeight);
            }
            else
            {
                // No visible owner window to center on.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ShowInTaskbar = true;
                dialog.MaxHeight = SystemParameters.WorkArea.Height;
                dialog.Loaded += (_, _) => dialog.Activate();
            }

            if (both)
            {
                // Hold the size of the longer tab so switching tabs does not resize the window.
                dialog.SourceInitialized += (_, _) => dialog.HoldOneHeight();
            }
            dialog.ShowDialog();
            // With two tabs, AppTabShown reports whether the app tab was checked at close; with
            // one list, whether that list was the app's.
            return new Outcome
            {
                FullHistory = dialog._fullHistory,
                DontShowAgain = dialog.DontShowBox.IsChecked == true,
                AppTabShown = both ? dialog.AppTab.IsChecked == true : showApp,
            };
        }

        private void HoldOneHeight()
        {
            // Measuring loads each list into ChangesBox in turn, so the checked tab's entries must
            // be shown again afterwards.
            double height = Math.Max(MeasuredHeight(_app), MeasuredHeight(_modpack));
            ShowEntries(ModpackTab.IsChecked == true ? _modpack : _app);
            double before = ActualHeight;
            // The midpoint is taken before the resize so the window can be re-centred on it,
            // growing or shrinking equally up and down.
            double center = Top + before / 2;
            SizeToContent = SizeToContent.Manual;
            // A measured 512.3 becomes 515, capped at MaxHeight.
            Height = Math.Min(Math.Ceiling(height) + 2, MaxHeight);
            // Before layout, ActualHeight is 0 or Top is NaN, and Top is left as it is.
            if (before > 0 && !double.IsNaN(center))
            {
                Top = center - Height / 2;
            }
        }

        /// <summary>The height of this window's content with the entries shown, measured at the window's width.</summary>
        private double MeasuredHeight(List<ChangelogEntry> entries)
        {
            ShowEntries(entries);
            // Ancestors, and below them every descendant, are invalidated so that sizes cached for
            // the previous list are not reused.
            for (DependencyObject node = ChangesBox; node != null; node = VisualTreeHelper.GetParent(node))
            {
                (node as UIElement)?.InvalidateMeasure();
            }
            InvalidateBelow(ChangesBox);
            var content = (FrameworkElement)Content;
            // An infinite height lets the content report its full natural height at the current
            // width.
            content.Measure(new Size(Width, double.PositiveInfinity));
            return content.DesiredSize.Height;
        }

        /// <summary>Marks every element below the node for a new measure pass.</summary>
        private static void InvalidateBelow(DependencyObject node)
        {
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                (child as UIElement)?.InvalidateMeasure();
                InvalidateBelow(child);
            }
        }

        private void OnTabChecked(object sender, RoutedEventArgs e)
        {
            if (ReferenceEquals(sender, AppTab))
            {
                // Opening the app tab hides its dot, and nothing here shows it again.
                AppTabDot.Visibility = Visibility.Collapsed;
            }
            ShowEntries(ReferenceEquals(sender, AppTab) ? _app : _modpack);
        }

        private void ShowEntries(List<ChangelogEntry> entries)
        {
            ChangelogDocument.SetSource(ChangesBox, entries);
            // A trailing empty paragraph is removed so it adds no blank space at the end.
            if (ChangesBox.Document?.Blocks.LastBlock is System.Windows.Documents.Paragraph last && last.Inlines.Count == 0)
            {
                ChangesBox.Document.Blocks.Remove(last);
            }
            Scroller.ScrollToTop();
        }

        private void OnTitleDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void OnFullHistory(object sender, RoutedEventArgs e)
        {
            _fullHistory = true;
            Close();
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Escape and Return close the dialog without setting the full-history flag, just like
            // the close button.
            if (e.Key == Key.Escape || e.Key == Key.Return)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The fallback is used when there is no application or the resource is missing or not a
        /// string.
        /// </summary>
        private static string Loc(string key, string fallback) =>
            Application.Current?.TryFindResource(key) as string ?? fallback;

        public sealed class Outcome
        {
            public bool FullHistory { get; set; }
            public bool DontShowAgain { get; set; }
            public bool AppTabShown { get; set; }
        }
    }
}
