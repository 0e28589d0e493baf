/*
 * Makes windows and popups draw as plain opaque surfaces when the process runs under Wine, as
 * reported by EnvironmentInfo.IsWine. Setting the attached Enabled property to true sends a Window
 * straight to Apply. A Popup instead has transparency turned off at once and its child flattened
 * on its first open. Flattening removes the content's margin, gives a Panel root the theme
 * background brush and squares the corners of a Border root. When not under Wine, every entry
 * point returns without changing anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Calvomex.ModManager.Services;
using Calvomex.ModManager.Services.Diagnostics;

namespace Calvomex.ModManager.Views
{
    public static class OpaqueOnWine
    {
        /// <summary>
        /// Only a change to true does anything; setting it back to false undoes no earlier change
        /// and removes no handler.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(OpaqueOnWine),
                new PropertyMetadata(false, OnEnabledChanged));

        /// <summary>
        /// Per-popup marker, set once its child has been flattened, so later Opened events skip the
        /// work.
        /// </summary>
        private static readonly DependencyProperty FlattenedProperty =
            DependencyProperty.RegisterAttached("Flattened", typeof(bool), typeof(OpaqueOnWine),
                new PropertyMetadata(false));

        // The opaque surface the application itself uses for dialogs, read as a theme
        // resource so dark and light themes both work.
        private const string BackgroundKey = "ApplicationBackgroundBrush";

        // Decided once per process.
        private static bool? _active;

        public static bool Active
        {
            get
            {
                // The Wine check and its log line run only on the first read; later reads return
                // the cached answer.
                if (_active == null)
                {
                    _active = EnvironmentInfo.IsWine;
                    if (_active.Value)
                        Logger.Info("Wine: dialogs and menus are drawn opaque, without transparent corners or shadow");
                }
                return _active.Value;
            }
        }

        public static bool GetEnabled(DependencyObject element) =>
            (bool)element.GetValue(EnabledProperty);

        public static void SetEnabled(DependencyObject element, bool value) =>
            element.SetValue(EnabledProperty, value);

        // Call once a window's content is in place.
        public static void Apply(Window window)
        {
            if (window == null || !Active) return;

            try
            {
                window.AllowsTransparency = false;
                // A resource reference rather than a fixed brush, so the background follows a
                // theme switch made after this call.
                window.SetResourceReference(Control.BackgroundProperty, BackgroundKey);
                Flatten(window.Content as FrameworkElement);
            }
            catch (Exception ex)
            {
                // Errors, such as changing AllowsTransparency on a window that is already shown,
                // are logged and the window is left as it is.
                Logger.Warn("Wine: could not make " + window.GetType().Name + " opaque", ex);
            }
        }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!true.Equals(e.NewValue) || !Active) return;

            // A popup's content is only flattened once it opens.
            if (d is Popup popup)
            {
                popup.AllowsTransparency = false;
                // Removing before adding keeps a single handler when Enabled is set to true more
                // than once.
                popup.Opened -= OnPopupOpened;
                popup.Opened += OnPopupOpened;
                return;
            }

            if (d is Window window)
                Apply(window);
        }

        private static void OnPopupOpened(object sender, EventArgs e)
        {
            if (!(sender is Popup popup) || (bool)popup.GetValue(FlattenedProperty)) return;

            try
            {
                Flatten(popup.Child as FrameworkElement);
                // Set only after Flatten returns, so a failed attempt is made again on the next
                // open.
                popup.SetValue(FlattenedProperty, true);
            }
            catch (Exception ex)
            {
                Logger.Warn("Wine: could not make popup " + (popup.Name ?? string.Empty) + " opaque", ex);
            }
        }

        private static void Flatten(FrameworkElement root)
        {
            if (root == null) return;

            // The margin reserves room for the shadow; with nothing to draw it only
            // leaves a window-coloured gap around the content.
            root.Margin = new Thickness(0);

            if (root is Panel panel)
            {
                panel.SetResourceReference(Panel.BackgroundProperty, BackgroundKey);
                return;
            }

            // A Border root keeps its own background and only loses its rounded corners.
            if (root is Border border)
                border.CornerRadius = new CornerRadius(0);
        }
    }
}
