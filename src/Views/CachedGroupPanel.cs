/*
 * Detaches this panel's children from the visual tree while it is hidden and reattaches them when
 * it becomes visible again. While detached, the children stay in Children but are not visual
 * children. A shared revision counter, bumped by theme and language changes, lets a panel that was
 * hidden across such a change refresh its children when it reappears.
 */
using System.Windows;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Views
{
    public class CachedGroupPanel : LayoutFreezePanel
    {
        private bool _visualsDetached;
        private bool _ready;
        /// <summary>
        /// This counter is shared by every instance. Comparing it with _detachedRevision tells a
        /// panel whether a theme or language change happened while it was hidden.
        /// </summary>
        private static int _resourceRevision;
        private int _detachedRevision;

        static CachedGroupPanel()
        {
            ThemeService.Applied += () => _resourceRevision++;
            LocalizationService.LanguageChanged += () => _resourceRevision++;
        }

        public CachedGroupPanel()
        {
            // Until Loaded fires, UpdateChildren returns at once, so visibility changes before the
            // first load never detach anything.
            Loaded += (sender, args) =>
            {
                _ready = true;
                UpdateChildren();
            };
            IsVisibleChanged += (sender, args) => UpdateChildren();
        }

        /// <summary>
        /// Reporting zero while detached means WPF walks no children for rendering or hit-testing.
        /// </summary>
        protected override int VisualChildrenCount => _visualsDetached ? 0 : base.VisualChildrenCount;

        private void UpdateChildren()
        {
            if (!_ready) return;
            if (IsVisible)
            {
                if (!_visualsDetached) return;
                foreach (UIElement child in Children) AddVisualChild(child);
                _visualsDetached = false;
                if (_detachedRevision != _resourceRevision) RefreshInheritedResources();
                InvalidateMeasure();
            }
            else if (!_visualsDetached)
            {
                _visualsDetached = true;
                _detachedRevision = _resourceRevision;
                foreach (UIElement child in Children) RemoveVisualChild(child);
            }
        }

        /// <summary>
        /// Copies the children into an array first, because Children is cleared and refilled below.
        /// Removing and re-adding each child re-parents it, so inherited values and resource
        /// lookups are resolved again. During the swap, a child without a local DataContext gets
        /// its current inherited one pinned, so its bindings keep their source. The pin is cleared
        /// afterwards so inheritance resumes.
        /// </summary>
        private void RefreshInheritedResources()
        {
            var elements = new UIElement[Children.Count];
            Children.CopyTo(elements, 0);
            var refreshed = new System.Collections.Generic.List<FrameworkElement>();
            foreach (var child in elements)
            {
                var element = child as FrameworkElement;
                if (element != null && element.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
                {
                    element.SetValue(FrameworkElement.DataContextProperty, element.DataContext);
                    refreshed.Add(element);
                }
            }
            Children.Clear();
            foreach (var child in elements) Children.Add(child);
            foreach (var element in refreshed) element.ClearValue(FrameworkElement.DataContextProperty);
        }
    }
}
