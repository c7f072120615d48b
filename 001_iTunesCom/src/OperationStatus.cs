namespace iTunesCom
{
    using System.Threading;
    using iTunesLib;

    /// <summary>
    /// Operation status.
    /// </summary>
    public class OperationStatus
    {
        /// <summary>
        /// The _app.
        /// </summary>
        protected iTunes _app;

        /// <summary>
        /// The _i operation status.
        /// </summary>
        protected IITOperationStatus _iOperationStatus;

        /// <summary>
        /// The _tracks.
        /// </summary>
        private TrackCollection _tracks;

        /// <summary>
        /// Create an instance of an OperationStatus.
        /// </summary>
        /// <param name="iOperationStatus">
        /// I operation status.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        /// <returns>
        /// Operation status.
        /// </returns>
        public static OperationStatus Create(IITOperationStatus iOperationStatus, iTunes app)
        {
            // The conversion type is checked before null so a conversion status keeps its extra
            // members.
            if (iOperationStatus is IITConvertOperationStatus)
            {
                return new ConvertOperationStatus(iOperationStatus, app);
            }

            if (iOperationStatus != null)
            {
                return new OperationStatus(iOperationStatus, app);
            }

            // Null input gives null, so callers must check the result.
            return null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationStatus"/> class.
        /// </summary>
        /// <param name="iOperationStatus">
        /// I operation status.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal OperationStatus(IITOperationStatus iOperationStatus, iTunes app)
        {
            _app = app;
            _iOperationStatus = iOperationStatus;
        }

        /// <summary>
        /// Gets a value indicating whether InProgress.
        /// </summary>
        public bool InProgress
        {
            get
            {
                _app.Wait();
                return _iOperationStatus.InProgress;
            }
        }

        /// <summary>
        /// Gets Tracks.
        /// </summary>
        public TrackCollection Tracks
        {
            get
            {
                if (_tracks == null)
                {
                    // Blocks until the operation finishes, polling every 100 ms; there is no
                    // timeout.
                    while (InProgress)
                    {
                        // sleep for 100 ms to yield the CPU
                        Thread.Sleep(100);
                    }

                    _app.Wait();
                    // Taken only once the operation is done, then cached for later reads.
                    _tracks = TrackCollection.Create(_iOperationStatus.Tracks, _app);
                }

                return _tracks;
            }
        }
    }
}
