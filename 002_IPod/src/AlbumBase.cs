/*
 * Holds a photo album's id, name and photos. The photo list is created with the album and has no
 * setter, so callers fill it in place.
 */
using System.Collections.Generic;

namespace IPod
{
    public class AlbumBase
    {
        long _id;
        string _name;
        List<PhotoBase> _photos = new List<PhotoBase>();

        public long Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<PhotoBase> Photos
        {
            get { return _photos; }
        }
    }
}
