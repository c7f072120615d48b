using System;

namespace JcControl
{
    public delegate void ChartEventHandler(object sender, ChartEventArgs e);

    public class ChartEventArgs : EventArgs
    {
        private string _xAxis;
        private double _yAxis;

        public ChartEventArgs(string xAxis, double yAxis)
        {
            _xAxis = xAxis;
            _yAxis = yAxis;
        }

        public string XAxis
        {
            get { return _xAxis; }
        }

        public double YAxis
        {
            get { return _yAxis; }
        }
    }
}
