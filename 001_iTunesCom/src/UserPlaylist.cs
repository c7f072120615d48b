namespace iTunesCom
{
    using System.Collections.Generic;
    using iTunesLib;

    /// <summary>
    /// User playlist.
    /// </summary>
    public class UserPlaylist : Playlist
    {
        /// <summary>
        /// The _i user playlist.
        /// </summary>
        private IITUserPlaylist _iUserPlaylist;

        /// <summary>
        /// Gets SpecialKind.
        /// </summary>
        public ITUserPlaylistSpecialKind SpecialKind
        {
            get
            {
                _app.Wait();
                return _iUserPlaylist.SpecialKind;
            }
        }

        /// <summary>
        /// Gets Smart.
        /// </summary>
        public bool Smart
        {
            get
            {
                _app.Wait();
                return _iUserPlaylist.Smart;
            }
        }

        /// <summary>
        /// Gets ParentPlaylistId.
        /// </summary>
        public int ParentPlaylistId
        {
            get
            {
                _app.Wait();
                var parent = _iUserPlaylist.Parent;
                // Returns 0 for a top-level playlist, matching the root key used by UserPlaylists.
                return parent != null ? parent.playlistID : 0;
            }
        }

        /// <summary>
        /// Gets Children.
        /// </summary>
        public List<UserPlaylist> Children
        {
            get
            {
                // Reads the map cached once on the app, so folders created after the first read
                // show no new children.
                if (_app.UserPlaylistMap.ContainsKey(PlaylistId))
                {
                    return _app.UserPlaylistMap[PlaylistId];
                }

                return new List<UserPlaylist>();
            }
        }

        /// <summary>
        /// Gets a value indicating whether IsFolder.
        /// </summary>
        public bool IsFolder
        {
            get
            {
                // Each check makes a COM call through SpecialKind.
                return this.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindFolder;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserPlaylist"/> class.
        /// </summary>
        /// <param name="iPlaylist">
        /// I playlist.
        /// </param>
        /// <param name="app">
        /// App.
        /// </param>
        internal UserPlaylist(IITPlaylist iPlaylist, iTunes app)
            : base(iPlaylist, app)
        {
            // Null if the COM object lacks the user playlist interface; all members below then
            // throw.
            _iUserPlaylist = iPlaylist as IITUserPlaylist;
        }

        /// <summary>
        /// Create folder.
        /// </summary>
        /// <param name="folderName">
        /// Folder name.
        /// </param>
        /// <returns>
        /// User playlist.
        /// </returns>
        public UserPlaylist CreateFolder(string folderName)
        {
            _app.Wait();
            // Created inside this folder; returns null when the new item is not of the user kind.
            return Playlist.Create(_iUserPlaylist.CreateFolder(folderName), _app) as UserPlaylist;
        }

        /// <summary>
        /// Create playlist.
        /// </summary>
        /// <param name="playlistName">
        /// Playlist name.
        /// </param>
        /// <returns>
        /// User playlist.
        /// </returns>
        public UserPlaylist CreatePlaylist(string playlistName)
        {
            _app.Wait();
            return Playlist.Create(_iUserPlaylist.CreatePlaylist(playlistName), _app) as UserPlaylist;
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
            return OperationStatus.Create(_iUserPlaylist.AddFile(filePath), _app);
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
            object track = trackToAdd.ITrack;
            // The COM method takes the track by ref as an object, so the wrapped track is passed
            // through a local.
            return Track.Create(_iUserPlaylist.AddTrack(ref track), _app);
        }
    }
}
