using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Calvomex.ModManager.Models;
using Calvomex.ModManager.Services;
using Microsoft.Win32;

namespace Calvomex.ModManager.Views
{
    // Sends a problem report to the community, together with the report archive
    // and whichever screenshots were attached
    //
    // _webhook is the report destination address, _buildArchive builds the archive
    // lazily, and headline is the report's subject. prefill is the situation the caller
    // read off the screen, added under what gets typed so a report always says where
    // it came from
    // _shotsFolder is where the Browse dialog opens
    public partial class ReportDialog : Window
    {
        // The archive itself is built on a background thread once the send begins - nobody
        // stares at a frozen window while a month of log files is being compressed
        private readonly string _webhook;
        private readonly Func<string> _buildArchive;
        private readonly string _headline;
        private readonly string _context;
        /// <summary>
        /// _sending is true from the moment a send starts until its outcome is handled. While it is
        /// true, Closing, Cancel and Send all take their in-flight branches.
        /// </summary>
        private bool _sending;
        private readonly ObservableCollection<Shot> _shots = new ObservableCollection<Shot>();
        /// <summary>
        /// Only clipboard pastes are listed here. These are the files this form created itself and
        /// may delete.
        /// </summary>
        private readonly List<string> _temporaryShots = new List<string>();
        private readonly string _shotsFolder;
        // The second press confirms a resend
        private bool _resendConfirmed;
        private CancellationTokenSource _cancel;
        /// <summary>
        /// Non-null only while a bail-out is pending, which keeps repeated cancels down to one
        /// timer.
        /// </summary>
        private DispatcherTimer _giveUp;
        /// <summary>
        /// Set when the timer closed the form mid-send, so the send's continuation leaves the
        /// closed window alone.
        /// </summary>
        private bool _abandoned;

        // Something sent a few minutes ago is either bad luck doubled or an impatient
        // second click - either way it is worth stopping and saying so before going again
        private static readonly TimeSpan ResendWindow = TimeSpan.FromMinutes(10);

        private ReportDialog(string webhook, Func<string> buildArchive, string headline, string prefill, string shotsFolder)
        {
            InitializeComponent();
            // Fluent's acrylic backdrop only appears as a solid fill once the window is maximised
            // (WPF-UI issue #1364). Wine cannot produce that backdrop, so the window would stay
            // transparent on Linux while the intro screens - who never set a backdrop - look fine
            OpaqueOnWine.Apply(this);
            _shotsFolder = shotsFolder;
            ShotList.ItemsSource = _shots;
            // Every add or remove refreshes the hint and the size line. The direct call below
            // covers the empty start.
            _shots.CollectionChanged += (s, ev) => RefreshShots();
            RefreshShots();

            _webhook = webhook;
            _buildArchive = buildArchive;
            _headline = headline;
            // Trimmed once here. An empty context adds nothing to the body and shows no status
            // line.
            _context = (prefill ?? string.Empty).Trim();
            // Prefilled with the contact saved by the last successful send. It is empty when
            // nothing is stored or no configuration is available.
            ContactBox.Text = Configuration()?.Config?.Options?.ReportContact ?? string.Empty;
            FillContactLabel();

            // A borderless window has no system close menu, so the Escape binding on the Cancel
            // button plus this Closing guard are the only ways to dismiss it - and both have to
            // stand aside while a send is in flight, or tearing the form down overwrites the
            // DialogResult that send would have used to tell the caller to roll back
            Closing += (s, ev) =>
            {
                // The success path and the give-up timer both clear _sending before setting
                // DialogResult, so their own close gets through here.
                if (!_sending) return;
                CancelSending();
                ev.Cancel = true;
            };
            // Typing hides an old status line, but not the Sending line while a send runs.
            DescriptionBox.TextChanged += (s, ev) => { if (!_sending) StatusText.Visibility = Visibility.Collapsed; RefreshCount(); };
            RefreshCount();
            // Not marked handled, so a focused text box still does its own paste, and PasteShot
            // does nothing unless the clipboard holds an image. Any Ctrl combination with V
            // qualifies, Ctrl+Shift+V included.
            PreviewKeyDown += (s, ev) => { if (ev.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0) PasteShot(); };
            Loaded += (s, ev) =>
            {
                DescriptionBox.Focus();
                DescriptionBox.CaretIndex = DescriptionBox.Text.Length;
                // Shown as a neutral line so the player sees what will be added under the
                // description.
                if (_context.Length > 0) ShowStatus(_context, false);
            };
        }

