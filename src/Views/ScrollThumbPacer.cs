using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// Moves a list at most once per drawn frame while its scrollbar thumb is dragged. Every
    /// mouse move asks for a new offset, and a long list that lays itself out for each of them
    /// falls behind the pointer; only the latest offset of a frame is applied.
    /// </summary>
    internal static class ScrollThumbPacer
    {
        private static ScrollViewer _viewer;
        private static double? _vertical;
        private static double? _horizontal;
        private static bool _queued;

        public static void Start()
        {
            EventManager.RegisterClassHandler(typeof(ScrollViewer), CommandManager.PreviewExecutedEvent,
                new ExecutedRoutedEventHandler(OnPreviewExecuted));
        }

        // The scrollbar asks its ScrollViewer for the offset with these commands while the thumb moves.
        private static void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            bool vertical = e.Command == ScrollBar.ScrollToVerticalOffsetCommand;
            if (!vertical && e.Command != ScrollBar.ScrollToHorizontalOffsetCommand) return;
            // The preview tunnels through every outer ScrollViewer too; only its target is paced.
            if (!ReferenceEquals(e.OriginalSource, sender) || !(e.Parameter is double offset)) return;
            var viewer = (ScrollViewer)sender;
            if (_viewer != null && _viewer != viewer) Flush();
            _viewer = viewer;
            if (vertical) _vertical = offset;
            else _horizontal = offset;
            e.Handled = true;
            if (_queued) return;
            _queued = true;
            CompositionTarget.Rendering += OnRendering;
        }

        private static void OnRendering(object sender, EventArgs e)
        {
            Flush();
        }

        private static void Flush()
        {
            if (_queued)
            {
                CompositionTarget.Rendering -= OnRendering;
                _queued = false;
            }
            var viewer = _viewer;
            _viewer = null;
            if (viewer == null) return;
            if (_vertical.HasValue) viewer.ScrollToVerticalOffset(_vertical.Value);
            if (_horizontal.HasValue) viewer.ScrollToHorizontalOffset(_horizontal.Value);
            _vertical = null;
            _horizontal = null;
        }
    }
}
