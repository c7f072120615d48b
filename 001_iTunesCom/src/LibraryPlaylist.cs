namespace iTunesCom
{
    using iTunesLib;

    /// <summary>
    /// Library playlist.
    /// </summary>
    public class LibraryPlaylist : Playlist
    {
        /// <summary>
        /// The _i library playlist.
        /// </summary>
        private IITLibraryPlaylist _iLibraryPlaylist;

        /// <summary>
        /// Initializes a new instance of the <see cref="LibraryPlaylist"/> class.
        /// </summary>
        /// <param name="iPlaylist">
        /// I playlist.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal LibraryPlaylist(IITPlaylist iPlaylist, iTunes app)
            : base(iPlaylist, app)
        {
            // Null if the COM object does not expose the library interface, and then AddFile and
            // AddTrack throw.
            _iLibraryPlaylist = iPlaylist as IITLibraryPlaylist;
        }

        /// <summary>
        /// Add file.
        /// </summary>
        /// <param name="filePath">
        /// File path.
        /// </param>
        /// <returns>
        /// Operation status.
        /// </returns>
        public OperationStatus AddFile(string filePath)
        {
            _app.Wait();
            // May return null when the player gives no status back.
            return OperationStatus.Create(_iLibraryPlaylist.AddFile(filePath), _app);
        }

        /// <summary>
        /// Add track.
        /// </summary>
        /// <param name="trackToAdd">
        /// Track to add.
        /// </param>
        /// <returns>
        /// Track.
        /// </returns>
        public Track AddTrack(Track trackToAdd)
        {
            _app.Wait();
            // The COM method takes the track by ref as an object, so it is put into a local
            // first.
            object track = trackToAdd.ITrack;
            return Track.Create(_iLibraryPlaylist.AddTrack(ref track), _app);
        }
    }
}