        // Rebuilds the consent line as inline text - the two links inside it cannot be
        // expressed in a resx string, so it is split on the {0} and {1} markers and glued
        // back together around one shared click handler
        private void FillContactLabel()
        {
            string template = Text("Report.Contact", "Your name on {0} or on {1}, not your name in the game. Without it you will not get a reply.");
            Hyperlink discord = Link(Text("Report.ContactDiscord", "Calvomex's Discord"), Brand.DiscordUrl);
            Hyperlink forum = Link(Text("Report.ContactForum", "the calvomex.com forum"), Brand.ForumUrl);
            ContactLabel.Inlines.Clear();
            // The capturing group keeps the markers in the result, and a marker at either end
            // yields an empty piece: "A {0} B {1}" splits into "A ", "{0}", " B ", "{1}", "". Each
            // marker may appear at most once, because one Hyperlink instance can have only one
            // parent.
            foreach (string part in Regex.Split(template, @"(\{[01]\})"))
            {
                if (part == "{0}") ContactLabel.Inlines.Add(discord);
                else if (part == "{1}") ContactLabel.Inlines.Add(forum);
                else if (part.Length > 0) ContactLabel.Inlines.Add(new Run(part));
            }
        }

        private string Text(string key, string fallback)
        {
            // Falls back when the key is missing or the resource is not a string. The lookup
            // starts at this window, whereas Loc starts at the application.
            return TryFindResource(key) as string ?? fallback;
        }

        private static Hyperlink Link(string text, string url)
        {
            Hyperlink link = new Hyperlink(new Run(text))
            {
                Cursor = Cursors.Hand,
                ToolTip = url,
                // Keyboard focus must stay on the request field - an OK press used to fall here
                Focusable = false
            };
            // A resource reference, so the link follows a theme change while the dialog is open.
            link.SetResourceReference(Hyperlink.ForegroundProperty, "CalvomexAccentBrush");
            link.Click += (s, ev) =>
            {
                try
                {
                    // A URL goes through the shell to the default browser. A failure is only
                    // logged and the dialog stays usable.
                    Process.Start(url);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to open link " + url, ex);
                }
            };
            return link;
        }

        private static ConfigurationService Configuration()
        {
            // Null whenever the running application is not App, and every caller checks for that.
            return Application.Current as App != null ? ((App)Application.Current).Configuration : null;
        }

        // The number the report's contact line carries, minted once and kept - a message
        // archive or a build maintainer can then say "it was installation 3f9a" instead of
        // asking which machine was meant. Independent of the player public id: that one is
        // for comparing what ran, this one is for lining up identical reports
        private static string InstallationId()
        {
            ConfigurationService holder = Configuration();
            OptionsConfig opt = holder?.Config?.Options;
            // Without options nothing can be stored, so every such report says "unknown".
            if (opt == null) return "unknown";
            if (string.IsNullOrEmpty(opt.InstallationId))
            {
                // The first 12 of the 32 hex digits of a fresh GUID, saved right away so later
                // sends reuse it.
                opt.InstallationId = Guid.NewGuid().ToString("N").Substring(0, 12);
                holder.Save();
            }
            return opt.InstallationId;
        }

        // Returns true when the report was delivered. buildArchive is invoked once the user
        // confirms, so cancelling the dialog never pays for compression
        public static bool Show(Window owner, string webhook, Func<string> buildArchive, string headline, string prefill, string shotsFolder = null)
        {
            ReportDialog dialog = new ReportDialog(webhook, buildArchive, headline, prefill, shotsFolder)
            {
                Owner = owner ?? Application.Current?.MainWindow
            };
            // True only when the success path set DialogResult. Cancel, give-up and a plain close
            // all come back false.
            return dialog.ShowDialog() == true;
        }

