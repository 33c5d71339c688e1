// Stand-in for System.Windows.Forms.DataVisualization (the Chart control). Mono ships an assembly
// of that name whose collections throw NotImplementedException, so the table-performance chart
// could not open. This one holds only the members TablePerformance uses and draws them plainly:
// one horizontal bar a point, its X label beside it and its Label at the bar's end, with the Y
// axis title below. The program references it in place of the framework's.
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Bar }

    public class Chart : Control
    {
        public Chart()
        {
            DoubleBuffered = true; ResizeRedraw = true;
            ChartAreas = new ChartAreaCollection();
            Series = new SeriesCollection(Invalidate);
        }

        public ChartAreaCollection ChartAreas { get; private set; }
        public SeriesCollection Series { get; private set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Series.Count == 0) return;
            var points = Series[0].Points;
            string title = ChartAreas.Count > 0 ? ChartAreas[0].AxisY.Title : null;
            int bottom = Height - (string.IsNullOrEmpty(title) ? 0 : Font.Height + 6);
            if (!string.IsNullOrEmpty(title)) TextRenderer.DrawText(e.Graphics, title, Font, new Rectangle(0, bottom, Width, Font.Height + 6), ForeColor);
            if (points.Count == 0) return;
            int labels = points.Max(p => TextRenderer.MeasureText(p.X, Font).Width) + 12, row = Math.Max(1, bottom / points.Count);
            double largest = Math.Max(1e-9, points.Max(p => Math.Abs(p.Y)));
            using (var brush = new SolidBrush(Series[0].Color))
                for (int i = 0; i < points.Count; i++)
                {
                    var top = i * row;
                    TextRenderer.DrawText(e.Graphics, points[i].X, Font, new Rectangle(0, top, labels, row), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                    // Interval, MajorGrid, LabelStyle.Format, ToolTip and ChartType are stored but
                    // never used in drawing, and only Series[0] is drawn; the real Chart uses them
                    // in rendering.
                    int length = (int)((Width - labels - 110) * Math.Abs(points[i].Y) / largest);
                    e.Graphics.FillRectangle(brush, labels, top + row / 5, Math.Max(0, length), Math.Max(1, row * 3 / 5));
                    if (Series[0].IsValueShownAsLabel) TextRenderer.DrawText(e.Graphics, points[i].Label, Font, new Rectangle(labels + length + 4, top, 106, row), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
                }
        }
    }

    public class ChartAreaCollection : Collection<ChartArea> { }

    public class ChartArea
    {
        public ChartArea(string name) { Name = name; AxisX = new Axis(); AxisY = new Axis(); }
        public string Name { get; set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
    }

    public class Axis
    {
        public double Interval { get; set; }
        public string Title { get; set; }
        public Grid MajorGrid { get; } = new Grid();
        public LabelStyle LabelStyle { get; } = new LabelStyle();
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; }
    }

    public class LabelStyle
    {
        public string Format { get; set; }
    }

    public class SeriesCollection : Collection<Series>
    {
        readonly Action changed;
        internal SeriesCollection(Action changed) { this.changed = changed; }
        protected override void InsertItem(int index, Series item) { item.Points.Changed = changed; base.InsertItem(index, item); changed(); }
    }

    public class Series
    {
        public Series(string name) { Name = name; Points = new DataPointCollection(); }
        public string Name { get; set; }
        public SeriesChartType ChartType { get; set; }
        public bool IsValueShownAsLabel { get; set; }
        /// <summary>
        /// A new series defaults to SteelBlue here, whereas in the real Chart it starts as
        /// Color.Empty and takes its colour from the palette.
        /// </summary>
        public Color Color { get; set; } = Color.SteelBlue;
        public DataPointCollection Points { get; private set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        internal Action Changed = delegate { };
        public int AddXY(object xValue, double yValue) { Add(new DataPoint { X = Convert.ToString(xValue), Y = yValue }); Changed(); return Count - 1; }
        protected override void ClearItems() { base.ClearItems(); Changed(); }
    }

    public class DataPoint
    {
        internal string X;
        internal double Y;
        public string Label { get; set; }
        public string ToolTip { get; set; }
    }
}
