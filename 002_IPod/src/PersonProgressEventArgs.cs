using System;

namespace IPod
{    
    /// <summary>
    /// Progress of an export for one contact. Continue starts true; a handler sets it to false to
    /// ask that the operation stop.
    /// </summary>
    public class PersonProgressEventArgs : EventArgs
    {
        Person _person;

        public Person Person
        {
            get { return _person; }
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

        public PersonProgressEventArgs(Person person, double percent)
        {
            _person = person;
            _percent = percent;
            _continue = true;
        }
    }
}
