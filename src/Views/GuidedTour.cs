/*
 * Overlays one guided-tour step: it shades the surface except for a rounded cut-out around a
 * target rectangle, sizes and places an explanatory card beside it, and draws an arrow from the
 * card to the target. ShowStep stores a callback that returns the target bounds, resets the cached
 * geometry and lays out at once. After that, every LayoutUpdated re-runs PositionCard, which
 * redraws only when the target, surface or card size changed. The Back, Next and Skip buttons only
 * raise MoveRequested with -1 or +1, or SkipRequested, leaving the owner to call ShowStep or
 * HideTour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Calvomex.ModManager.Views
{
    public partial class GuidedTour
    {
        /// <summary>
        /// Queried on every layout pass so the cut-out follows a moving target; an empty Rect means
        /// there is no target, and the card is then centred.
        /// </summary>
        Func<Rect> _targetBounds;
        // Last computed geometry. LayoutUpdated fires often, so the work is skipped when nothing changed.
        Rect _lastTarget = Rect.Empty;
        Size _lastSize;
        Size _lastCardSize;

        public bool IsOpen
        {
            get { return Visibility == Visibility.Visible; }
        }

        public event Action<int> MoveRequested;
        public event Action SkipRequested;

        public GuidedTour()
        {
            InitializeComponent();
            LayoutUpdated += (s, e) => PositionCard();
        }

        public void ShowStep(string key, int index, int count, Func<Rect> targetBounds, string bodyKey = null)
        {
            _targetBounds = targetBounds;
            // Force one reposition for the new step.
            _lastTarget = Rect.Empty;
            // Resetting the target alone would not force a redraw when the new step also has no
            // target, since Rect.Empty would still match; Size.Empty never equals a real surface
            // size.
            _lastSize = Size.Empty;
            Heading.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "Tour." + key + ".Title");
            // A step may take its body text from another key.
            Body.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, bodyKey ?? "Tour." + key + ".Body");
            // The counter is 1-based: index 2 of 5 formats as 3 and 5.
            Counter.Text = string.Format((string)FindResource("Tour.Progress"), index + 1, count);
            BackButton.IsEnabled = index > 0;
            NextButton.SetResourceReference(Wpf.Ui.Controls.Button.ContentProperty, index == count - 1 ? "Tour.Finish" : "Tour.Next");
            Visibility = Visibility.Visible;
            // Lay out now so the card is sized for the new text before it is positioned.
            UpdateLayout();
            PositionCard();
            NextButton.Focus();
            // Clearing first stops a pulse left over from the previous step; with client-area
            // animation off, the spotlight stays at its base opacity.
            Spotlight.BeginAnimation(OpacityProperty, null);
            if (SystemParameters.ClientAreaAnimation)
            {
                // Fades 0.55 to 1 and back, twice; FillBehavior.Stop then returns the opacity to
                // its local value.
                Spotlight.BeginAnimation(OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(650))
                {
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2),
                    FillBehavior = FillBehavior.Stop
                });
            }
        }

        public void HideTour()
        {
            Visibility = Visibility.Collapsed;
            Spotlight.BeginAnimation(OpacityProperty, null);
            _targetBounds = null;
        }

        void PositionCard()
        {
            // Skips passes made before the overlay has a usable size, and any pass after HideTour
            // cleared the callback.
            if (!IsOpen || _targetBounds == null || ActualWidth < 100 || ActualHeight < 100)
            {
                return;
            }
            Size surface = new Size(ActualWidth, ActualHeight);
            Rect target = _targetBounds();
            if (!target.IsEmpty)
            {
                target.Inflate(8, 8);
            }
            // Surface 300 wide gives 268; 800 gives 360; 150 gives 180.
            double width = Math.Min(360, Math.Max(180, surface.Width - 32));
            if (!target.IsEmpty)
            {
                // Example: surface 800x600, inflated target from x 100 to 300 and y 100 to 500,
                // gives sideSpace 456 and vertSpace 56, so the card may stand beside it and stays
                // 360 wide.
                double sideSpace = Math.Max(target.Left, surface.Width - target.Right) - 44;
                double vertSpace = Math.Max(target.Top, surface.Height - target.Bottom) - 44;
                if (sideSpace >= 180 && (target.Height > surface.Height / 2 || sideSpace > vertSpace))
                {
                    width = Math.Min(width, sideSpace);
                }
            }
            Card.Width = width;
            double maxHeight = Math.Max(80, surface.Height - 32);
            if (!target.IsEmpty)
            {
                double sideSpace = Math.Max(target.Left, surface.Width - target.Right) - 44;
                // A card wider than the gap beside the target ends up above or below it, so its
                // height is capped to that gap, but only when the gap is at least 180.
                if (sideSpace < width)
                {
                    double vertSpace = Math.Max(target.Top, surface.Height - target.Bottom) - 44;
                    if (vertSpace >= 180)
                    {
                        maxHeight = Math.Min(maxHeight, vertSpace);
                    }
                }
            }
            Card.MaxHeight = maxHeight;
            // Measuring at the constrained size makes DesiredSize reflect the wrapped text, which
            // is why the card size is part of the cache check.
            Card.Measure(new Size(Card.Width, Card.MaxHeight));
            Size cardSize = Card.DesiredSize;
            if (target == _lastTarget && surface == _lastSize && cardSize == _lastCardSize)
            {
                return;
            }
            _lastTarget = target;
            _lastSize = surface;
            _lastCardSize = cardSize;
            // EvenOdd makes the target rectangle cut a hole in the full-surface rectangle instead
            // of adding to it.
            GeometryGroup shade = new GeometryGroup() { FillRule = FillRule.EvenOdd };
            shade.Children.Add(new RectangleGeometry(new Rect(surface)));
            if (!target.IsEmpty)
            {
                shade.Children.Add(new RectangleGeometry(target, 8, 8));
            }
            Shade.Data = shade;
            Spotlight.Visibility = Arrow.Visibility = target.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (target.IsEmpty)
            {
                Canvas.SetLeft(Card, (surface.Width - cardSize.Width) / 2);
                Canvas.SetTop(Card, (surface.Height - cardSize.Height) / 2);
                return;
            }
            Canvas.SetLeft(Spotlight, target.Left);
            Canvas.SetTop(Spotlight, target.Top);
            Spotlight.Width = target.Width;
            Spotlight.Height = target.Height;
            // Try each side of the target, clamped onto the surface.
            Point centre = new Point(target.Left + target.Width / 2, target.Top + target.Height / 2);
            // Candidates are tried right, left, below, then above; the strict comparison lets an
            // earlier side win ties.
            Point[] candidates =
            {
                new Point(target.Right + 28, centre.Y - cardSize.Height / 2),
                new Point(target.Left - 28 - cardSize.Width, centre.Y - cardSize.Height / 2),
                new Point(centre.X - cardSize.Width / 2, target.Bottom + 28),
                new Point(centre.X - cardSize.Width / 2, target.Top - 28 - cardSize.Height)
            };
            Rect bestCard = new Rect();
            double bestScore = double.MaxValue;
            foreach (Point candidate in candidates)
            {
                Rect placed = new Rect(new Point(Clamp(candidate.X, 16, surface.Width - cardSize.Width - 16),
                    Clamp(candidate.Y, 16, surface.Height - cardSize.Height - 16)), cardSize);
                // Weight covering the target far above the clamping distance: a shorter move must never win by overlapping
                Rect overlap = Rect.Intersect(placed, target);
                double overlapArea = overlap.IsEmpty ? 0 : overlap.Width * overlap.Height;
                // A candidate shifted 40 pixels by clamping scores 40; any overlap of even one
                // square pixel scores at least 1000.
                double score = overlapArea * 1000 + (placed.Location - candidate).Length;
                if (score < bestScore)
                {
                    bestCard = placed;
                    bestScore = score;
                }
            }
            Canvas.SetLeft(Card, bestCard.Left);
            Canvas.SetTop(Card, bestCard.Top);
            // A card clear of the target horizontally gets a sideways arrow; otherwise the arrow
            // runs vertically.
            if (bestCard.Left >= target.Right || bestCard.Right <= target.Left)
            {
                bool onRight = bestCard.Left >= target.Right;
                // The anchor stays at least 18 pixels from the card's corners, and the tip at
                // least 4 pixels inside the target's edge.
                Point anchor = new Point(onRight ? bestCard.Left : bestCard.Right, Clamp(centre.Y, bestCard.Top + 18, bestCard.Bottom - 18));
                Point tip = new Point(onRight ? target.Right : target.Left, Clamp(anchor.Y, target.Top + 4, target.Bottom - 4));
                DrawArrow(anchor, tip);
            }
            else
            {
                bool below = bestCard.Top >= target.Bottom;
                Point anchor = new Point(Clamp(centre.X, bestCard.Left + 18, bestCard.Right - 18), below ? bestCard.Top : bestCard.Bottom);
                Point tip = new Point(Clamp(anchor.X, target.Left + 4, target.Right - 4), below ? target.Bottom : target.Top);
                DrawArrow(anchor, tip);
            }
        }

        // When max falls below min, min wins.
        static double Clamp(double value, double min, double max)
        {
            // A card 400 wide on a 380-wide surface gives a max of -36, so it is placed at 16.
            return Math.Max(min, Math.Min(Math.Max(min, max), value));
        }

        void DrawArrow(Point anchor, Point tip)
        {
            Vector direction = tip - anchor;
            // Under one pixel the direction cannot be normalised meaningfully, so no arrow is
            // drawn.
            if (direction.Length < 1)
            {
                Arrow.Data = null;
                return;
            }
            direction.Normalize();
            // The barbs sit 9 pixels back from the tip and 5 pixels to each side of the shaft.
            Vector side = new Vector(-direction.Y, direction.X) * 5;
            Point barb = tip - direction * 9;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext c = geometry.Open())
            {
                // Figures are open and unfilled, so only the stroked shaft and the two barb lines
                // render.
                c.BeginFigure(anchor, false, false);
                c.LineTo(tip, true, false);
                c.BeginFigure(barb + side, false, false);
                c.LineTo(tip, true, false);
                c.LineTo(barb - side, true, false);
            }
            // Frozen geometry cannot be changed afterwards; a new one is built for each redraw.
            geometry.Freeze();
            Arrow.Data = geometry;
        }

        /// <summary>
        /// The owner turns these -1 and +1 deltas into a new step index.
        /// </summary>
        void OnBack(object sender, RoutedEventArgs e) { MoveRequested?.Invoke(-1); }
        void OnNext(object sender, RoutedEventArgs e) { MoveRequested?.Invoke(1); }
        void OnSkip(object sender, RoutedEventArgs e) { SkipRequested?.Invoke(); }
    }
}
