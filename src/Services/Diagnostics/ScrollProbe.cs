/*
 * Watches the main window's UI thread without any user action. A 100 ms Background timer measures
 * how late each tick arrives and logs stalls. The first wheel event opens a burst: it hooks frame
 * rendering and dispatcher operation start and end, and a second timer ends the burst after 600 ms
 * without wheel input. The burst summary is logged only when a frame gap or a single operation
 * reached 100 ms. All state is static and is only touched on the UI thread, so one window is
 * watched, and each kind of line stops after MaxLines per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Calvomex.ModManager.ViewModels;

namespace Calvomex.ModManager.Services.Diagnostics
{
    // Logs, without any user interaction, two things that make scrolling feel laggy:
    //  - UI thread stalls: a 100 ms background timer that comes back late, with the view
    //    that was shown.
    //  - Slow wheel bursts: how long the burst was, how many wheel events (by Delta) and
    //    ScrollChanged steps it produced, how far it moved, how many frames got drawn,
    //    the longest gap between them, and the longest work the UI thread did meanwhile.
    public static class ScrollProbe
    {
        // How late the watch timer has to come back to be logged as a stall.
        private const int StallMs = 250;

        // Silence after the last wheel event that ends a burst.
        private const int BurstQuietMs = 600;

        // A burst is logged when the longest frame gap or the longest UI work reaches this.
        private const int SlowMs = 100;

        /// <summary>
        /// Cap for each kind of line (stalls and bursts) for the life of the process.
        /// </summary>
        private const int MaxLines = 30;

        /// <summary>
        /// One monotonic clock in milliseconds for every timestamp below.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Wheel Delta value mapped to how many times it came during the current burst.
        /// </summary>
        private static readonly Dictionary<int, int> Deltas = new Dictionary<int, int>();
        /// <summary>
        /// Start time of each operation now running; each operation is keyed on its own, so nested
        /// operations are each timed.
        /// </summary>
        private static readonly Dictionary<DispatcherOperation, long> Running = new Dictionary<DispatcherOperation, long>();
        /// <summary>
        /// Duration and name of each operation that took 16 ms or more during the burst.
        /// </summary>
        private static readonly List<KeyValuePair<long, string>> LongWork = new List<KeyValuePair<long, string>>();

        private static int _stallLines;
        private static int _burstLines;

        private static Window _window;
        private static long _lastTick;

        private static bool _inBurst;
        private static long _burstStart;
        private static long _lastWheel;
        private static int _wheelEvents;
        private static string _target;
        private static int _scrollChanges;
        private static double _travel;
        private static double _largestJump;
        private static int _frames;
        private static long _lastFrame;
        private static long _longestFrameGap;
        private static long _workTotal;
        private static DispatcherTimer _burstTimer;
        /// <summary>
        /// Private field of DispatcherOperation. If the runtime lacks it, this stays null and
        /// NameOf prints "?".
        /// </summary>
        private static FieldInfo _methodField;

        public static void Attach(Window window)
        {
            try
            {
                _window = window;
                _methodField = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
                // At Background priority a tick only runs once higher-priority work is done, so a
                // late tick means the thread was busy.
                DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
                _lastTick = Clock.ElapsedMilliseconds;
                timer.Tick += OnWatchTick;
                timer.Start();
                // Registered with handledEventsToo, so wheel events already handled by an inner
                // ScrollViewer are still counted.
                window.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnWheel), true);
                window.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged), true);
                // Created here but only started by BeginBurst.
                _burstTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
                _burstTimer.Tick += OnBurstTimer;
                Logger.Info("Scroll watch armed (stalls over " + StallMs + " ms, wheel bursts with a gap over " + SlowMs + " ms)");
            }
            catch (Exception ex)
            {
                Logger.Warn("Scroll probe failed to arm", ex);
            }
        }

        private static void OnWatchTick(object sender, EventArgs e)
        {
            long now = Clock.ElapsedMilliseconds;
            // The 100 ms interval is taken off. A tick that arrives 480 ms after the last one is
            // 380 ms late, which is over 250, so it is logged.
            long late = now - _lastTick - 100;
            _lastTick = now;
            // The && means the counter only moves for a real stall, so only stalls use up the cap.
            if (late > StallMs && _stallLines++ < MaxLines)
            {
                Logger.Info("UI stall: the UI thread came back " + late + " ms late" + (_inBurst ? " (during a wheel burst on " + _target + ")" : string.Empty) + ", screen " + Where());
            }
        }

        private static void OnWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                long now = Clock.ElapsedMilliseconds;
                // The first wheel event of a burst fixes the target that the whole burst is named
                // after.
                if (!_inBurst)
                {
                    BeginBurst(now, e.OriginalSource as DependencyObject);
                }

                _lastWheel = now;
                _wheelEvents++;
                int count;
                // TryGetValue leaves count at 0 for a new delta, so the first one stores 1.
                Deltas.TryGetValue(e.Delta, out count);
                Deltas[e.Delta] = count + 1;
            }
            catch
            {
            }
        }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Changes outside a burst and changes that are only horizontal are ignored.
            if (!_inBurst || e.VerticalChange == 0)
            {
                return;
            }

            _scrollChanges++;
            double step = Math.Abs(e.VerticalChange);
            _travel += step;
            if (step > _largestJump)
            {
                _largestJump = step;
            }
        }

        /// <summary>
        /// Resets every counter, then subscribes the frame and operation hooks just for the burst,
        /// so their cost is only paid while the wheel is in use. _lastFrame starts at now, so the
        /// first gap is measured from the burst's start.
        /// </summary>
        private static void BeginBurst(long now, DependencyObject source)
        {
            _inBurst = true;
            _burstStart = now;
            _wheelEvents = 0;
            Deltas.Clear();
            _scrollChanges = 0;
            _travel = 0;
            _largestJump = 0;
            _frames = 0;
            _lastFrame = now;
            _longestFrameGap = 0;
            Running.Clear();
            LongWork.Clear();
            _workTotal = 0;
            _target = Describe(source);
            CompositionTarget.Rendering += OnFrame;
            DispatcherHooks hooks = _window.Dispatcher.Hooks;
            hooks.OperationStarted += OnOperationStarted;
            hooks.OperationCompleted += OnOperationEnded;
            hooks.OperationAborted += OnOperationEnded;
            _burstTimer.Start();
        }

        private static void OnBurstTimer(object sender, EventArgs e)
        {
            // The timer checks every 100 ms, so a burst ends between 600 and about 700 ms after
            // the last wheel event.
            if (Clock.ElapsedMilliseconds - _lastWheel < BurstQuietMs)
            {
                return;
            }

            EndBurst();
        }

        private static void EndBurst()
        {
            // The hooks are removed before the summary is built, so building it is not counted as
            // burst work.
            _burstTimer.Stop();
            CompositionTarget.Rendering -= OnFrame;
            DispatcherHooks hooks = _window.Dispatcher.Hooks;
            hooks.OperationStarted -= OnOperationStarted;
            hooks.OperationCompleted -= OnOperationEnded;
            hooks.OperationAborted -= OnOperationEnded;
            _inBurst = false;

            long worst = LongWork.Count == 0 ? 0 : LongWork.Max(pair => pair.Key);
            // For example, a longest frame gap of 40 ms with worst work of 30 ms logs nothing;
            // either one at 100 ms or more logs the burst.
            if (_longestFrameGap < SlowMs && worst < SlowMs)
            {
                // The renderer kept up and the UI thread never blocked: nothing to say.
                return;
            }

            // This check comes after the fast-burst return, so only slow bursts use up the cap.
            if (_burstLines++ >= MaxLines)
            {
                return;
            }

            try
            {
                // The duration includes the 600 ms quiet tail, and the floor avoids dividing by
                // zero. Wheel events from 1000 to 1400 ms give (400 + 600) / 1000 = 1.0 s, so 45
                // frames read as 45 fps.
                double seconds = Math.Max(0.001, (_lastWheel - _burstStart + BurstQuietMs) / 1000.0);
                // The six most frequent deltas, for example "120x14 240x3".
                string deltas = string.Join(" ", Deltas.OrderByDescending(pair => pair.Value).Take(6).Select(pair => pair.Key + "x" + pair.Value));
                // The four longest operations, as "<ms> ms Type.Method [Priority]".
                string work = string.Join("; ", LongWork.OrderByDescending(pair => pair.Key).Take(4).Select(pair => pair.Key + " ms " + pair.Value));
                Logger.Info(string.Format(CultureInfo.InvariantCulture,
                    "Slow wheel burst on {0}, screen {12}: {1:0.0} s, {2} wheel event(s) (delta x count: {3}), {4} scroll step(s), moved {5:0} px, largest jump {6:0} px, {7} frame(s) ({8:0} fps), longest frame gap {9} ms, UI work {10} ms, longest: {11}",
                    _target, seconds, _wheelEvents, deltas, _scrollChanges, _travel, _largestJump, _frames, _frames / seconds, _longestFrameGap, _workTotal,
                    work.Length == 0 ? "none over 16 ms" : work,
                    Where()));
            }
            catch (Exception ex)
            {
                Logger.Warn("Scroll probe summary failed", ex);
            }
        }

        private static void OnFrame(object sender, EventArgs e)
        {
            long now = Clock.ElapsedMilliseconds;
            // Measured against the previous frame, or against the burst's start for the first
            // frame.
            long gap = now - _lastFrame;
            _lastFrame = now;
            _frames++;
            if (gap > _longestFrameGap)
            {
                _longestFrameGap = gap;
            }
        }

        private static void OnOperationStarted(object sender, DispatcherHookEventArgs e)
        {
            if (e.Operation != null)
            {
                Running[e.Operation] = Clock.ElapsedMilliseconds;
            }
        }

        private static void OnOperationEnded(object sender, DispatcherHookEventArgs e)
        {
            long started;
            // An operation that started before the burst has no entry in Running and is skipped.
            if (e.Operation == null || !Running.TryGetValue(e.Operation, out started))
            {
                return;
            }

            Running.Remove(e.Operation);
            long took = Clock.ElapsedMilliseconds - started;
            _workTotal += took;
            // Work under 16 ms, about one frame at 60 Hz, counts toward the total but is not
            // listed.
            if (took < 16)
            {
                return;
            }

            LongWork.Add(new KeyValuePair<long, string>(took, NameOf(e.Operation)));
        }

        // The queued handler of an operation, read by reflection, with its priority.
        private static string NameOf(DispatcherOperation operation)
        {
            try
            {
                Delegate handler = _methodField == null ? null : _methodField.GetValue(operation) as Delegate;
                // The result reads "DeclaringType.Method [Priority]", with "?" for any part that
                // cannot be read.
                return (handler == null ? "?" : (handler.Method.DeclaringType == null ? "?" : handler.Method.DeclaringType.Name) + "." + handler.Method.Name) + " [" + operation.Priority + "]";
            }
            catch
            {
                return "? [" + operation.Priority + "]";
            }
        }

        // The scrollable list under the wheel, by its automation id or else its name.
        private static string Describe(DependencyObject source)
        {
            // Walks up the visual tree from the wheel's source. The first ItemsControl or
            // ScrollViewer with an automation id, or failing that a name, wins; unnamed ones are
            // passed over.
            for (DependencyObject item = source; item != null; item = VisualTreeHelper.GetParent(item))
            {
                FrameworkElement element = item as FrameworkElement;
                if (element == null)
                {
                    continue;
                }

                string automationId = AutomationProperties.GetAutomationId(element);
                if (item is ItemsControl || item is ScrollViewer)
                {
                    if (!string.IsNullOrEmpty(automationId))
                    {
                        return automationId;
                    }

                    if (!string.IsNullOrEmpty(element.Name))
                    {
                        return element.Name;
                    }
                }
            }

            // If nothing on the way up is named, the source's type name is used.
            return source == null ? "?" : source.GetType().Name;
        }

        private static string Where()
        {
            try
            {
                // The current view model's type name, with the kind of listing added for the mods
                // view; "?" when none can be read.
                MainViewModel main = _window == null ? null : _window.DataContext as MainViewModel;
                if (main == null)
                {
                    return "?";
                }

                string view = main.CurrentViewModel == null ? "?" : main.CurrentViewModel.GetType().Name;
                ModsViewModel mods = main.CurrentViewModel as ModsViewModel;
                if (mods != null)
                {
                    view += mods.IsAuthorsDirectory ? " (Authors)" : mods.ShowAllCategories ? " (All)" : " (one category)";
                }

                return view;
            }
            catch
            {
                return "?";
            }
        }
    }
}
