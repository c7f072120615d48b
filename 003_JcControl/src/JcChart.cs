/*
 * Draws a bar chart as a Windows Forms control and reports which bar the mouse is over. Each paint
 * splits the client area into a plot area with a Y label strip on its left and an X label strip
 * below it. X keys become columns and Y keys become horizontal grid lines. Each value whose key
 * matches an X key is drawn as a gradient bar scaled between the first and last Y keys. The
 * painted bar rectangles are kept and later hit-tested on mouse moves to raise ChartHover or
 * ChartLeave. Property setters only store values, so changes show from the next paint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace JcControl
{
    public class JcChart : Control
    {
        /// <summary>
        /// Container released in Dispose when it is not null.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Invocation lists behind the two public events. They are read in OnChartHover and
        /// OnChartLeave and updated only through the lock-free accessors below.
        /// </summary>
        private ChartEventHandler _chartHover;
        private ChartEventHandler _chartLeave;
        private Color _chartBorderColor = Color.SkyBlue;
        private int _chartBorderWidth = 1;
        private Color _xGridColor = Color.LightCyan;
        private int _xGridWidth = 1;
        private Color _yGridColor = Color.LightCyan;
        private int _yGridWidth = 1;
        /// <summary>
        /// Column keys in enumeration order. The bool only controls whether the key's label is
        /// drawn; hidden keys still take a column.
        /// </summary>
        private Dictionary<string, bool> _xAxis;
        /// <summary>
        /// Keys are the chart values at each horizontal grid line, in enumeration order. An empty
        /// or null label hides the text but keeps the line.
        /// </summary>
        private Dictionary<double, string> _yAxis;
        /// <summary>
        /// Bar values keyed by X label. Keys missing from the X axis are not drawn.
        /// </summary>
        private Dictionary<string, double> _values;
        private int _xLabelHeight = 20;
        private Font _xLabelFont;
        private Color _xLabelColor = Color.Black;
        private StringAlignment _xLabelAlignment = StringAlignment.Center;
        private int _xLabelPadding = 4;
        private int _yLabelWidth = 50;
        private Font _yLabelFont;
        private Color _yLabelColor = Color.Black;
        private StringAlignment _yLabelAlignment = StringAlignment.Center;
        private int _yLabelPadding = 4;
        private Color _color1 = Color.DodgerBlue;
        private Color _color2 = Color.DimGray;
        private LinearGradientMode _gradientMode = LinearGradientMode.BackwardDiagonal;
        private Padding _barPadding = new Padding(1);
        private int _barMinHeight = 4;
        /// <summary>
        /// Bar rectangles from the last paint, keyed by value key. It is null before the first
        /// paint and after Values is set, and HitTest reads it.
        /// </summary>
        private Dictionary<string, Rectangle> _dictRect;
        private SizeF _scaleFactor;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit dispose, not from a finalizer.
            if (disposing && ( components != null ))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // JcChart
            // 
            this.BackColor = System.Drawing.Color.White;
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// 发生在图表鼠标停靠在数据上
        /// </summary>
        public event ChartEventHandler ChartHover
        {
            add
            {
                // Lock-free add: read the list, build the combined list, and store it only if the
                // field still holds what was read. If another thread changed the field in between,
                // CompareExchange returns the newer list and the loop retries with it.
                ChartEventHandler current = this._chartHover;
                ChartEventHandler expected;
                do
                {
                    expected = current;
                    ChartEventHandler updated = (ChartEventHandler) Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange<ChartEventHandler>(ref this._chartHover, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                // Same retry loop as add, with Delegate.Remove. Removing a handler that is not
                // subscribed leaves the list as it was.
                ChartEventHandler current = this._chartHover;
                ChartEventHandler expected;
                do
                {
                    expected = current;
                    ChartEventHandler updated = (ChartEventHandler) Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<ChartEventHandler>(ref this._chartHover, updated, expected);
                }
                while (current != expected);
            }
        }

        /// <summary>
        /// 发生在图表鼠标离开数据
        /// </summary>
        public event ChartEventHandler ChartLeave
        {
            add
            {
                ChartEventHandler current = this._chartLeave;
                ChartEventHandler expected;
                do
                {
                    expected = current;
                    ChartEventHandler updated = (ChartEventHandler) Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange<ChartEventHandler>(ref this._chartLeave, updated, expected);
                }
                while (current != expected);
            }
            remove
            {
                ChartEventHandler current = this._chartLeave;
                ChartEventHandler expected;
                do
                {
                    expected = current;
                    ChartEventHandler updated = (ChartEventHandler) Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<ChartEventHandler>(ref this._chartLeave, updated, expected);
                }
                while (current != expected);
            }
        }

        /// <summary>
        /// 表边框的颜色
        /// </summary>
        public Color ChartBorderColor
        {
            get
            {
                return this._chartBorderColor;
            }
            set
            {
                this._chartBorderColor = value;
            }
        }

        /// <summary>
        /// 表边框的宽度
        /// </summary>
        public int ChartBorderWidth
        {
            get
            {
                return this._chartBorderWidth;
            }
            set
            {
                this._chartBorderWidth = value;
            }
        }

        /// <summary>
        /// 横轴的颜色
        /// </summary>
        public Color XGridColor
        {
            get
            {
                return this._xGridColor;
            }
            set
            {
                this._xGridColor = value;
            }
        }

        /// <summary>
        /// 横轴的宽度
        /// </summary>
        public int XGridWidth
        {
            get
            {
                return this._xGridWidth;
            }
            set
            {
                this._xGridWidth = value;
            }
        }

        /// <summary>
        /// 纵轴的颜色
        /// </summary>
        public Color YGridColor
        {
            get
            {
                return this._yGridColor;
            }
            set
            {
                this._yGridColor = value;
            }
        }

        /// <summary>
        /// 纵轴的宽度
        /// </summary>
        public int YGridWidth
        {
            get
            {
                return this._yGridWidth;
            }
            set
            {
                this._yGridWidth = value;
            }
        }

        /// <summary>
        /// X轴标签数据源(值为 false 时不显示该标签)
        /// </summary>
        public Dictionary<string, bool> XAxis
        {
            get
            {
                return this._xAxis;
            }
            set
            {
                this._xAxis = value;
            }
        }

        /// <summary>
        /// Y轴数据源(标签为空时不显示)
        /// </summary>
        public Dictionary<double, string> YAxis
        {
            get
            {
                return this._yAxis;
            }
            set
            {
                this._yAxis = value;
            }
        }

        /// <summary>
        /// 图表数据值
        /// </summary>
        public Dictionary<string, double> Values
        {
            get
            {
                return this._values;
            }
            set
            {
                this._values = value;
                // The bars of the old values no longer stand for these, so none is hit until the
                // next paint.
                this._dictRect = null;
            }
        }

        /// <summary>
        /// X轴标签的高度
        /// </summary>
        public int XLabelHeight
        {
            get
            {
                return this._xLabelHeight;
            }
            set
            {
                this._xLabelHeight = value;
            }
        }

        /// <summary>
        /// X轴标签的字体
        /// </summary>
        public Font XLabelFont
        {
            get
            {
                return this._xLabelFont;
            }
            set
            {
                this._xLabelFont = value;
            }
        }

        /// <summary>
        /// X轴标签的颜色
        /// </summary>
        public Color XLabelColor
        {
            get
            {
                return this._xLabelColor;
            }
            set
            {
                this._xLabelColor = value;
            }
        }

        /// <summary>
        /// X轴标签的对齐方式
        /// </summary>
        public StringAlignment XLabelAlignment
        {
            get
            {
                return this._xLabelAlignment;
            }
            set
            {
                this._xLabelAlignment = value;
            }
        }

        /// <summary>
        /// X轴标签的间距
        /// </summary>
        public int XLabelPadding
        {
            get
            {
                return this._xLabelPadding;
            }
            set
            {
                this._xLabelPadding = value;
            }
        }

        /// <summary>
        /// Y轴标签的宽度
        /// </summary>
        public int YLabelWidth
        {
            get
            {
                return this._yLabelWidth;
            }
            set
            {
                this._yLabelWidth = value;
            }
        }

        /// <summary>
        /// Y轴标签的字体
        /// </summary>
        public Font YLabelFont
        {
            get
            {
                return this._yLabelFont;
            }
            set
            {
                this._yLabelFont = value;
            }
        }

        /// <summary>
        /// Y轴标签的颜色
        /// </summary>
        public Color YLabelColor
        {
            get
            {
                return this._yLabelColor;
            }
            set
            {
                this._yLabelColor = value;
            }
        }

        /// <summary>
        /// Y轴标签的对齐方式
        /// </summary>
        public StringAlignment YLabelAlignment
        {
            get
            {
                return this._yLabelAlignment;
            }
            set
            {
                this._yLabelAlignment = value;
            }
        }

        /// <summary>
        /// Y轴标签的间距
        /// </summary>
        public int YLabelPadding
        {
            get
            {
                return this._yLabelPadding;
            }
            set
            {
                this._yLabelPadding = value;
            }
        }

        /// <summary>
        /// 图表颜色起始
        /// </summary>
        public Color Color1
        {
            get
            {
                return this._color1;
            }
            set
            {
                this._color1 = value;
            }
        }

        /// <summary>
        /// 图表颜色结束
        /// </summary>
        public Color Color2
        {
            get
            {
                return this._color2;
            }
            set
            {
                this._color2 = value;
            }
        }

        /// <summary>
        /// 图表颜色的渐变效果
        /// </summary>
        public LinearGradientMode GradientMode
        {
            get
            {
                return this._gradientMode;
            }
            set
            {
                this._gradientMode = value;
            }
        }

        /// <summary>
        /// 每个图表条的间距
        /// </summary>
        public Padding BarPadding
        {
            get
            {
                return this._barPadding;
            }
            set
            {
                this._barPadding = value;
            }
        }

        /// <summary>
        /// 图表条最小高度
        /// </summary>
        public int BarMinHeight
        {
            get
            {
                return this._barMinHeight;
            }
            set
            {
                this._barMinHeight = value;
            }
        }

        /// <summary>
        /// The label fonts keep the Font object the control has at this point. A later change to
        /// Font is not copied into them.
        /// </summary>
        public JcChart()
        {
            this.InitializeComponent();
            this._xLabelFont = this.Font;
            this._yLabelFont = this.Font;
        }

        /// <summary>
        /// 绘画
        /// </summary>
        /// <param name="pe"></param>
        protected override void OnPaint(PaintEventArgs pe)
        {
            // Filled with each bar as it is drawn and published to _dictRect only at the end, so
            // hit tests never see a half-built map.
            Dictionary<string, Rectangle> barRects = new Dictionary<string, Rectangle>();
            // Maps each X key to its column number, so value keys can find their column.
            Dictionary<string, int> columnIndexes = new Dictionary<string, int>();
            // The first and last enumerated Y keys. They bound the value range used to scale bars.
            double bottomValue = 0.0;
            double topValue = 0.0;
            int columnWidth = 0;
            int gapHeight = 0;
            using (Brush backBrush = new SolidBrush(this.BackColor))
            {
                pe.Graphics.FillRectangle(backBrush, this.ClientRectangle);
            }
            Rectangle clientRectangle = this.ClientRectangle;
            // Both sizes are one pixel smaller than the padded area, so the right and bottom edges
            // of the border fit inside the client. For example, a width of 400 with padding 10 on
            // each side gives x 10 and width 379.
            Rectangle chartArea = new Rectangle(clientRectangle.X + ( this.Padding.Left ), clientRectangle.Top + ( this.Padding.Top ), clientRectangle.Width - ( this.Padding.Horizontal + 1 ), clientRectangle.Height - ( this.Padding.Vertical + 1 ));
            Rectangle xLabelArea = new Rectangle(chartArea.Left + this._yLabelWidth, chartArea.Bottom - this._xLabelHeight, chartArea.Width - this._yLabelWidth, this._xLabelHeight);
            Rectangle yLabelArea = new Rectangle(chartArea.Left, chartArea.Top, this._yLabelWidth, chartArea.Height - this._xLabelHeight);
            // This is the plot area, beside and above the label strips. Bars, grid lines and the
            // border are all placed relative to it.
            Rectangle plotArea = new Rectangle(chartArea.Left + this._yLabelWidth, chartArea.Top, chartArea.Width - this._yLabelWidth, chartArea.Height - this._xLabelHeight);
            #region X轴
            if (this._xAxis != null && this._xAxis.Count > 0)
            {
                using (Pen xGridPen = new Pen(this._xGridColor, this._xGridWidth))
                {
                    using (Brush xLabelBrush = new SolidBrush(this._xLabelColor))
                    {
                        using (StringFormat xLabelFormat = new StringFormat())
                        {
                            xLabelFormat.Alignment = this._xLabelAlignment;
                            // Integer division. A plot width of 300 with 4 keys gives columns of
                            // 75. Any remainder is left as an empty strip at the right.
                            columnWidth = plotArea.Width / this._xAxis.Count;
                            int column = 0;
                            foreach (string xKey in this._xAxis.Keys)
                            {
                                // Keys in a dictionary are distinct, so Add cannot fail here.
                                columnIndexes.Add(xKey, column);
                                if (this._xAxis[xKey])
                                {
                                    // The label box is the column's slice of the X strip, lowered
                                    // by the padding so text sits below the plot edge.
                                    pe.Graphics.DrawString(xKey, this._xLabelFont, xLabelBrush, new RectangleF(xLabelArea.Left + column * columnWidth, xLabelArea.Top + this._xLabelPadding, columnWidth, xLabelArea.Height - this._xLabelPadding), xLabelFormat);
                                }
                                // Lines go only between columns, giving Count - 1 lines. The outer
                                // edges come from the border drawn last.
                                if (column < this._xAxis.Count - 1)
                                {
                                    int lineX = plotArea.Left + ( column + 1 ) * columnWidth;
                                    pe.Graphics.DrawLine(xGridPen, lineX, plotArea.Top, lineX, plotArea.Bottom);
                                }
                                column++;
                            }
                        }
                    }
                }
            }
            #endregion
            #region Y轴
            if (this._yAxis != null && this._yAxis.Count > 0)
            {
                using (Pen yGridPen = new Pen(this._yGridColor, this._yGridWidth))
                {
                    using (Brush yLabelBrush = new SolidBrush(this._yLabelColor))
                    {
                        using (StringFormat yLabelFormat = new StringFormat())
                        {
                            // Text is right-aligned against the plot. The box is narrowed by the
                            // padding to leave a gap before the plot edge.
                            yLabelFormat.Alignment = StringAlignment.Far;
                            yLabelFormat.LineAlignment = this._yLabelAlignment;
                            yLabelFormat.Trimming = StringTrimming.Character;
                            // Y keys mark grid lines, not rows, so Count keys give Count - 1 gaps.
                            // For example, a plot height of 200 with 5 keys gives 50 pixels per
                            // gap. A single key counts as one gap.
                            gapHeight = plotArea.Height / Math.Max(this._yAxis.Count - 1, 1);
                            int line = 0;
                            foreach (double yKey in this._yAxis.Keys)
                            {
                                // Positions follow the order the keys are enumerated, not their
                                // numeric order.
                                // The first enumerated key is the value at the bottom edge,
                                // whatever its size.
                                if (line == 0)
                                {
                                    bottomValue = yKey;
                                }
                                if (line == this._yAxis.Count - 1)
                                {
                                    topValue = yKey;
                                }
                                if (!string.IsNullOrEmpty(this._yAxis[yKey]))
                                {
                                    // The box is one gap high and centred on the key's grid line.
                                    // With a gap of 50, key 0 spans from 25 above the bottom edge
                                    // to 25 below it.
                                    pe.Graphics.DrawString(this._yAxis[yKey], this._yLabelFont, yLabelBrush, new RectangleF(yLabelArea.Left, yLabelArea.Bottom - line * gapHeight - gapHeight / 2, yLabelArea.Width - this._yLabelPadding, gapHeight), yLabelFormat);
                                }
                                // Only inner lines are drawn. With 5 keys, lines go at gaps 1, 2
                                // and 3, and the bottom and top lines are left to the border. With
                                // one or two keys, no line is drawn.
                                if (line < this._yAxis.Count - 2)
                                {
                                    int lineY = plotArea.Bottom - ( line + 1 ) * gapHeight;
                                    pe.Graphics.DrawLine(yGridPen, plotArea.Left, lineY, plotArea.Right, lineY);
                                }
                                line++;
                            }
                        }
                    }
                }
                // Bars are drawn only inside the Y-axis block and only when the last Y key is
                // greater than the first. Otherwise no bars are drawn and the hit map stays empty.
                if (this._values != null && this._values.Count > 0 && topValue - bottomValue > 0.0 && columnIndexes.Count > 0)
                {
                    foreach (string key in this._values.Keys)
                    {
                        if (columnIndexes.ContainsKey(key))
                        {
                            int column = columnIndexes[key];
                            // Linear position between the bottom and top keys. With bottom 0, top
                            // 100 and value 25, fraction is 0.25, so a plot height of 200 gives a
                            // bar of 50.
                            double fraction = ( this._values[key] - bottomValue ) / ( topValue - bottomValue );
                            int barHeight = (int)( plotArea.Height * fraction );
                            // A nonzero value that scales below the minimum is raised to it. With
                            // the same range, a value of 1 gives 2 pixels, which becomes 4. Zero
                            // keeps its computed height.
                            if (this._values[key] != 0.0 && barHeight < this._barMinHeight)
                            {
                                barHeight = this._barMinHeight;
                            }
                            // The bottom padding is taken out of the bar's height. A bar whose
                            // height does not exceed it is neither drawn nor hit-testable.
                            if (barHeight - this._barPadding.Bottom > 0)
                            {
                                // The bar rises from the plot bottom, is inset by the left and
                                // right padding, and is one more pixel in from the left. With
                                // column width 75, padding 1 and height 50, it is 72 wide and 49
                                // high.
                                Rectangle bar = new Rectangle(plotArea.Left + columnWidth * column + this._barPadding.Left + 1, plotArea.Bottom - barHeight, columnWidth - this._barPadding.Left - this._barPadding.Right - 1, barHeight - this._barPadding.Bottom);
                                // The gradient runs across the bar's own rectangle, so each bar
                                // shows the full Color1 to Color2 range whatever its height.
                                using (LinearGradientBrush barBrush = new LinearGradientBrush(bar, this._color1, this._color2, this._gradientMode))
                                {
                                    pe.Graphics.FillRectangle(barBrush, bar);
                                    barRects.Add(key, bar);
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            #region 边框
            // The border is drawn last, so it covers the plot edge, the end of every grid line and
            // the bottom edge of the bars.
            using (Pen borderPen = new Pen(this._chartBorderColor, this._chartBorderWidth))
            {
                pe.Graphics.DrawRectangle(borderPen, plotArea);
            }
            #endregion
            // Replaces the previous hit map with the bars from this paint only.
            this._dictRect = barRects;
        }

        /// <summary>
        /// 处理图表的鼠标移动命令
        /// </summary>
        /// <param name="e">一个包含任何鼠标移动事件数据的 System.Windows.Forms.MouseEventArgs</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The hit test reads the current cursor position rather than the event's location.
            string key = this.HitTest();
            if (!string.IsNullOrEmpty(key))
            {
                // Any key in the hit map was taken from Values at the last paint, and setting
                // Values clears the map.
                double yAxis = this._values[key];
                this.OnChartHover(key, yAxis);
                return;
            }
            // ChartLeave is raised with a null key and zero on every move that is not over a bar,
            // not only when the mouse first leaves a bar.
            this.OnChartLeave(null, 0.0);
        }

        /// <summary>
        /// 处理一个鼠标离开图表的命令
        /// </summary>
        /// <param name="e">一个包含任何鼠标离开事件数据的 System.EventArgs</param>
        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the control raises the same null-key ChartLeave as moving off a bar.
            this.OnChartLeave(null, 0.0);
        }

        /// <summary>
        /// Returns the first key, in enumeration order, whose rectangle from the last paint
        /// contains the cursor. Returns null before any paint, after Values is set, or when no bar
        /// is under the cursor.
        /// </summary>
        private string HitTest()
        {
            // The cursor's screen position is converted into this control's client coordinates,
            // the same space the bar rectangles were drawn in.
            Point point = base.PointToClient(Control.MousePosition);
            if (this._dictRect != null)
            {
                foreach (string key in this._dictRect.Keys)
                {
                    if (this._dictRect[key].Contains(point))
                    {
                        return key;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// 引发在图表鼠标停靠在数据
        /// </summary>
        /// <param name="xAxis">横轴</param>
        /// <param name="yAxis">纵轴</param>
        protected void OnChartHover(string xAxis, double yAxis)
        {
            // Handlers run on the calling thread, which for mouse events is the UI thread.
            if (this._chartHover != null)
            {
                this._chartHover(this, new ChartEventArgs(xAxis, yAxis));
            }
        }

        /// <summary>
        /// 引发在图表鼠标离开数据
        /// </summary>
        /// <param name="xAxis">横轴</param>
        /// <param name="yAxis">纵轴</param>
        protected void OnChartLeave(string xAxis, double yAxis)
        {
            if (this._chartLeave != null)
            {
                this._chartLeave(this, new ChartEventArgs(xAxis, yAxis));
            }
        }

        /// <summary>
        /// Scales the label strip sizes by the factor, truncating to whole pixels. A factor of 1.5
        /// turns a height of 20 into 30 and a width of 50 into 75. Each call multiplies the current
        /// values, so repeated scaling compounds.
        /// </summary>
        protected override void ScaleControl(SizeF factor, BoundsSpecified specified)
        {
            this._scaleFactor = factor;
            this._xLabelHeight = (int)( this._xLabelHeight * factor.Height );
            this._yLabelWidth = (int)( this._yLabelWidth * factor.Width );
            base.ScaleControl(factor, specified);
        }
    }
}
