/*
 * Carries progress for one path during a camera-roll operation: Path and Percent are fixed at
 * construction, while Continue starts true and a handler can change it.
 */
using System;

namespace IPod
{

    public class CameraRollProgressEventArgs : EventArgs
    {
        string _path;

        public string Path
        {
            get { return _path; }
        }

        double _percent;
        public double Percent
        {
            get { return _percent; }
        }

        bool _continue;
        public bool Continue
        {
            get { return _continue; }
            set { _continue = value; }
        }

        public CameraRollProgressEventArgs(string path, double percent)
        {
            _path = path;
            _percent = percent;
            _continue = true;
        }
    }
}
