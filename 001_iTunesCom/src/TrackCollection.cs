namespace iTunesCom
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using iTunesLib;

    /// <summary>
    /// Track collection.
    /// </summary>
    public class TrackCollection : IEnumerable
    {
        /// <summary>
        /// The _app.
        /// </summary>
        protected iTunes _app;

        /// <summary>
        /// The _i track collection.
        /// </summary>
        private IITTrackCollection _iTrackCollection;

        /// <summary>
        /// The _list.
        /// </summary>
        private List<Track> _list;

        /// <summary>
        /// Create a track collection.
        /// </summary>
        /// <param name="iTrackCollection">
        /// ITracks.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        /// <returns>
        /// Track collection.
        /// </returns>
        public static TrackCollection Create(IITTrackCollection iTrackCollection, iTunes app)
        {
            // No COM call happens here; a null collection is accepted and reads as empty.
            return new TrackCollection(iTrackCollection, app);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TrackCollection"/> class.
        /// </summary>
        /// <param name="iTrackCollection">
        /// I track collection.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal TrackCollection(IITTrackCollection iTrackCollection, iTunes app)
        {
            _app = app;
            _iTrackCollection = iTrackCollection;
        }

        /// <summary>
        /// Gets Count.
        /// </summary>
        public int Count
        {
            get
            {
                _app.Wait();
                // First access enumerates every track from the player and wraps it; later reads
                // use that snapshot.
                FillCache();
                return _list.Count;
            }
        }

        /// <summary>
        /// Track at the given index.
        /// </summary>
        /// <param name="index">
        /// Index.
        /// </param>
        public Track this[int index]
        {
            get
            {
                _app.Wait();
                FillCache();
                // Zero-based index into the cached list, unlike the player's own one-based items;
                // out of range throws.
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
        /// Track.
        /// </returns>
        public Track ItemByName(string name)
        {
            _app.Wait();

            // Queries the player directly rather than the cache, and returns a new wrapper each
            // time.
            var iTrack = _iTrackCollection?.get_ItemByName(name);

            if (iTrack != null)
            {
                return Track.Create(iTrack, _app);
            }

            return null;
        }

        /// <summary>
        /// Item by play order.
        /// </summary>
        /// <param name="index">
        /// Index.
        /// </param>
        /// <returns>
        /// Track.
        /// </returns>
        public Track ItemByPlayOrder(int index)
        {
            _app.Wait();

            // Also bypasses the cache; the index is passed to the player unchanged.
            var iTrack = _iTrackCollection?.get_ItemByPlayOrder(index);

            if (iTrack != null)
            {
                return Track.Create(iTrack, _app);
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
            // Enumerates the cached snapshot, so changes made in the player afterwards are not
            // seen.
            return _list.GetEnumerator();
        }

        /// <summary>
        /// Fill cache.
        /// </summary>
        private void FillCache()
        {
            if (_list == null)
            {
                _list = new List<Track>();
                // A null COM collection gives an empty list rather than an exception.
                if (_iTrackCollection != null)
                {
                    foreach (IITTrack iTrack in _iTrackCollection)
                    {
                        _list.Add(Track.Create(iTrack, _app));
                    }
                }
            }
        }

        /// <summary>
        /// Get count by view mode.
        /// </summary>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// Count.
        /// </returns>
        public int GetCountByViewMode(ViewMode viewMode)
        {
            _app.Wait();
            FillCache();
            // Filtering is delegated to the app so the same rules apply to grouped and playlist
            // tracks.
            return _app.GetTrackCountByViewMode(_list, viewMode);
        }

        /// <summary>
        /// Get list by view mode.
        /// </summary>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// List.
        /// </returns>
        public List<Track> GetListByViewMode(ViewMode viewMode)
        {
            _app.Wait();
            FillCache();
            return _app.GetTrackListByViewMode(_list, viewMode);
        }
    }
}
