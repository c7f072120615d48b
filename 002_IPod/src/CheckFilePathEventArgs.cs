using System;

namespace IPod
{
    /// <summary>
    /// The target path of an exported file. A handler may change it, clear it to skip the file,
    /// or set Continue to false to stop the export.
    /// </summary>
    public class CheckFilePathEventArgs : EventArgs
    {
        string _filePath;

        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        bool _continue;
        public bool Continue
        {
            get { return _continue; }
            set { _continue = value; }
        }

        public CheckFilePathEventArgs(string filePath)
        {
            _filePath = filePath;
            _continue = true;
        }
    }
}
