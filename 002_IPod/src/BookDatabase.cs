using System;
using System.IO;
using System.Collections.Generic;

namespace IPod
{
    /// <summary>
    /// The phone's books, read from Books.plist in Device.BookPath, and indexed by genre, artist
    /// and album the way TrackDatabaseBase indexes its categories.
    /// </summary>
    public class BookDatabase
    {
        #region variables

        protected Device _device;
        protected List<TrackBase> _bookList = new List<TrackBase>();
        protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _bookAlbums = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
        protected Dictionary<string, List<TrackBase>> _books = new Dictionary<string, List<TrackBase>>();

        #endregion

        #region properties

        string BooksPListPath
        {
            get
            {
                return string.Format("{0}{1}{2}", _device.BookPath, _device.DirectorySeparatorChar, "Books.plist");
            }
        }

        public List<TrackBase> BookList
        {
            get
            {
                return _bookList;
            }
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> BookAlbums
        {
            get
            {
                return _bookAlbums;
            }
        }

        public Dictionary<string, List<TrackBase>> Books
        {
            get
            {
                return _books;
            }
        }

        #endregion

        #region constructors

        internal BookDatabase(Device device)
        {
            _device = device;

            Reload();
        }

        #endregion

        #region methods

        /// <summary>
        /// The plist's "Books" array holds one dictionary per book; its Path names the book's file
        /// (or, for an epub, its folder) under BookPath.
        /// </summary>
        private void Reload()
        {
            if (_device.FileExists(BooksPListPath))
            {
                string temp = Path.GetTempFileName();
                _device.CopyOut(BooksPListPath, temp, true);
                Dictionary<string, object> dict = PlistCS.Plist.readPlist(temp) as Dictionary<string, object>;
                List<object> books = dict != null && dict.ContainsKey("Books") ? dict["Books"] as List<object> : null;
                if (books != null)
                {
                    foreach (object o in books)
                    {
                        Dictionary<string, object> info = o as Dictionary<string, object>;
                        if (info != null)
                        {
                            TrackBase book = new TrackBase();
                            book.Type = MediaType.Book;
                            book.Title = info.ContainsKey("Name") ? info["Name"] as string : "";
                            book.Artist = info.ContainsKey("Artist") ? info["Artist"] as string : "";
                            book.Genre = info.ContainsKey("Genre") ? info["Genre"] as string : "";
                            book.FilePath = string.Format("{0}{1}{2}", _device.BookPath, _device.DirectorySeparatorChar, info.ContainsKey("Path") ? info["Path"] as string : "");
                            _bookList.Add(book);
                        }
                    }
                }
            }

            // The same "*" seeds and key combinations as TrackDatabaseBase.FillMusicAndMovies.
            _bookAlbums.Add("*", new Dictionary<string, Dictionary<string, string>>());
            _bookAlbums["*"].Add("*", new Dictionary<string, string>());
            _bookAlbums["*"]["*"].Add("*", null);
            _books.Add("*|*|*", new List<TrackBase>());

            foreach (TrackBase t in _bookList)
            {
                AddToAlbum("*", "*", t.Album);
                AddToAlbum("*", t.Artist, "*");
                AddToAlbum("*", t.Artist, t.Album);
                AddToAlbum(t.Genre, "*", "*");
                AddToAlbum(t.Genre, "*", t.Album);
                AddToAlbum(t.Genre, t.Artist, "*");
                AddToAlbum(t.Genre, t.Artist, t.Album);

                AddToTrack("*", "*", "*", t);
                AddToTrack("*", "*", t.Album, t);
                AddToTrack("*", t.Artist, "*", t);
                AddToTrack("*", t.Artist, t.Album, t);
                AddToTrack(t.Genre, "*", "*", t);
                AddToTrack(t.Genre, "*", t.Album, t);
                AddToTrack(t.Genre, t.Artist, "*", t);
                AddToTrack(t.Genre, t.Artist, t.Album, t);
            }
        }

        /// <summary>
        /// As TrackDatabaseBase.AddToAlbum: an empty name adds nothing.
        /// </summary>
        private void AddToAlbum(string genre, string artist, string album)
        {
            if (string.IsNullOrEmpty(genre) || string.IsNullOrEmpty(artist) || string.IsNullOrEmpty(album))
            {
                return;
            }
            if (!_bookAlbums.ContainsKey(genre))
            {
                _bookAlbums.Add(genre, new Dictionary<string, Dictionary<string, string>>());
            }
            if (!_bookAlbums[genre].ContainsKey(artist))
            {
                _bookAlbums[genre].Add(artist, new Dictionary<string, string>());
            }
            if (!_bookAlbums[genre][artist].ContainsKey(album))
            {
                _bookAlbums[genre][artist].Add(album, null);
            }
        }

        /// <summary>
        /// As TrackDatabaseBase.AddToTrack: keys are "genre|artist|album", an empty name adds
        /// nothing.
        /// </summary>
        private void AddToTrack(string genre, string artist, string album, TrackBase t)
        {
            if (string.IsNullOrEmpty(genre) || string.IsNullOrEmpty(artist) || string.IsNullOrEmpty(album))
            {
                return;
            }
            string s = genre + "|" + artist + "|" + album;
            if (!_books.ContainsKey(s))
            {
                _books.Add(s, new List<TrackBase>());
            }
            _books[s].Add(t);
        }

        #endregion
    }
}
