namespace iTunesCom
{
    using System;
    using iTunesLib;

    /// <summary>
    /// Track.
    /// </summary>
    public class Track
    {
        /// <summary>
        /// The _app.
        /// </summary>
        protected iTunes _app;

        /// <summary>
        /// The _i track.
        /// </summary>
        protected IITTrack _iTrack;

        /// <summary>
        /// Create a track.
        /// </summary>
        /// <param name="iTrack">
        /// ITrack.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        /// <returns>
        /// Track.
        /// </returns>
        public static Track Create(IITTrack iTrack, iTunes app)
        {
            // determine the type of track based on its kind
            if (iTrack.Kind == ITTrackKind.ITTrackKindFile || iTrack.Kind == ITTrackKind.ITTrackKindCD)
            {
                // regular File/CD track
                return new FileOrCdTrack(iTrack, app);
            }

            // File and CD tracks were handled above; anything that is neither file, CD nor URL
            // falls through to a plain Track with no Location.
            if (iTrack.Kind == ITTrackKind.ITTrackKindURL)
            {
                // URL track
                return new UrlTrack(iTrack, app);
            }

            // dummy track
            return new Track(iTrack, app);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Track"/> class.
        /// </summary>
        /// <param name="iTrack">
        /// I track.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal Track(IITTrack iTrack, iTunes app)
        {
            // Construction makes no COM call, so it needs no Wait.
            _app = app;
            _iTrack = iTrack;
        }

        /// <summary>
        /// Gets ITrack.
        /// </summary>
        internal IITTrack ITrack
        {
            get
            {
                return _iTrack;
            }
        }

        /// <summary>
        /// Name of the track.
        /// </summary>
        public string Name
        {
            get
            {
                _app.Wait();
                return _iTrack.Name;
            }
        }

        /// <summary>
        /// Album of the track.
        /// </summary>
        public string Album
        {
            get
            {
                _app.Wait();
                // The player can report null text fields; empty string is returned instead so
                // these values can be used as dictionary keys when grouping.
                if (_iTrack.Album != null)
                {
                    return _iTrack.Album;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Artist of the track.
        /// </summary>
        public string Artist
        {
            get
            {
                _app.Wait();
                if (_iTrack.Artist != null)
                {
                    return _iTrack.Artist;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Genre of the track.
        /// </summary>
        public string Genre
        {
            get
            {
                _app.Wait();
                if (_iTrack.Genre != null)
                {
                    return _iTrack.Genre;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets Duration.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                _app.Wait();
                // Duration is whole seconds; for example 245 becomes 00:04:05.
                return new TimeSpan(0, 0, _iTrack.Duration);
            }
        }

        /// <summary>
        /// Gets PlayOrderIndex.
        /// </summary>
        public int PlayOrderIndex
        {
            get
            {
                _app.Wait();
                return _iTrack.PlayOrderIndex;
            }
        }

        /// <summary>
        /// Delete.
        /// </summary>
        public void Delete()
        {
            _app.Wait();
            // Removes the track from the player; this wrapper still holds the COM reference
            // afterwards.
            this._iTrack.Delete();
        }
    }
}
