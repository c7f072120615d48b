namespace iTunesCom
{
    using System;
    using iTunesLib;

    /// <summary>
    /// Convert operation status.
    /// </summary>
    public class ConvertOperationStatus : OperationStatus
    {
        /// <summary>
        /// The _i convert operation status.
        /// </summary>
        private IITConvertOperationStatus _iConvertOperationStatus;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConvertOperationStatus"/> class.
        /// </summary>
        /// <param name="iConvertOperationStatus">
        /// I convert operation status.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal ConvertOperationStatus(IITOperationStatus iConvertOperationStatus, iTunes app)
            : base(iConvertOperationStatus, app)
        {
            // Null if the status lacks the conversion interface, and then every member below
            // throws.
            _iConvertOperationStatus = iConvertOperationStatus as IITConvertOperationStatus;
        }

        /// <summary>
        /// Gets TrackName.
        /// </summary>
        public string TrackName
        {
            get
            {
                _app.Wait();
                // Each property is a separate COM call, so the three values may come from
                // different moments; GetConversionStatus reads them together.
                return _iConvertOperationStatus.trackName;
            }
        }

        /// <summary>
        /// Gets ProgressValue.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                _app.Wait();
                return _iConvertOperationStatus.progressValue;
            }
        }

        /// <summary>
        /// Gets MaxProgressValue.
        /// </summary>
        public int MaxProgressValue
        {
            get
            {
                _app.Wait();
                return _iConvertOperationStatus.maxProgressValue;
            }
        }

        /// <summary>
        /// Get conversion status.
        /// </summary>
        /// <param name="trackName">
        /// Track name.
        /// </param>
        /// <param name="progressValue">
        /// Progress value.
        /// </param>
        /// <param name="maxProgressValue">
        /// Max progress value.
        /// </param>
        public void GetConversionStatus(out string trackName, out int progressValue, out int maxProgressValue)
        {
            _app.Wait();
            // Reads name, progress and maximum in one call so they are consistent with each other.
            _iConvertOperationStatus.GetConversionStatus(out trackName, out progressValue, out maxProgressValue);
        }

        /// <summary>
        /// Stop conversion.
        /// </summary>
        public void StopConversion()
        {
            _app.Wait();
            // Asks the player to stop; InProgress on the base reports when it has finished.
            _iConvertOperationStatus.StopConversion();
        }
    }
}
