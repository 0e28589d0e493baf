using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Views
{
    // Themed stand-in for the system MessageBox so confirm/error prompts match the rest of
    // the UI.
    //
    // API (mirrors the System.Windows.MessageBox.Show overloads used across the app):
    //   Show(text, caption, buttons, icon)             — OK / OKCancel / YesNo
    //   Show(text, caption, buttons, icon, owner)      — adds owner for centering
    //   Show(owner, text, caption, buttons, icon)      — owner first
    //   Show(text, caption, primary, secondary[, cancel], icon[,owner]) — YesNo with custom button labels
    //
    // return codes:   primary → Yes (or OK); secondary → No (or Cancel for OK/Cancel)
    public partial class AppDialog : Window
    {
        /// <summary>
        /// Starts as None; ApplyButtons always sets the real default before the dialog is shown.
        /// </summary>
        private MessageBoxResult _result;
        private MessageBoxButton _buttons;
        private bool _answered;       // tells OnClosing whether X was clicked vs a real answer
        /// <summary>
        /// Only RenameButtons sets this. When set, it replaces the X and Escape result.
        /// </summary>
        private MessageBoxResult? _escapeResult;

        /// <summary>
        /// Private so every dialog goes through ShowCore's setup.
        /// </summary>
        private AppDialog()
        {
            InitializeComponent();
            OpaqueOnWine.Apply(this);
            // Preview runs at the window before the focused button, so Escape and Enter are
            // handled here first.
            PreviewKeyDown += OnKey;
        }

        private string Caption { set { CaptionText.Text = value ?? string.Empty; } }

        // No OS title bar — the caption strip drags the window.
        private void OnTitleDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is actually down.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        // ----- Public entry points (signature-compatible with System.Windows.MessageBox) -----

        public static MessageBoxResult Show(string text, string caption = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None, Window owner = null)
        {
            return ShowCore(text, caption, buttons, icon, owner, null, null);
        }

        public static MessageBoxResult Show(string text, string caption,
            string primaryLabel, string secondaryLabel,
            MessageBoxImage icon = MessageBoxImage.None, Window owner = null)
        {
            // Custom labels force YesNo, so primary maps to Yes and secondary to No.
            return ShowCore(text, caption, MessageBoxButton.YesNo, icon, owner, primaryLabel, secondaryLabel);
        }

        public static MessageBoxResult Show(string text, string caption,
            string primaryLabel, string secondaryLabel, string cancelLabel,
            MessageBoxImage icon = MessageBoxImage.None, Window owner = null)
        {
            // The third label is the tertiary button, which returns Cancel.
            return ShowCore(text, caption, MessageBoxButton.YesNo, icon, owner,
                primaryLabel, secondaryLabel, cancelLabel);
        }

        private static MessageBoxResult ShowCore(string text, string caption,
            MessageBoxButton buttons, MessageBoxImage icon, Window owner,
            string primaryLabel, string secondaryLabel, string cancelLabel = null)
        {
            // Off the UI thread: marshal the whole construction + modal show onto the
            // dispatcher and hand the result back.
            var disp = Application.Current?.Dispatcher;
            // Invoke blocks the calling thread until the dialog closes. In the re-entrant call
            // CheckAccess passes. With no Application, the dialog is built on the current thread.
            if (disp != null && !disp.CheckAccess())
                return disp.Invoke(() => ShowCore(text, caption, buttons, icon, owner,
                    primaryLabel, secondaryLabel, cancelLabel));
            var dlg = new AppDialog();
            dlg.Caption = string.IsNullOrEmpty(caption) ? Brand.ProductName : caption;
            dlg.MessageText.Text = text ?? string.Empty;

            // Pressing the window's X dismisses the prompt: Cancel for custom-labelled
            // dialogs, No for Yes/No, Cancel for OK/Cancel, OK otherwise.
            dlg.ApplyIcon(icon);
            // Must run before RenameButtons so custom labels overwrite the localized defaults set
            // here.
            dlg.ApplyButtons(buttons);
            // If both labels are empty nothing is renamed and no escape result is set.
            dlg.RenameButtons(primaryLabel, secondaryLabel);
            if (!string.IsNullOrEmpty(cancelLabel))
            {
                dlg.TertiaryButton.Content = cancelLabel;
                dlg.TertiaryButton.Visibility = Visibility.Visible;
            }

            // Own the dialog only when the owner is loaded and visible. Anything else shows
            // unowned: centered on screen, taskbar entry on so it can't get lost behind
            // whatever is focused.
            var effective = owner ?? ActiveOwner();
            // A window cannot own itself, and an owner must already be loaded and shown.
            if (effective != null && !ReferenceEquals(effective, dlg) && effective.IsLoaded && effective.IsVisible)
            {
                dlg.Owner = effective;
            }
            else
            {
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dlg.ShowInTaskbar = true;
                // An unowned dialog may open behind the focused window; activating on Loaded
                // brings it forward.
                dlg.Loaded += (s, e) => dlg.Activate();
            }

            // Blocks until closed. _result then holds the button answer or the OnClosing default.
            dlg.ShowDialog();
            return dlg._result;
        }

        public static MessageBoxResult Show(Window owner, string text, string caption,
            MessageBoxButton buttons, MessageBoxImage icon)
        {
            return Show(text, caption, buttons, icon, owner);
        }

        private static Window ActiveOwner()
        {
            var app = Application.Current;
            if (app == null) return null;
            // Prefer whichever app window the user is actually looking at, then the main window.
            foreach (Window w in app.Windows)
                if (w.IsActive && w.IsLoaded && w.IsVisible) return w;
            // The main window is used only if loaded and visible; otherwise the dialog shows
            // unowned.
            if (app.MainWindow == null || !app.MainWindow.IsLoaded || !app.MainWindow.IsVisible) return null;
            return app.MainWindow;
        }

        // ----- Icon + button-label wiring -----

        private void ApplyIcon(MessageBoxImage icon)
        {
            string glyph;
            string brushKey;
            // Error and Stop share Hand's value, Warning shares Exclamation's, and Information
            // shares Asterisk's, so those land here too.
            switch (icon)
            {
                case MessageBoxImage.Hand:         // ~ Error
                    glyph = "\uEA39"; brushKey = "CalvomexErrorBarInkBrush"; break;
                case MessageBoxImage.Exclamation:  // ~ Warning
                    glyph = "\uE7BA"; brushKey = "CalvomexWarnBarInkBrush"; break;
                case MessageBoxImage.Question:
                    glyph = "\uE9CE"; brushKey = "TextFillColorSecondaryBrush"; break;
                case MessageBoxImage.Asterisk:     // ≡ Information
                    glyph = "\uE946"; brushKey = "TextFillColorSecondaryBrush"; break;
                default:
                    // None and any other value hide the icon instead of reserving its column.
                    IconGlyph.Visibility = Visibility.Collapsed;
                    return;
            }
            IconGlyph.Text = glyph;
            // A missing or non-Brush resource leaves the glyph's inherited foreground.
            var brush = TryFindResource(brushKey) as System.Windows.Media.Brush;
            if (brush != null) IconGlyph.Foreground = brush;
        }

        private void RenameButtons(string primaryLabel, string secondaryLabel)
        {
            // Both empty leaves the ApplyButtons labels and the default escape behaviour.
            if (string.IsNullOrEmpty(primaryLabel) && string.IsNullOrEmpty(secondaryLabel)) return;
            if (!string.IsNullOrEmpty(primaryLabel)) PrimaryButton.Content = primaryLabel;
            if (!string.IsNullOrEmpty(secondaryLabel)) SecondaryButton.Content = secondaryLabel;
            // Custom-labelled dialogs honour the X→Cancel escape convention; for plain
            // OK/Yes-No dialogs the default result is set by ApplyButtons.
            _escapeResult = MessageBoxResult.Cancel;
        }

        private void ApplyButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    PrimaryButton.Content = Loc("Dialog.OK", "OK");
                    SecondaryButton.Content = Loc("Dialog.Cancel", "Cancel");
                    SecondaryButton.Visibility = Visibility.Visible;
                    _result = MessageBoxResult.Cancel;          // safe default if user closes X
                    break;
                case MessageBoxButton.YesNo:
                    PrimaryButton.Content = Loc("Dialog.Yes", "Yes");
                    SecondaryButton.Content = Loc("Dialog.No", "No");
                    SecondaryButton.Visibility = Visibility.Visible;
                    _result = MessageBoxResult.No;              // X / alt+F4 = safe "no"
                    break;
                default: // OK
                    PrimaryButton.Content = Loc("Dialog.OK", "OK");
                    _result = MessageBoxResult.OK;
                    break;
            }
            // OnPrimary, OnSecondary and OnClosing map answers from this.
            _buttons = buttons;
            // Focus the primary action so Enter accepts it without needing to tab to the button.
            Loaded += (s, e) => PrimaryButton.Focus();
        }

        // Button labels resolve from application resources, falling back to the English text.
        private static string Loc(string key, string fallback)
        {
            // A missing key, a non-string resource or no Application all give the English
            // fallback.
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        // ----- Button + keyboard handlers -----

        private void OnPrimary(object sender, RoutedEventArgs e)
        {
            _answered = true;
            // OKCancel and OK both answer OK here; only YesNo answers Yes.
            _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
            Close();
        }

        private void OnTertiary(object sender, RoutedEventArgs e)
        {
            _answered = true;
            _result = MessageBoxResult.Cancel;
            Close();
        }

        private void OnSecondary(object sender, RoutedEventArgs e)
        {
            // Set before Close so OnClosing keeps this answer instead of applying its default.
            _answered = true;
            // The close button honours an explicit escape mapping first; otherwise the
            // secondary answer is No (Yes/No) or Cancel.
            if (_escapeResult.HasValue && ReferenceEquals(sender, CloseButton))
            {
                // Only the title-bar close takes the escape result; the visible secondary button
                // still answers No or Cancel.
                _result = _escapeResult.Value;
                Close();
                return;
            }
            _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;
            Close();
        }

        private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Explicit-escape wins (custom-label dialogs always set one in
                // RenameButtons). Otherwise a visible secondary button is the
                // "safe no" target, otherwise primary.
                if (_escapeResult.HasValue) { _answered = true; _result = _escapeResult.Value; Close(); }
                else if (SecondaryButton.Visibility == Visibility.Visible) OnSecondary(sender, null);
                else OnPrimary(sender, null);
                // Marking it handled stops the key reaching the focused button.
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // Activate the focused button; default to Yes/OK.
                if (SecondaryButton.IsKeyboardFocused) OnSecondary(SecondaryButton, null);
                else if (TertiaryButton.IsKeyboardFocused) OnTertiary(TertiaryButton, null);
                else OnPrimary(sender, null);
                // Without this, Enter on a focused button would also click it, answering and
                // closing twice.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs for every close, including the handlers' own Close() calls, so _answered decides
        /// whether the default applies.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // X button / system close — if the user never picked an answer, treat as secondary.
            if (!_answered)
                _result = _escapeResult ?? (_buttons == MessageBoxButton.YesNo ? MessageBoxResult.No
                    : _buttons == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel
                    : MessageBoxResult.OK);
            base.OnClosing(e);
        }
    }
}
