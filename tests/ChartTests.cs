using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using JcControl;
using Xunit;

namespace Tests
{
    public class ChartTests
    {
        // Plot area of a 300x220 chart with the default label sizes: x 50..298, y 0..199, so
        // with four columns each column is 62 pixels wide and Y keys 0..100 give 2 pixels a unit.
        private static JcChart NewChart(Dictionary<string, bool> xAxis, Dictionary<string, double> values)
        {
            JcChart chart = new JcChart();
            chart.Size = new Size(300, 220);
            chart.XAxis = xAxis;
            chart.YAxis = new Dictionary<double, string> { { 0, "0" }, { 50, "50" }, { 100, "100" } };
            chart.Values = values;
            chart.Color1 = Color.Red;
            chart.Color2 = Color.Red;
            return chart;
        }

        private static Bitmap Paint(JcChart chart)
        {
            Bitmap bmp = new Bitmap(chart.Width, chart.Height);
            chart.DrawToBitmap(bmp, new Rectangle(0, 0, chart.Width, chart.Height));
            return bmp;
        }

        private static bool IsBar(Bitmap bmp, int x, int y)
        {
            Color c = bmp.GetPixel(x, y);
            return c.R > 200 && c.G < 60 && c.B < 60;
        }

        private static int ColumnCenter(int column)
        {
            return 50 + column * 62 + 31;
        }

        private static void Pump(int times)
        {
            for (int i = 0; i < times; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void PaintsOneBarPerValueAndRaisesHoverAndLeave()
        {
            var xAxis = new Dictionary<string, bool> { { "Jan", true }, { "Feb", true }, { "Mar", true }, { "Apr", true } };
            var values = new Dictionary<string, double> { { "Jan", 50 }, { "Feb", 100 }, { "Apr", 25 } };
            using (Form form = new Form())
            using (JcChart chart = NewChart(xAxis, values))
            {
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(0, 0);
                form.ClientSize = new Size(400, 300);
                form.Controls.Add(chart);
                var events = new List<string>();
                chart.ChartHover += (s, e) => events.Add("hover " + e.XAxis + " " + e.YAxis);
                chart.ChartLeave += (s, e) => events.Add("leave " + (e.XAxis ?? "null") + " " + e.YAxis);
                form.Show();
                Pump(10);

                using (Bitmap bmp = Paint(chart))
                {
                    // Jan is 50 of 100: a bar up to the middle of the plot, not above it.
                    Assert.True(IsBar(bmp, ColumnCenter(0), 190));
                    Assert.True(IsBar(bmp, ColumnCenter(0), 105));
                    Assert.False(IsBar(bmp, ColumnCenter(0), 95));
                    // Feb reaches the top, Mar has no value, Apr is a quarter.
                    Assert.True(IsBar(bmp, ColumnCenter(1), 5));
                    Assert.False(IsBar(bmp, ColumnCenter(2), 190));
                    Assert.True(IsBar(bmp, ColumnCenter(3), 155));
                    Assert.False(IsBar(bmp, ColumnCenter(3), 145));
                    // The border is drawn around the plot area, the grid line between columns.
                    Assert.Equal(Color.SkyBlue.ToArgb(), bmp.GetPixel(50, 100).ToArgb());
                    Assert.Equal(Color.LightCyan.ToArgb(), bmp.GetPixel(50 + 62, 20).ToArgb());
                }

                Cursor.Position = chart.PointToScreen(new Point(ColumnCenter(1), 150));
                Pump(10);
                Assert.Contains("hover Feb 100", events);

                events.Clear();
                Cursor.Position = chart.PointToScreen(new Point(ColumnCenter(2), 150));
                Pump(10);
                Assert.Contains("leave null 0", events);
                Assert.DoesNotContain(events, e => e.StartsWith("hover"));

                Cursor.Position = chart.PointToScreen(new Point(ColumnCenter(3), 190));
                Pump(10);
                events.Clear();
                Cursor.Position = form.PointToScreen(new Point(390, 290));
                Pump(10);
                Assert.Contains("leave null 0", events);

                // New values without Feb: its old bar is no longer hit before the next paint.
                chart.Values = new Dictionary<string, double> { { "Mar", 50 } };
                events.Clear();
                Cursor.Position = chart.PointToScreen(new Point(ColumnCenter(1), 150));
                Pump(10);
                Assert.Contains("leave null 0", events);
            }
        }

        [Fact]
        public void BarRules()
        {
            // Mar is hidden (false) but keeps its column; "May" is not on the X axis.
            var xAxis = new Dictionary<string, bool> { { "Jan", true }, { "Feb", true }, { "Mar", false }, { "Apr", true } };
            var values = new Dictionary<string, double> { { "Jan", 0.1 }, { "Feb", 0 }, { "Mar", 50 }, { "May", 100 } };
            using (JcChart chart = NewChart(xAxis, values))
            using (Bitmap bmp = Paint(chart))
            {
                // 0.1 is raised to BarMinHeight (4 pixels less the bottom padding of 1).
                Assert.True(IsBar(bmp, ColumnCenter(0), 197));
                Assert.False(IsBar(bmp, ColumnCenter(0), 194));
                // An exact zero stays flat.
                Assert.False(IsBar(bmp, ColumnCenter(1), 197));
                // The hidden label's column still gets its bar.
                Assert.True(IsBar(bmp, ColumnCenter(2), 110));
                // Nothing of May is drawn anywhere above the middle.
                for (int column = 0; column < 4; column++)
                {
                    Assert.False(IsBar(bmp, ColumnCenter(column), 50));
                }

                // A single Y key gives no range: the chart paints without bars.
                chart.YAxis = new Dictionary<double, string> { { 0, "0" } };
                using (Bitmap one = Paint(chart))
                {
                    Assert.False(IsBar(one, ColumnCenter(2), 190));
                }
            }
        }
    }
}
