using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// The "what's new" window: the changelog entries of the modpack and of the app,
    /// on two tabs when both have entries, otherwise the one section that has them.
    /// </summary>
    public partial class WhatsNewDialog : Window
    {
        List<ChangelogEntry> _modpack = new();
        List<ChangelogEntry> _app = new();
        bool _fullHistory;

        private WhatsNewDialog()
        {
            InitializeComponent();
            OpaqueOnWine.Apply(this);
            PreviewKeyDown += OnKey;
        }

        /// <summary>
        /// Shows the dialog — owned by <paramref name="owner"/> when that window is loaded and
        /// visible, otherwise as a centered window of its own in the taskbar.
        /// When both sections have entries, the window is held at the taller section's height.
        /// </summary>
        public static Outcome Show(Window owner,
                                   List<ChangelogEntry> modpack,
                                   List<ChangelogEntry> app)
        {
            // Null lists become empty lists, so every count and tab switch below can treat both
            // sections the same way.
            var dlg = new WhatsNewDialog
            {
                _modpack = modpack ?? new List<ChangelogEntry>(),
                _app = app ?? new List<ChangelogEntry>()
            };

            bool both = dlg._modpack.Count > 0 && dlg._app.Count > 0;
            // When neither section has entries, the modpack title and its empty section are shown.
            bool appOnly = !both && dlg._app.Count > 0;

            dlg.CaptionText.Text = both ? Loc("WhatsNew.Title", "What's new")
                                 : appOnly ? Loc("WhatsNew.TitleApp", "What's new in the app")
                                           : Loc("WhatsNew.TitleModpack", "What's new in the modpack");
            if (both)
            {
                dlg.TabsRow.Visibility = Visibility.Visible;
                // Checking the tab raises OnTabChecked, which fills the box with the modpack
                // entries.
                dlg.ModpackTab.IsChecked = true;
            }
            else
            {
                dlg.ShowEntries(appOnly ? dlg._app : dlg._modpack);
            }

            if (owner != null && owner.IsLoaded && owner.IsVisible)
            {
                dlg.Owner = owner;
                // Never below 320, even when the owner is shorter.
                dlg.MaxHeight = Math.Max(320, owner.ActualHeight);
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.ShowInTaskbar = true;
                dlg.MaxHeight = SystemParameters.WorkArea.Height;
                // An ownerless window is brought to the front once it has loaded.
                dlg.Loaded += (_, _) => dlg.Activate();
            }
            if (both)
                dlg.SourceInitialized += (_, _) => dlg.HoldOneHeight();
            dlg.ShowDialog();

            // This is read after ShowDialog returns. Enter, Escape and the close buttons leave
            // FullHistory false but still report the box.
            return new Outcome
            {
                FullHistory = dlg._fullHistory,
                DontShowAgain = dlg.DontShowBox.IsChecked == true,
                AppTabShown = both ? dlg.AppTab.IsChecked == true : appOnly
            };
        }

        /// <summary>
        /// Two tabs never reflow the window: both sections are measured and the window is
        /// held at the taller height (capped by MaxHeight), keeping its vertical center.
        /// </summary>
        void HoldOneHeight()
        {
            double h = Math.Max(MeasuredHeight(_app), MeasuredHeight(_modpack));
            // Measuring leaves the modpack entries in the box, so the checked tab's entries are
            // put back.
            ShowEntries(ModpackTab.IsChecked == true ? _modpack : _app);
            double before = ActualHeight;
            double center = Top + before / 2;
            // With SizeToContent still set to Height, the explicit Height would be ignored.
            SizeToContent = SizeToContent.Manual;
            // For example, a measured height of 412.3 gives 415, unless MaxHeight is lower.
            Height = Math.Min(Math.Ceiling(h) + 2, MaxHeight);
            // ActualHeight and Top may not be known yet. For example, before 400 and Top 100 give
            // a center of 300, so a new height of 500 moves Top to 50.
            if (before > 0 && !double.IsNaN(center))
                Top = center - Height / 2;
        }

        double MeasuredHeight(List<ChangelogEntry> entries)
        {
            ShowEntries(entries);
            // WPF caches the previous measure up through the ancestors, so a measure is
            // forced back up that chain and down through the box's own visual tree.
            for (DependencyObject n = ChangesBox; n != null; n = VisualTreeHelper.GetParent(n))
                (n as UIElement)?.InvalidateMeasure();
            InvalidateBelow(ChangesBox);
            var content = (FrameworkElement)Content;
            // An infinite height makes the content report its full height rather than the space it
            // has.
            content.Measure(new Size(Width, double.PositiveInfinity));
            return content.DesiredSize.Height;
        }

        static void InvalidateBelow(DependencyObject node)
        {
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                (child as UIElement)?.InvalidateMeasure();
                InvalidateBelow(child);
            }
        }

        void OnTabChecked(object sender, RoutedEventArgs e)
        {
            if (sender == AppTab)
                AppTabDot.Visibility = Visibility.Collapsed;
            ShowEntries(sender == AppTab ? _app : _modpack);
        }

        void ShowEntries(List<ChangelogEntry> entries)
        {
            ChangelogDocument.SetSource(ChangesBox, entries);
            // a trailing empty paragraph would leave a blank line at the bottom
            if (ChangesBox.Document?.Blocks.LastBlock is System.Windows.Documents.Paragraph { Inlines.Count: 0 } p)
                ChangesBox.Document.Blocks.Remove(p);
            // Every switch starts at the top of the list.
            Scroller.ScrollToTop();
        }

        void OnTitleDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        void OnClose(object sender, RoutedEventArgs e) => Close();

        void OnFullHistory(object sender, RoutedEventArgs e)
        {
            _fullHistory = true;
            Close();
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape || e.Key == Key.Return)
            {
                Close();
                e.Handled = true;
            }
        }

        static string Loc(string key, string fallback)
            => Application.Current?.TryFindResource(key) as string ?? fallback;

        /// <summary>What the caller does after the window closes.</summary>
        public sealed class Outcome
        {
            /// <summary>Open the release page (the "See full release history" link).</summary>
            public bool FullHistory { get; set; }

            /// <summary>The "Don't show again" box was checked.</summary>
            public bool DontShowAgain { get; set; }

            /// <summary>Whether the app section was on screen when closing.</summary>
            public bool AppTabShown { get; set; }
        }
    }
}