        private void RefreshCount()
        {
            int used = (DescriptionBox.Text ?? string.Empty).Length;
            int left = DescriptionBox.MaxLength - used;
            CountText.Text = string.Format(Loc("Report.CharactersLeft", "{0} characters left"), left);
            // MaxLength is 1500, so the warning colour starts once 1400 characters are typed (100
            // left).
            CountText.Foreground = left > 100
                ? (Brush)TryFindResource("TextFillColorSecondaryBrush")
                : (Brush)TryFindResource("CalvomexWarnBarInkBrush") ?? Brushes.Goldenrod;
        }

        private void RefreshShots()
        {
            DropHint.Visibility = _shots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            long total = 0;
            foreach (Shot shot in _shots) total += shot.Bytes;
            // Divided by 1048576, so the MB shown here are binary megabytes.
            long budget = ProblemReportService.AttachmentBudgetBytes / 2;
            BudgetText.Text = _shots.Count == 0 ? string.Empty
                : string.Format(Loc("Report.ScreenshotsSize", "{0} of {1:0.0} MB"), (total / 1048576.0).ToString("0.0"), budget / 1048576.0);
            BudgetText.Tag = total;
        }

        private void AddShot(string path)
        {
            // Vanished files and dropped folders fail File.Exists and are skipped without a
            // message.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            // One rejection covers every way a picture gets here - Browse, drag and drop and paste
            // all pass through this method
            if (!ProblemReportService.LooksLikeImage(path)) return;
            // A path already listed, compared ignoring case, is dropped without a message.
            foreach (Shot existing in _shots)
                if (string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase)) return;
            // One message allows ten attachments including the archive, so only nine screenshots fit
            if (_shots.Count + 1 >= 10)
            {
                // Reached with 9 already attached, because 9 + 1 reaches 10. With 8 attached, a
                // ninth still goes in.
                ShowStatus(string.Format(Loc("Report.ScreenshotsTooMany", "That is as many pictures as one message can carry ({0})."), 9), true);
                return;
            }
            long bytes = new FileInfo(path).Length;
            long used = 0;
            foreach (Shot shot in _shots) used += shot.Bytes;
            // The archive takes its own half of the budget; screenshots get the rest
            long shotBudget = ProblemReportService.AttachmentBudgetBytes / 2;
            // Integer halving: a budget of 10485760 bytes would leave 5242880 bytes for
            // screenshots, shown as 5.0 MB.
            if (used + bytes > shotBudget)
            {
                ShowStatus(string.Format(Loc("Report.ScreenshotsTooBig", "That would take the screenshots past {0:0.0} MB, which is all the room they get."), shotBudget / 1048576.0), true);
                return;
            }
            // The thumbnail is what makes "attached 4 files" readable - a list of output0041.jpg
            // names does not tell the player which file is the picture of the problem
            _shots.Add(new Shot { Path = path, Name = Path.GetFileName(path), Bytes = bytes, Thumbnail = LoadPicture(path, 48) });
            // Clears a rejection line left by an earlier attempt once a picture is accepted.
            StatusText.Visibility = Visibility.Collapsed;
        }

