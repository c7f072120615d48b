/*
 * General progress event data: Obj identifies the item and can be reassigned, Percent is fixed at
 * construction, and Continue starts true so a handler may change it.
 */
using System;

namespace IPod
{    
    public class ProgressEventArgs : EventArgs
    {
        object _obj;

        public object Obj
        {
            get { return _obj; }
            set { _obj = value; }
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

        public ProgressEventArgs(object obj, double percent)
        {
            _obj = obj;
            _percent = percent;
            _continue = true;
        }
    }
}
