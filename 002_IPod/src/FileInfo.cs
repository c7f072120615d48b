/*
 * Describes one entry in a device's file system: its full path, its name, its size, and whether it
 * is a file, a folder or a link. It is a plain holder with settable properties and no logic of its
 * own.
 */
namespace IPod
{
    public enum FileType
    {
        File,
        Folder,
        Link
    }

    /// <summary>
    /// A file or folder on a device.
    /// </summary>
    public class FileInfo
    {
        string _fullPath;
        string _name;
        ulong _size;
        FileType _type;

        public string FullPath
        {
            get { return _fullPath; }
            set { _fullPath = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public ulong Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public FileType Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
