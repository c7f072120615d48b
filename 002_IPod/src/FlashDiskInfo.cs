/*
 * Holds a removable drive's root path, total size and free space as settable values. It computes
 * nothing itself.
 */
namespace IPod
{
    /// <summary>
    /// A removable drive that is ready.
    /// </summary>
    public class FlashDiskInfo
    {
        string _root;
        ulong _size;
        ulong _freeSpace;

        public string Root
        {
            get { return _root; }
            set { _root = value; }
        }

        public ulong Size
        {
            get { return _size; }
            set { _size = value; }
        }

        public ulong FreeSpace
        {
            get { return _freeSpace; }
            set { _freeSpace = value; }
        }
    }
}
