namespace iTunesCom
{
    using iTunesLib;

    /// <summary>
    /// Playlist.
    /// </summary>
    public class Playlist
    {
        /// <summary>
        /// The app.
        /// </summary>
        protected iTunes _app;

        /// <summary>
        /// The i playlist.
        /// </summary>
        protected IITPlaylist _iPlaylist;

        /// <summary>
        /// The _tracks.
        /// </summary>
        private TrackCollection _tracks;

        /// <summary>
        /// Creates the specified i playlist.
        /// </summary>
        /// <param name="iPlaylist">
        /// I playlist.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        /// <returns>
        /// Playlist.
        /// </returns>
        public static Playlist Create(IITPlaylist iPlaylist, iTunes app)
        {
            // Dispatch is by the COM playlist kind, so the subclass chosen here decides which
            // extra members are usable; callers cast with "as" and get null for other kinds.
            if (iPlaylist.Kind == ITPlaylistKind.ITPlaylistKindCD)
            {
                // Audio CD
                return new AudioCdPlaylist(iPlaylist, app);
            }

            if (iPlaylist.Kind == ITPlaylistKind.ITPlaylistKindLibrary)
            {
                // "Library" (music)
                return new LibraryPlaylist(iPlaylist, app);
            }

            if (iPlaylist.Kind == ITPlaylistKind.ITPlaylistKindUser)
            {
                // user playlist
                return new UserPlaylist(iPlaylist, app);
            }

            // none of the above
            return new Playlist(iPlaylist, app);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Playlist"/> class.
        /// </summary>
        /// <param name="iPlaylist">
        /// I playlist.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal Playlist(IITPlaylist iPlaylist, iTunes app)
        {
            // The app reference must be set before Wait is called on the next lines.
            _app = app;
            _iPlaylist = iPlaylist;

            // Blocks while COM calls are disabled; every call into the player below goes through
            // this gate.
            _app.Wait();
            // The track wrapper is created eagerly but fills its cache lazily, so no tracks are
            // read from the player here.
            _tracks = TrackCollection.Create(_iPlaylist.Tracks, _app);
        }

        /// <summary>
        /// Gets PlaylistId.
        /// </summary>
        public int PlaylistId
        {
            get
            {
                _app.Wait();
                // Read live from the player on each access, not cached.
                return _iPlaylist.playlistID;
            }
        }

        /// <summary>
        /// Gets Name.
        /// </summary>
        public string Name
        {
            get
            {
                _app.Wait();
                return _iPlaylist.Name;
            }
        }

        /// <summary>
        /// Gets Tracks.
        /// </summary>
        public TrackCollection Tracks
        {
            get
            {
                return _tracks;
            }
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public void Delete()
        {
            _app.Wait();
            _iPlaylist.Delete();
        }
    }
}
