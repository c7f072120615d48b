namespace iTunesCom
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using iTunesLib;

    /// <summary>
    /// Playlist collection.
    /// </summary>
    public class PlaylistCollection : IEnumerable
    {
        /// <summary>
        /// The _app.
        /// </summary>
        protected iTunes _app;

        /// <summary>
        /// The _i playlist collection.
        /// </summary>
        private IITPlaylistCollection _iPlaylistCollection;

        /// <summary>
        /// The _list.
        /// </summary>
        private List<Playlist> _list;

        /// <summary>
        /// Create a playlist collection.
        /// </summary>
        /// <param name="iPlaylistCollection">
        /// ITPlaylists.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        /// <returns>
        /// Playlist collection.
        /// </returns>
        public static PlaylistCollection Create(IITPlaylistCollection iPlaylistCollection, iTunes app)
        {
            // No COM call happens here; playlists are read lazily on first use.
            return new PlaylistCollection(iPlaylistCollection, app);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlaylistCollection"/> class.
        /// </summary>
        /// <param name="iPlaylistCollection">
        /// I playlist collection.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal PlaylistCollection(IITPlaylistCollection iPlaylistCollection, iTunes app)
        {
            _app = app;
            _iPlaylistCollection = iPlaylistCollection;
        }

        /// <summary>
        /// Gets Count.
        /// </summary>
        public int Count
        {
            get
            {
                _app.Wait();
                // First access enumerates and wraps every playlist; later reads use that snapshot.
                FillCache();
                return _list.Count;
            }
        }

        /// <summary>
        /// Playlist at the given index.
        /// </summary>
        /// <param name="index">
        /// Index.
        /// </param>
        public Playlist this[int index]
        {
            get
            {
                _app.Wait();
                FillCache();
                // Zero-based index into the cached list; out of range throws.
                return _list[index];
            }
        }

        /// <summary>
        /// Item by name.
        /// </summary>
        /// <param name="name">
        /// Name.
        /// </param>
        /// <returns>
        /// Playlist.
        /// </returns>
        public Playlist ItemByName(string name)
        {
            _app.Wait();

            // Queries the player directly instead of the cache, and wraps the result in a new
            // object each time.
            var iPlaylist = _iPlaylistCollection.get_ItemByName(name);

            if (iPlaylist != null)
            {
                return Playlist.Create(iPlaylist, _app);
            }

            return null;
        }

        /// <summary>
        /// Get enumerator.
        /// </summary>
        /// <returns>
        /// Enumerator.
        /// </returns>
        public IEnumerator GetEnumerator()
        {
            _app.Wait();
            FillCache();
            // Enumerates the cached snapshot; playlists added or deleted later are not seen.
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Fill cache.
        /// </summary>
        private void FillCache()
        {
            if (_list == null)
            {
                _list = new List<Playlist>();
                // Unlike the track cache there is no null check, so a null COM collection throws
                // here.
                foreach (IITPlaylist iPlaylist in _iPlaylistCollection)
                {
                    _list.Add(Playlist.Create(iPlaylist, _app));
                }
            }
        }
    }
}
