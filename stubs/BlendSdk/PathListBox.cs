// Stand-in for the Blend SDK's PathListBox (Microsoft.Expression.Controls), which is not served
// here: only what GarraVel uses. A ListBox that lays its items along the outline of each
// LayoutPath's SourceElement, in that element's place on screen (its render transform included,
// so the items follow it when it turns).
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Microsoft.Expression.Controls
{
    public enum Orientation
    {
        /// <summary>Items stay upright.</summary>
        None,
        /// <summary>Items are turned along the path.</summary>
        OrientToPath,
    }

    public enum Distribution
    {
        /// <summary>The first item at Start, the last at the path's end.</summary>
        Even,
        /// <summary>Items spaced evenly over the whole path, as round a closed outline.</summary>
        Padded,
    }

    public class LayoutPath
    {
        public FrameworkElement SourceElement { get; set; }
        public Orientation Orientation { get; set; }
        public Distribution Distribution { get; set; }
        /// <summary>Fraction of the path's length where the first item sits.</summary>
        public double Start { get; set; }
    }

    public class PathListBox : ListBox
    {
        public ObservableCollection<LayoutPath> LayoutPaths { get; } = new ObservableCollection<LayoutPath>();

        public PathListBox()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(PathPanel)));
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        }
    }

    /// <summary>The items panel: splits the items evenly among the paths and places them on each.</summary>
    public class PathPanel : Panel
    {
        private string placed = "";

        public PathPanel()
        {
            Loaded += (sender, e) => CompositionTarget.Rendering += CheckPaths;
            Unloaded += (sender, e) => CompositionTarget.Rendering -= CheckPaths;
        }

        private LayoutPath[] Paths()
        {
            var owner = ItemsControl.GetItemsOwner(this) as PathListBox;
            return owner == null ? new LayoutPath[0] : owner.LayoutPaths.Where(p => p.SourceElement != null && p.SourceElement.FindCommonVisualAncestor(this) != null).ToArray();
        }

        /// <summary>Where each source element stands: its transform to this panel and its size.</summary>
        private string Where(LayoutPath[] paths) =>
            string.Join(";", paths.Select(p => ((Transform)p.SourceElement.TransformToVisual(this)).Value + " " + p.SourceElement.RenderSize));

        /// <summary>Lays the items out again when a source element has moved, turned or resized.</summary>
        private void CheckPaths(object sender, EventArgs e)
        {
            if (Where(Paths()) != placed)
                InvalidateArrange();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement child in InternalChildren)
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            LayoutPath[] paths = Paths();
            placed = Where(paths);
            int count = InternalChildren.Count;
            for (int k = 0; k < paths.Length; k++)
            {
                LayoutPath layout = paths[k];
                Geometry outline = layout.SourceElement is Shape shape ? shape.RenderedGeometry.Clone() : new RectangleGeometry(new Rect(layout.SourceElement.RenderSize));
                outline.Transform = (Transform)layout.SourceElement.TransformToVisual(this);
                PathGeometry path = outline.GetFlattenedPathGeometry();
                if (path.Figures.Count == 0)
                    continue; // not laid out yet: the next frame's check comes back
                int first = k * count / paths.Length, items = (k + 1) * count / paths.Length - first;
                for (int i = 0; i < items; i++)
                {
                    double fraction = layout.Distribution == Distribution.Padded ? (layout.Start + (double)i / items) % 1
                        : items < 2 ? layout.Start : layout.Start + i * (1 - layout.Start) / (items - 1);
                    path.GetPointAtFractionLength(fraction, out Point point, out Point tangent);
                    UIElement child = InternalChildren[first + i];
                    child.Arrange(new Rect(new Point(point.X - child.DesiredSize.Width / 2, point.Y - child.DesiredSize.Height / 2), child.DesiredSize));
                    child.RenderTransformOrigin = new Point(0.5, 0.5);
                    child.RenderTransform = layout.Orientation == Orientation.OrientToPath ? new RotateTransform(Math.Atan2(tangent.Y, tangent.X) * 180 / Math.PI) : Transform.Identity;
                }
            }
            if (paths.Length == 0)
                foreach (UIElement child in InternalChildren)
                    child.Arrange(new Rect());
            return finalSize;
        }
    }
}
