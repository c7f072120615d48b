namespace iTunesCom
{
    using iTunesLib;

    /// <summary>
    /// File or cd track.
    /// </summary>
    public class FileOrCdTrack : Track
    {
        /// <summary>
        /// The _i file or cd track.
        /// </summary>
        private IITFileOrCDTrack _iFileOrCdTrack;

        /// <summary>
        /// Gets Location.
        /// </summary>
        public string Location
        {
            get
            {
                _app.Wait();
                // May be null or empty for CD tracks or tracks whose file has gone; File.Exists
                // returns false in that case.
                return _iFileOrCdTrack.Location;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileOrCdTrack"/> class.
        /// </summary>
        /// <param name="iTrack">
        /// I track.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal FileOrCdTrack(IITTrack iTrack, iTunes app)
            : base(iTrack, app)
        {
            // Null if the COM object lacks the file-or-CD interface.
            _iFileOrCdTrack = iTrack as IITFileOrCDTrack;
        }
    }
}
