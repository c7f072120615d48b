namespace iTunesCom
{
    using iTunesLib;

    /// <summary>
    /// Url track.
    /// </summary>
    public class UrlTrack : Track
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UrlTrack"/> class.
        /// </summary>
        /// <param name="iTrack">
        /// I track.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal UrlTrack(IITTrack iTrack, iTunes app)
            : base(iTrack, app)
        {
        }
    }
}
