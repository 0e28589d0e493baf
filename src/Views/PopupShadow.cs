/*
 * Gives a ComboBox drop-down a soft shadow by placing a theme-coloured card with a
 * DropShadowEffect behind the list. The attached Enabled property only manages a DropDownOpened
 * subscription. On the first open, the handler finds the template's popup, moves its child into a
 * new Grid beside the card and marks the combo box as done. The card copies the child's margin and
 * corner radius so that it sits exactly behind it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Views
{
    public static class PopupShadow
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PopupShadow),
                new PropertyMetadata(false, OnEnabledChanged));

        // Whether a drop-down's popup has already been given its backing card.
        private static readonly DependencyProperty AppliedProperty =
            DependencyProperty.RegisterAttached("Applied", typeof(bool), typeof(PopupShadow),
                new PropertyMetadata(false));

        public static bool GetEnabled(DependencyObject element) =>
            (bool)element.GetValue(EnabledProperty);

        public static void SetEnabled(DependencyObject element, bool value) =>
            element.SetValue(EnabledProperty, value);

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ComboBox targets are handled; on any other element the property has no effect.
            if (!(d is ComboBox combo)) return;

            // The work is done when the drop-down is about to be shown.
            combo.DropDownOpened -= OnDropDownOpened;
            // The handler is always removed first, so false detaches it and repeated true values
            // leave one subscription.
            if (true.Equals(e.NewValue))
                combo.DropDownOpened += OnDropDownOpened;
        }

        private static void OnDropDownOpened(object sender, EventArgs e)
        {
            // Runs once per combo box, because the flag is set only after the popup has been
            // rewired.
            if (!(sender is ComboBox combo) || (bool)combo.GetValue(AppliedProperty)) return;
            try
            {
                // The popup is looked up by its name in the combo box's template.
                var popup = (combo.Template?.FindName("Popup", combo)
                             ?? combo.Template?.FindName("PART_Popup", combo)) as Popup;
                if (!(popup?.Child is FrameworkElement panel))
                {
                    // Nothing is marked done here, so this warning repeats on every open.
                    Logger.Warn("Dropdown shadow: no named Popup in the template of " +
                                (combo.Name ?? combo.GetType().Name) + " - nothing to attach to");
                    return;
                }

                // A dedicated backing card, drawn just behind the whole list.
                var border = panel as Border;
                // A Border child lends its corner radius, and any other element gets 8. The shadow
                // falls straight down, offset by 4. The grid built next reserves 16 on the right
                // and bottom, less what the child's margin already gives, never below zero: a
                // right margin of 6 adds 10 more, while one of 20 adds none.
                var shadow = new Border
                {
                    CornerRadius = border?.CornerRadius ?? new CornerRadius(8),
                    Margin = panel.Margin,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 14,
                        ShadowDepth = 4,
                        Direction = 270,
                        Opacity = 0.5,
                        Color = Colors.Black
                    }
                };

                // Room for the shadow on the right and bottom only.
                var host = new System.Windows.Controls.Grid
                {
                    Margin = new Thickness(0,
                        0,
                        Math.Max(0, 16 - panel.Margin.Right),
                        Math.Max(0, 16 - panel.Margin.Bottom))
                };
                // The card needs an opaque fill for the effect to cast a shadow, and the resource
                // reference keeps that fill in step with the theme.
                shadow.SetResourceReference(Border.BackgroundProperty,
                    "ApplicationBackgroundBrush");

                // The child is detached first because an element can have only one parent; adding
                // it to the grid while the popup still holds it would throw.
                popup.Child = null;
                // Added before the list, so the card is drawn beneath it.
                host.Children.Add(shadow);
                host.Children.Add(panel);
                popup.Child = host;
                combo.SetValue(AppliedProperty, true);
                Logger.Info("Dropdown shadow attached to " + (combo.Name ?? combo.GetType().Name));
            }
            catch (Exception ex)
            {
                // The Applied flag stays unset, so the next open runs the handler again.
                Logger.Error("Dropdown shadow failed", ex);
            }
        }
    }
}
