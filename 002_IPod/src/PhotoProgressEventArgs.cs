using System;

namespace IPod
{
    /// <summary>
    /// Progress of an export for one photo. Continue starts true; a handler sets it to false to ask
    /// that the operation stop.
    /// </summary>
    public class PhotoProgressEventArgs : EventArgs
    {
        PhotoBase _photo;

        public PhotoBase Photo
        {
            get { return _photo; }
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

        public PhotoProgressEventArgs(PhotoBase photo, double percent)
        {
            _photo = photo;
            _percent = percent;
            _continue = true;
        }
    }
}
