using System;
using System.Windows;
using System.Windows.Media;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// Interface size for the whole window: a single LayoutTransform on the root grid scales
    /// every fixed-size control together.
    /// </summary>
    public static class UiScaleService
    {
        /// <summary>The range offered in Settings.</summary>
        public const double Minimum = 1.0;
        public const double Maximum = 2.0;

        /// <summary>The steps the Settings slider snaps to.</summary>
        private static readonly double[] Steps = { 1.0, 1.25, 1.5, 1.75, 2.0 };

        /// <summary>The snap steps the current display can show at the base minimum size.</summary>
        public static double[] Available()
        {
            double workWidth = SystemParameters.WorkArea.Width;
            double workHeight = SystemParameters.WorkArea.Height;
            // Before the window attaches, the layout floor is still unknown: 960x600 is the
            // assumed MinWidth/MinHeight.
            double baseWidth = _baseMinWidth > 0 ? _baseMinWidth : 960;
            double baseHeight = _baseMinHeight > 0 ? _baseMinHeight : 600;
            // For example, a 1920×1040 work area with a 960×600 base gives min(2.0, 1.73) = 1.73,
            // so steps up to 1.5 are offered.
            double room = Math.Min(workWidth / baseWidth, workHeight / baseHeight);
            // The 0.001 tolerance admits a step that equals the room up to rounding.
            double[] fits = Array.FindAll(Steps, step => step <= room + 0.001);
            // Never empty: 1.0 is offered even on a display smaller than the base size.
            return fits.Length > 0 ? fits : new[] { Minimum };
        }

        public static double Current { get; private set; } = 1.0;

        private static Window _window;
        private static ScaleTransform _transform;
        private static double _baseMinWidth;
        private static double _baseMinHeight;

        /// <summary>
        /// Snaps an arbitrary configured value to the largest available step not above it,
        /// or to the smallest available step.
        /// </summary>
        public static double Sanitize(double value)
        {
            // NaN, infinity, zero and negative values give 1.0 without consulting the display.
            if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            {
                return Minimum;
            }

            double[] available = Available();
            // Values below every step snap to the smallest one. For example, 1.6 gives 1.5, and
            // 3.0 on a display that fits up to 1.5 also gives 1.5.
            double best = available[0];
            foreach (double step in available)
            {
                if (step <= value + 0.001)
                {
                    best = step;
                }
            }

            return best;
        }

        /// <summary>
        /// Binds the shell to its transform once; the window's minimum size grows with the scale.
        /// </summary>
        public static void Attach(Window window, ScaleTransform transform)
        {
            _window = window;
            _transform = transform;
            // The minimum sizes read here become the unscaled base, so they must be taken before
            // any scale is applied to this window.
            _baseMinWidth = window.MinWidth;
            _baseMinHeight = window.MinHeight;
            // Applies a scale chosen before the window existed.
            Apply(Current);
        }

        public static void Apply(double scale)
        {
            double previous = Current;
            // Current is updated even without a window, so Attach can apply it later.
            Current = Sanitize(scale);
            if (_transform == null || _window == null)
            {
                return;
            }

            try
            {
                _transform.ScaleX = Current;
                _transform.ScaleY = Current;
                _window.MinWidth = _baseMinWidth * Current;
                _window.MinHeight = _baseMinHeight * Current;
                // A normal window is resized by the proportional change, kept within the
                // work area and moved back onto it where it would overflow.
                if (_window.WindowState == WindowState.Normal && previous > 0 && Math.Abs(Current - previous) > 0.001)
                {
                    // For example, going from 1.0 to 1.5 turns a 1000-wide window into 1500,
                    // capped at the work-area width and never below the new MinWidth.
                    double change = Current / previous;
                    Rect work = SystemParameters.WorkArea;
                    _window.Width = Math.Max(_window.MinWidth, Math.Min(work.Width, _window.Width * change));
                    _window.Height = Math.Max(_window.MinHeight, Math.Min(work.Height, _window.Height * change));
                    if (_window.Left + _window.Width > work.Right)
                    {
                        // Shifted just enough to fit. A window wider than the work area is pinned
                        // to the left edge.
                        _window.Left = Math.Max(work.Left, work.Right - _window.Width);
                    }

                    if (_window.Top + _window.Height > work.Bottom)
                    {
                        _window.Top = Math.Max(work.Top, work.Bottom - _window.Height);
                    }
                }
                else if (_window.WindowState == WindowState.Normal)
                {
                    // With no change in scale, a window smaller than the new minimum grows to it.
                    if (_window.Width < _window.MinWidth)
                    {
                        _window.Width = _window.MinWidth;
                    }

                    if (_window.Height < _window.MinHeight)
                    {
                        _window.Height = _window.MinHeight;
                    }
                }
            }
            catch (Exception exc)
            {
                // Current has already changed, even when applying it to the window fails.
                Logger.Error("Failed to apply the interface scale", exc);
            }
        }
    }
}
