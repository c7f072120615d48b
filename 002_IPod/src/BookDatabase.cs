/*
 * Builds a phone's book list from its Books.plist. The constructor runs Reload, which parses a
 * local copy of the plist and adds one TrackBase of type Book per entry to the inherited track
 * list. BookList returns that same list. BookAlbums and Books call the base class's
 * FillMusicAndMovies on every get before returning the base's book dictionaries.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace IPod
{
    /// <summary>
    /// The phone's books, read from Books.plist in Device.BookPath. They are tracks of type Book,
    /// so TrackDatabaseBase files them into its book category.
    /// </summary>
    public class BookDatabase : TrackDatabaseBase
    {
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
                // Returns the inherited list itself, so changes made through it change the
                // database's tracks.
                return _tracks;
            }
        }

        public override Dictionary<string, Dictionary<string, Dictionary<string, string>>> BookAlbums
        {
            get
            {
                FillMusicAndMovies();
                return _bookAlbums;
            }
        }

        public override Dictionary<string, List<TrackBase>> Books
        {
            get
            {
                FillMusicAndMovies();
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
            // Without a Books.plist on the device the list stays empty. Otherwise the plist is
            // copied to a local temp file and parsed from there.
            if (_device.FileExists(BooksPListPath))
            {
                string temp = Path.GetTempFileName();
                _device.CopyOut(BooksPListPath, temp, true);
                Dictionary<string, object> dict = PlistCS.Plist.readPlist(temp) as Dictionary<string, object>;
                // A root that is not a dictionary, or one without a Books array, also leaves the
                // list empty.
                List<object> books = dict != null && dict.ContainsKey("Books") ? dict["Books"] as List<object> : null;
                if (books != null)
                {
                    foreach (object o in books)
                    {
                        Dictionary<string, object> info = o as Dictionary<string, object>;
                        // Entries that are not dictionaries are skipped.
                        if (info != null)
                        {
                            TrackBase book = new TrackBase();
                            book.Type = MediaType.Book;
                            // A missing key gives an empty string. A value that is not a string
                            // gives null through the as cast.
                            book.Title = info.ContainsKey("Name") ? info["Name"] as string : "";
                            book.Artist = info.ContainsKey("Artist") ? info["Artist"] as string : "";
                            book.Genre = info.ContainsKey("Genre") ? info["Genre"] as string : "";
                            // Joins BookPath, the device separator and the entry's Path. For
                            // example "/Books", '/' and "a.epub" give "/Books/a.epub". A missing
                            // Path leaves BookPath followed by a separator.
                            book.FilePath = string.Format("{0}{1}{2}", _device.BookPath, _device.DirectorySeparatorChar, info.ContainsKey("Path") ? info["Path"] as string : "");
                            _tracks.Add(book);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
