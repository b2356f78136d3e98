// Stand-in for System.Windows.Forms.DataVisualization (Chart and the members that MainForm uses):
// Mono's copy throws NotImplementedException in Chart.BeginInit. It draws the background, the
// title, each chart area with its axes, interval grid lines and axis titles, and each series as a
// line.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType { Point, FastPoint, Line, FastLine }

    public enum ChartDashStyle { NotSet, Dash, DashDot, DashDotDot, Dot, Solid }

    /// <summary>A list whose items are also found by their Name.</summary>
    public class NamedCollection<T> : Collection<T> where T : ChartNamedElement
    {
        public T this[string name]
        {
            get
            {
                foreach (T item in this)
                {
                    if (item.Name == name)
                    {
                        return item;
                    }
                }
                throw new ArgumentException("No chart element is named " + name);
            }
        }
    }

    public class ChartNamedElement
    {
        public string Name { get; set; }
    }

    public class Grid
    {
        public Color LineColor { get; set; } = Color.Black;
    }

    public class Cursor
    {
        public Color LineColor { get; set; } = Color.Red;
    }

    public class Axis
    {
        /// <summary>
        /// An Interval of 0 draws no grid lines or labels in this stub, unlike the library, which
        /// then picks an interval itself.
        /// </summary>
        public double Interval { get; set; }
        public Color LineColor { get; set; } = Color.Black;
        public Grid MajorGrid { get; } = new Grid();
        /// <summary>
        /// NaN is used as it stands here, so an axis with no set range gives no usable positions;
        /// the library reads NaN as automatic and scales the axis to the data.
        /// </summary>
        public double Maximum { get; set; } = double.NaN;
        public double Minimum { get; set; } = double.NaN;
        public string Title { get; set; } = "";
    }

    public class ChartArea : ChartNamedElement
    {
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Color BackColor { get; set; } = Color.Empty;
        public Color BackSecondaryColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Black;
        public ChartDashStyle BorderDashStyle { get; set; }
        public Cursor CursorX { get; } = new Cursor();
    }

    public class Legend : ChartNamedElement
    {
        public bool Enabled { get; set; } = true;
    }

    public class Title : ChartNamedElement
    {
        public Font Font { get; set; }
        public string Text { get; set; } = "";
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double YValue { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddXY(double xValue, double yValue)
        {
            Add(new DataPoint { XValue = xValue, YValue = yValue });
            return Count - 1;
        }
    }

    public class Series : ChartNamedElement
    {
        public string ChartArea { get; set; } = "";
        public SeriesChartType ChartType { get; set; } = SeriesChartType.Line;
        public Color Color { get; set; } = Color.Empty;
        public Color LabelForeColor { get; set; } = Color.Black;
        public string Legend { get; set; } = "";
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class Chart : Control, ISupportInitialize
    {
        // Colours of series that set none, in the order they were added.
        private static readonly Color[] palette = { Color.Red, Color.Lime, Color.DodgerBlue, Color.Yellow };

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public NamedCollection<ChartArea> ChartAreas { get; } = new NamedCollection<ChartArea>();
        public NamedCollection<Legend> Legends { get; } = new NamedCollection<Legend>();
        public NamedCollection<Series> Series { get; } = new NamedCollection<Series>();
        public NamedCollection<Title> Titles { get; } = new NamedCollection<Title>();
        public Color BackImageTransparentColor { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Rectangle plot = new Rectangle(45, 10, Width - 60, Height - 50);
            foreach (Title title in Titles)
            {
                Font font = title.Font ?? Font;
                SizeF size = g.MeasureString(title.Text, font);
                g.DrawString(title.Text, font, Brushes.Black, (Width - size.Width) / 2, plot.Top);
                plot.Y += (int)size.Height + 4;
                plot.Height -= (int)size.Height + 4;
            }
            foreach (ChartArea area in ChartAreas)
            {
                DrawArea(g, area, plot);
            }
        }

        private void DrawArea(Graphics g, ChartArea area, Rectangle plot)
        {
            Axis x = area.AxisX;
            Axis y = area.AxisY;
            using (SolidBrush back = new SolidBrush(area.BackColor.IsEmpty ? BackColor : area.BackColor))
            {
                g.FillRectangle(back, plot);
            }
            Func<double, float> toX = v => plot.Left + (float)((v - x.Minimum) / (x.Maximum - x.Minimum) * plot.Width);
            Func<double, float> toY = v => plot.Bottom - (float)((v - y.Minimum) / (y.Maximum - y.Minimum) * plot.Height);
            using (Pen xGrid = new Pen(x.MajorGrid.LineColor))
            using (Pen yGrid = new Pen(y.MajorGrid.LineColor))
            {
                for (double v = x.Minimum; x.Interval > 0 && v <= x.Maximum; v += x.Interval)
                {
                    g.DrawLine(xGrid, toX(v), plot.Top, toX(v), plot.Bottom);
                    g.DrawString(v.ToString(), Font, Brushes.Black, toX(v) - 8, plot.Bottom + 2);
                }
                for (double v = y.Minimum; y.Interval > 0 && v <= y.Maximum; v += y.Interval)
                {
                    g.DrawLine(yGrid, plot.Left, toY(v), plot.Right, toY(v));
                    g.DrawString(v.ToString(), Font, Brushes.Black, plot.Left - 28, toY(v) - 7);
                }
            }
            using (Pen border = new Pen(area.BorderColor))
            {
                g.DrawRectangle(border, plot);
            }
            g.DrawString(x.Title, Font, Brushes.Black, plot.Left + plot.Width / 2 - 15, plot.Bottom + 16);
            g.DrawString(y.Title, Font, Brushes.Black, 2, plot.Top - 16);
            int index = 0;
            foreach (Series series in Series)
            {
                Color color = series.Color.IsEmpty ? palette[index % palette.Length] : series.Color;
                index++;
                if (series.ChartArea != area.Name || series.Points.Count < 2)
                {
                    continue;
                }
                // ChartType is ignored: every series is drawn as a line, Point and FastPoint too,
                // which the library draws as markers only.
                PointF[] line = new PointF[series.Points.Count];
                for (int i = 0; i < line.Length; i++)
                {
                    line[i] = new PointF(toX(series.Points[i].XValue), toY(series.Points[i].YValue));
                }
                using (Pen pen = new Pen(color))
                {
                    g.DrawLines(pen, line);
                }
            }
        }
    }
}