        private void OnAddShot(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = Loc("Report.ScreenshotFilter", "Pictures") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"
            };
            // A missing folder leaves the dialog at its own default location.
            if (!string.IsNullOrEmpty(_shotsFolder) && Directory.Exists(_shotsFolder))
                dialog.InitialDirectory = _shotsFolder;
            if (LocalizationService.ShowInWindowsLanguage(dialog, null) != true) return;
            // Each picked file goes through the same checks as a drop or paste.
            foreach (string path in dialog.FileNames) AddShot(path);
        }

        // Decoded small - the grid holds these for as many files as were attached, and a
        // full-size picture takes far more memory than a thumbnail needs
        private static ImageSource LoadPicture(string path, int height)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit and lets go of it, so a pasted
                // picture can still be deleted while its thumbnail is on screen.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // Only the height is set, so the width follows the picture's aspect ratio.
                image.DecodePixelHeight = height;
                image.UriSource = new Uri(path);
                image.EndInit();
                // Frozen, so the image cannot change afterwards and can be used from any thread.
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                // A picture the codec cannot read is still attachable - show the file icon
                // instead of refusing the only thing the player flagged as the problem
                Logger.Info("Cannot draw " + Path.GetFileName(path) + ": " + ex.Message);
                // Null makes the item template show the document icon in place of the thumbnail.
                return null;
            }
        }

        // Clicking a thumbnail shows the picture itself - hovering was tried first and used,
        // but a popup rendered over a frozen window never painted on 9166, and a report with
        // a screenshot attached is worth no more than the player can see of it
        private void OnOpenShot(object sender, MouseButtonEventArgs e)
        {
            Shot shot = (sender as FrameworkElement)?.DataContext as Shot;
            if (shot == null) return;
            // Read before the loop closes everything, so a second click on an open preview just
            // closes it.
            bool open = !shot.IsOpen;
            // One preview at a time - three of these open together reads as broken
            foreach (Shot other in _shots) other.IsOpen = false;
            if (!open) return;
            // Decoded at most once per shot and then kept. Preview raises no change of its own, so
            // it must be set before IsOpen, whose setter announces Preview.
            if (shot.Preview == null) shot.Preview = LoadPicture(shot.Path, 520);
            shot.IsOpen = true;
        }

        private void OnRemoveShot(object sender, RoutedEventArgs e)
        {
            Shot shot = (sender as FrameworkElement)?.DataContext as Shot;
            // A removed pasted picture keeps its temp file until the form closes, since
            // _temporaryShots still lists it.
            if (shot != null) _shots.Remove(shot);
        }

        // Accepts dropped files only - anything else dragged over the zone is refused
        // and the zone keeps saying what it is for
        private void OnShotsDragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnShotsDrop(object sender, DragEventArgs e)
        {
            string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped == null) return;
            foreach (string path in dropped) AddShot(path);
        }

        // A screenshot of a dialog exists only in the clipboard, and without this there is
        // no way to send one - the player would have to save it somewhere first
        private void PasteShot()
        {
            try
            {
                if (!Clipboard.ContainsImage()) return;
                BitmapSource image = Clipboard.GetImage();
                if (image == null) return;
                string path = Path.Combine(Path.GetTempPath(), "clip_" + DateTime.Now.ToString("HHmmss") + ".png");
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (FileStream stream = File.Create(path)) encoder.Save(stream);
                // Recorded before AddShot, so the file is deleted on close even when AddShot
                // refuses it, for example past nine pictures or the size limit.
                _temporaryShots.Add(path);
                AddShot(path);
            }
            catch (Exception ex)
            {
                // Clipboard calls can throw while another process holds the clipboard. The catch
                // keeps a failed paste from reaching the window.
                Logger.Error("Failed to take a picture from the clipboard", ex);
            }
        }

        // Pasted pictures live in the temp folder, which the OS cleans eventually - but that
        // can be weeks away. So they leave with the form, while the picked ones (which may be
        // the player's own files) are never touched
        private void DropTemporaryShots()
        {
            foreach (string path in _temporaryShots)
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception ex) { Logger.Info("Left a pasted picture behind: " + ex.Message); }
            }
            // Cleared so a later call has nothing left to retry.
            _temporaryShots.Clear();
        }

        private void OnTitleDrag(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Escape is bound to this button, so a press can arrive mid-send - by then the
            // request is already composed or in flight and throwing it away reads as broken
            if (_sending)
            {
                CancelSending();
                return;
            }
            // Temp files go first, because setting DialogResult closes the window.
            DropTemporaryShots();
            DialogResult = false;
        }

        // Marks the send cancelled and - if the worker is still busy inside the archive build -
        // schedules the bail-out. The archive build cannot observe a CancellationToken, so
        // without the timer closing the dialog depended on every last log file compressing,
        // which is what left 9429 at 16 minutes
        private void CancelSending()
        {
            // Repeated calls only cancel the token again. The timer is created once per pending
            // bail-out.
            _cancel?.Cancel();
            if (_giveUp != null) return;
            // Three seconds for the send to return on its own before the form closes without it.
            _giveUp = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _giveUp.Tick += (s, ev) =>
            {
                _giveUp?.Stop();
                _giveUp = null;
                if (!_sending) return;   // it won the race
                Logger.Warn("Problem report: the send did not stop when asked to, closing the form anyway");
                _abandoned = true;
                // Cleared before DialogResult so the Closing guard lets this close through.
                _sending = false;
                DropTemporaryShots();
                DialogResult = false;
            };
            _giveUp.Start();
        }

        private async void OnSend(object sender, RoutedEventArgs e)
        {
            // Re-entrant presses - and the second UI-thread continuation below, which would
            // otherwise take the failure path and undo a delivery that already succeeded
            if (_sending) return;

            // The description box allows 1500 characters - the message's 4000-character field
            // has to hold the description, the automatic context and the attribution together
            string description = (DescriptionBox.Text ?? string.Empty).Trim();
            if (description.Length == 0)
            {
                ShowStatus(Loc("Report.NeedDescription", "Please describe what happened first."), true);
                DescriptionBox.Focus();
                return;
            }
            // Two reports for the same problem 90 seconds apart - the state that produced
            // 9429 and 7576, both of which then waited ten minutes of server time apiece.
            // The customer is told, and the second press sends
            int minutes;
            // Once confirmed, the flag stays set for the life of this form, so the warning is not
            // repeated after a failed or cancelled attempt.
            if (!_resendConfirmed && RecentlySentMinutes(out minutes))
            {
                _resendConfirmed = true;
                ShowStatus(string.Format(
                    Loc("Report.RecentlySent", "A report went out {0} min ago. If this is a different problem, press Send again."),
                    minutes), true);
                return;
            }

            // Raised before the first await, so Cancel, Escape and closing are routed to
            // CancelSending from here on.
            _sending = true;
            _cancel = new CancellationTokenSource();
            SendButton.IsEnabled = false;
            ShowStatus(Loc("Report.Sending", "Sending..."), false);

            string contact = (ContactBox.Text ?? string.Empty).Trim();
            string body = description;
            // Body order is description, caller context, contact, then installation, each after a
            // blank line. Empty context or contact is left out.
            if (_context.Length > 0) body += "\n\n" + _context;
            if (contact.Length > 0) body += "\n\nContact: " + contact;
            // Which machine this came from: without an installation number one archive could
            // not be told apart from another sent the same week. Minted once, stored in the
            // options, and sent from then on like every other contact detail
            body += "\n\nInstallation: " + InstallationId();

            // Paths are snapshotted on the UI thread - the list can change while the worker
            // compresses
            List<string> paths = new List<string>();
            foreach (Shot shot in _shots) paths.Add(shot.Path);

            ProblemReportService.Result result = null;
            try
            {
                // The worker reads only what was fixed above (body, paths, readonly fields), plus
                // the token from _cancel.
                await System.Threading.Tasks.Task.Run(delegate
                {
                    string archive = null;
                    string archiveMissing = null;
                    try { archive = _buildArchive != null ? _buildArchive() : null; }
                    catch (Exception ex)
                    {
                        // One damaged file used to abort the whole send - the screenshots and
                        // everything typed would have been lost with it. The report goes out
                        // without an archive and says which step failed instead
                        Logger.Warn("Problem report: sending without the archive (" + ex.GetType().Name + ")");
                        archiveMissing = ProblemReportService.ArchiveFailure(ex);
                    }
                    // With no builder the body goes unchanged. A builder that throws adds
                    // ArchiveFailure's text, and one that returns null without throwing adds the
                    // generic sentence.
                    string sendBody = archive == null && _buildArchive != null
                        ? body + "\n\n" + (archiveMissing ?? "(The report archive could not be created - see the manager log.)") : body;
                    result = ProblemReportService.Send(_webhook, _headline, sendBody, archive, paths, _cancel.Token);
                });
            }
            catch (Exception ex)
            {
                // An exception leaves result null, which takes the failure path with the generic
                // message.
                Logger.Error("Problem report dialog failed", ex);
            }

            // Stopped first: if this attempt fails and the player sends again, a leftover tick
            // would otherwise close the form during the new send.
            _giveUp?.Stop();
            _giveUp = null;

            if (_abandoned) return;   // the form is gone, there is nowhere left to report to

            if (result != null && result.Sent)
            {
                // Cleared before DialogResult for the same Closing guard.
                _sending = false;
                // Kept only on success - a typo corrected at attempt four is gone by attempt five,
                // which is the state that produced the duplicated archives nobody could use
                ConfigurationService holder = Configuration();
                if (holder?.Config?.Options != null)
                {
                    holder.Config.Options.ReportContact = contact;
                    // When the last one went out, so the next send can tell the customer they
                    // are about to say this twice (9429 and 7576)
                    holder.Config.Options.LastReportSentUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                    holder.Save();
                }
                // The sent pictures are copies this form made - the places they were added from are untouched
                DropTemporaryShots();
                DialogResult = true;
                return;
            }

            // A cancelled send is the player's own decision - it gets the form back open with a
            // neutral line, not a red one, and nothing here claims the send failed
            _sending = false;
            // Disposed and dropped so the next attempt starts with a fresh token.
            _cancel?.Dispose();
            _cancel = null;
            SendButton.IsEnabled = true;
            if (result != null && result.Cancelled) { StatusText.Visibility = Visibility.Collapsed; return; }
            // No result, or a result without Problem, gets the generic message.
            ShowStatus(result?.Problem ?? Loc("Report.Failed", "The report could not be sent. Please try again later."), true);
        }

        private void ShowStatus(string text, bool bad)
        {
            StatusText.Text = text;
            // The error colour falls back to IndianRed when the theme lacks the brush.
            StatusText.Foreground = bad
                ? (Brush)TryFindResource("CalvomexErrorBarInkBrush") ?? Brushes.IndianRed
                : (Brush)TryFindResource("TextFillColorSecondaryBrush");
            StatusText.Visibility = Visibility.Visible;
        }

        // True when a report was sent inside the resend window - and how long ago
        private static bool RecentlySentMinutes(out int minutes)
        {
            minutes = 0;
            string stored = Configuration()?.Config?.Options?.LastReportSentUtc;
            // Missing, unparsable or future timestamps all count as not recent, so a bad stored
            // value never blocks a send.
            if (string.IsNullOrWhiteSpace(stored)) return false;
            DateTime sent;
            if (!DateTime.TryParse(stored, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out sent)) return false;
            // RoundtripKind keeps the stored UTC kind, so ToUniversalTime leaves the value as it
            // is.
            TimeSpan age = DateTime.UtcNow - sent.ToUniversalTime();
            // Exactly ten minutes still counts as recent. Only older sends pass.
            if (age < TimeSpan.Zero || age > ResendWindow) return false;
            // Rounded to whole minutes, never below 1: 20 seconds shows as 1, 90 seconds as 2, and
            // 4 min 20 s as 4.
            minutes = Math.Max(1, (int)Math.Round(age.TotalMinutes));
            return true;
        }

        private static string Loc(string key, string fallback)
        {
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        // Shot - one attached file for the report list: its path, its picture and the
        // thumbnail the player sees, plus whether its preview is currently shown
        public sealed class Shot : INotifyPropertyChanged
        {
            public string Path { get; set; }
            public string Name { get; set; }
            public long Bytes { get; set; }
            public ImageSource Thumbnail { get; set; }
            public ImageSource Preview { get; set; }
            /// <summary>
            /// Binary megabytes to one decimal, so 1572864 bytes shows as 1.5 MB. It is recomputed
            /// on every read and never announced, so Bytes is only set at creation.
            /// </summary>
            public string SizeText { get { return (Bytes / 1048576.0).ToString("0.0") + " MB"; } }

            private bool _open;
            public Visibility PreviewVisibility { get { return _open ? Visibility.Visible : Visibility.Collapsed; } }
            /// <summary>
            /// Also raises Preview, because the Preview setter has no notification. This is how a
            /// preview loaded just before opening reaches the binding.
            /// </summary>
            public bool IsOpen { get { return _open; } set { if (_open == value) return; _open = value; Raise("IsOpen"); Raise("PreviewVisibility"); Raise("Preview"); } }

            public event PropertyChangedEventHandler PropertyChanged;
            private void Raise(string name) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name)); }
        }
    }
}
