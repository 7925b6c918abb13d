// Stand-in for the Blend SDK's Arc shape and UnitType (Microsoft.Expression.Drawing), which are not
// served here: only what GarraVel uses. The arc is the ring sector of the ellipse that fills the
// shape's box, from StartAngle to EndAngle (degrees, 0 at the top, clockwise); ArcThickness is in
// pixels, or with UnitType.Percent a fraction of the radius (1 is a full pie).
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Microsoft.Expression.Media
{
    public enum UnitType
    {
        Pixel,
        Percent,
    }
}

namespace Microsoft.Expression.Shapes
{
    using Microsoft.Expression.Media;

    public class Arc : Shape
    {
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register("StartAngle", typeof(double), typeof(Arc), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register("EndAngle", typeof(double), typeof(Arc), new FrameworkPropertyMetadata(90.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ArcThicknessProperty = DependencyProperty.Register("ArcThickness", typeof(double), typeof(Arc), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty ArcThicknessUnitProperty = DependencyProperty.Register("ArcThicknessUnit", typeof(UnitType), typeof(Arc), new FrameworkPropertyMetadata(UnitType.Pixel, FrameworkPropertyMetadataOptions.AffectsRender));

        public double StartAngle { get => (double)GetValue(StartAngleProperty); set => SetValue(StartAngleProperty, value); }
        public double EndAngle { get => (double)GetValue(EndAngleProperty); set => SetValue(EndAngleProperty, value); }
        public double ArcThickness { get => (double)GetValue(ArcThicknessProperty); set => SetValue(ArcThicknessProperty, value); }
        public UnitType ArcThicknessUnit { get => (UnitType)GetValue(ArcThicknessUnitProperty); set => SetValue(ArcThicknessUnitProperty, value); }

        /// <summary>Takes the whole box it is given, like the ellipse it is drawn over.</summary>
        protected override Size MeasureOverride(Size constraint) => new Size();

        protected override Size ArrangeOverride(Size finalSize) => finalSize;

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The pen is built from Stroke and StrokeThickness only, so StrokeDashArray, line caps
            // and StrokeLineJoin have no effect in this stub, unlike the WPF Shape that the Blend
            // SDK Arc builds on, whose pen honours them.
            drawingContext.DrawGeometry(Fill, Stroke == null ? null : new Pen(Stroke, StrokeThickness), DefiningGeometry);
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                Size outer = new Size(RenderSize.Width / 2, RenderSize.Height / 2);
                double thickness = ArcThicknessUnit == UnitType.Percent ? Math.Min(1, ArcThickness) : Math.Min(1, ArcThickness / Math.Max(1e-9, Math.Min(outer.Width, outer.Height)));
                Size inner = new Size(outer.Width * (1 - thickness), outer.Height * (1 - thickness));
                double sweep = EndAngle - StartAngle;
                if (sweep == 0 || thickness <= 0 || outer.Width <= 0)
                    return Geometry.Empty;
                Point center = new Point(outer.Width, outer.Height);
                if (Math.Abs(sweep) >= 360)
                    return new GeometryGroup { FillRule = FillRule.EvenOdd, Children = { new EllipseGeometry(center, outer.Width, outer.Height), new EllipseGeometry(center, inner.Width, inner.Height) } };

                Func<Size, double, Point> at = (radius, angle) => new Point(center.X + radius.Width * Math.Sin(angle * Math.PI / 180), center.Y - radius.Height * Math.Cos(angle * Math.PI / 180));
                bool large = Math.Abs(sweep) > 180;
                SweepDirection forward = sweep > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
                var figure = new PathFigure { StartPoint = at(outer, StartAngle), IsClosed = true };
                figure.Segments.Add(new ArcSegment(at(outer, EndAngle), outer, 0, large, forward, true));
                if (thickness < 1)
                {
                    figure.Segments.Add(new LineSegment(at(inner, EndAngle), true));
                    figure.Segments.Add(new ArcSegment(at(inner, StartAngle), inner, 0, large, forward == SweepDirection.Clockwise ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, true));
                }
                else
                {
                    figure.Segments.Add(new LineSegment(center, true));
                }
                return new PathGeometry { Figures = { figure } };
            }
        }
    }
}
