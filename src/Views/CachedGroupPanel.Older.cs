using System.Collections.Generic;
using System.Windows;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.Views
{
    public class CachedGroupPanel : LayoutFreezePanel
    {
        bool _visualsDetached;
        bool _ready;

        // A shared revision makes the panels that were detached during a theme or language change refresh their
        // inherited resources when they come back.
        static int _resourceRevision;
        int _detachedRevision;

        static CachedGroupPanel()
        {
            ThemeService.Applied += () => _resourceRevision++;
            LocalizationService.LanguageChanged += () => _resourceRevision++;
        }

        public CachedGroupPanel()
        {
            Loaded += (s, e) =>
            {
                _ready = true;
                UpdateChildren();
            };
            IsVisibleChanged += (s, e) => UpdateChildren();
        }

        // While detached the panel reports no visual children.
        protected override int VisualChildrenCount
        {
            get { return _visualsDetached ? 0 : base.VisualChildrenCount; }
        }

        void UpdateChildren()
        {
            // Before Loaded, visibility changes are ignored, so nothing is detached during initial
            // construction.
            if (!_ready)
            {
                return;
            }
            if (IsVisible)
            {
                if (!_visualsDetached)
                {
                    return;
                }
                // The children stay in the Children collection while detached, so re-adding their
                // visuals restores exactly the same set.
                foreach (UIElement child in Children)
                {
                    AddVisualChild(child);
                }
                _visualsDetached = false;
                // A theme or language switch while detached changed resources the children have not re-inherited.
                if (_detachedRevision != _resourceRevision)
                {
                    RefreshInheritedResources();
                }
                InvalidateMeasure();
                return;
            }
            if (!_visualsDetached)
            {
                _visualsDetached = true;
                // The revision at detach time is what a later theme or language change is compared
                // against.
                _detachedRevision = _resourceRevision;
                foreach (UIElement child in Children)
                {
                    RemoveVisualChild(child);
                }
            }
        }

        // Re-adding the children makes them re-inherit resources; pinning an inherited DataContext meanwhile keeps their
        // bindings on the same context.
        void RefreshInheritedResources()
        {
            // The children are copied first because clearing the collection would otherwise leave
            // nothing to re-add.
            UIElement[] children = new UIElement[Children.Count];
            Children.CopyTo(children, 0);
            List<FrameworkElement> rebound = new List<FrameworkElement>();
            foreach (UIElement child in children)
            {
                FrameworkElement element = child as FrameworkElement;
                // Only children whose DataContext is inherited are pinned; a locally set context
                // already survives the removal and is left alone.
                if (element != null && element.ReadLocalValue(FrameworkElement.DataContextProperty) == DependencyProperty.UnsetValue)
                {
                    element.SetValue(FrameworkElement.DataContextProperty, element.DataContext);
                    rebound.Add(element);
                }
            }
            // Clearing and re-adding detaches each child from the tree and attaches it again,
            // which is what makes it look its resources up afresh.
            Children.Clear();
            foreach (UIElement child in children)
            {
                Children.Add(child);
            }
            foreach (FrameworkElement element in rebound)
            {
                // Clearing the pinned value returns the child to inheriting, now from the
                // re-attached parent.
                element.ClearValue(FrameworkElement.DataContextProperty);
            }
        }
    }
}
