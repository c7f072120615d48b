namespace iTunesCom
{
    using iTunesLib;

    /// <summary>
    /// Audio cd playlist.
    /// </summary>
    public class AudioCdPlaylist : Playlist
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AudioCdPlaylist"/> class.
        /// </summary>
        /// <param name="iPlaylist">
        /// I playlist.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal AudioCdPlaylist(IITPlaylist iPlaylist, iTunes app)
            : base(iPlaylist, app)
        {
        }
    }
}
