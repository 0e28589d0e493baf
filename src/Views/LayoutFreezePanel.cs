using System.Windows;
using System.Windows.Controls;

namespace Calvomex.ModManager.Views
{
    /// <summary>
    /// A vertical stack that can be frozen: while frozen it keeps the size it last measured and
    /// neither measures nor arranges its children, so a width change passes it by. Thaw lays it
    /// out again.
    /// </summary>
    public class LayoutFreezePanel : StackPanel
    {
        private bool _frozen;
        private Size _measured;

        public void Freeze()
        {
            _frozen = true;
        }

        public void Thaw()
        {
            if (!_frozen) return;
            _frozen = false;
            InvalidateMeasure();
            InvalidateArrange();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            if (_frozen) return _measured;
            _measured = base.MeasureOverride(constraint);
            return _measured;
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            return _frozen ? arrangeSize : base.ArrangeOverride(arrangeSize);
        }
    }
}
