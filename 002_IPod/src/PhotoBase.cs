/*
 * Holds one photo's id, thumbnail index, full-size file, title, album and small preview image.
 * Loaders set SmallPhoto and Loaded. DefImage is read once from an embedded PNG resource and
 * shared by the whole class. Album and an album's Photos list are assigned separately, so a photo
 * can sit in several lists while naming only one album.
 */
using System.Drawing;
using System.Reflection;

namespace IPod
{
    public class PhotoBase
    {
        /// <summary>
        /// The picture shown for a photo whose small photo is not loaded yet.
        /// </summary>
        public static readonly Image DefImage = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("IPod.res.photo.png"));

        long _id;
        long _thumbnailIndex;
        string _fullSizeFile;
        string _title;
        AlbumBase _album;
        /// <summary>
        /// Stays null until a loader assigns it. This class never creates or disposes the image.
        /// </summary>
        Image _smallPhoto;
        bool _loaded;

        public long Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public long ThumbnailIndex
        {
            get { return _thumbnailIndex; }
            set { _thumbnailIndex = value; }
        }

        public string FullSizeFile
        {
            get { return _fullSizeFile; }
            set { _fullSizeFile = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public AlbumBase Album
        {
            get { return _album; }
            set { _album = value; }
        }

        public Image SmallPhoto
        {
            get { return _smallPhoto; }
            set { _smallPhoto = value; }
        }

        public bool Loaded
        {
            get { return _loaded; }
            set { _loaded = value; }
        }
    }
}
