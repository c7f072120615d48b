namespace iTunesCom
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using iTunesLib;

    /// <summary>
    /// The view mode.
    /// </summary>
    public enum ViewMode
    {
        /// <summary>
        /// All tracks.
        /// </summary>
        AllTracks,

        /// <summary>
        /// Tracks whose files do not exist.
        /// </summary>
        TracksWithoutFile
    }

    /// <summary>
    /// I tunes.
    /// </summary>
    public class iTunes
    {
        /// <summary>
        /// The _app.
        /// </summary>
        private iTunesApp _app;

        /// <summary>
        /// The _library playlist.
        /// </summary>
        private LibraryPlaylist _libraryPlaylist;

        /// <summary>
        /// The _playlists.
        /// </summary>
        private PlaylistCollection _playlists;

        /// <summary>
        /// The _tracks.
        /// </summary>
        private TrackCollection _tracks;

        /// <summary>
        /// The _suspended.
        /// </summary>
        private bool _suspended;

        // Playlist cache
        /// <summary>
        /// The _music playlist.
        /// </summary>
        private Playlist _musicPlaylist;

        /// <summary>
        /// The _movies playlist.
        /// </summary>
        private Playlist _moviesPlaylist;

        // Dictionaries for Albums/Artists/Genres
        /// <summary>
        /// The _albums.
        /// </summary>
        private Dictionary<string, List<Track>> _albums;

        /// <summary>
        /// The _artists.
        /// </summary>
        private Dictionary<string, List<Track>> _artists;

        /// <summary>
        /// The _genres.
        /// </summary>
        private Dictionary<string, List<Track>> _genres;

        // User playlist mapping
        /// <summary>
        /// The _user playlist map.
        /// </summary>
        private Dictionary<int, List<UserPlaylist>> _userPlaylistMap;

        /// <summary>
        /// Initializes a new instance of the <see cref="iTunes"/> class.
        /// </summary>
        public iTunes()
        {
            _app = new iTunesAppClass();
            _app.OnCOMCallsDisabledEvent += _app_OnCOMCallsDisabledEvent;
            _app.OnCOMCallsEnabledEvent += _app_OnCOMCallsEnabledEvent;
            _libraryPlaylist = Playlist.Create(_app.LibraryPlaylist, this) as LibraryPlaylist;
            _playlists = PlaylistCollection.Create(_app.LibrarySource.Playlists, this);
            _tracks = TrackCollection.Create(_app.LibraryPlaylist.Tracks, this);
        }

        /// <summary>
        /// The detect.
        /// </summary>
        /// <returns>
        /// The detect.
        /// </returns>
        public static bool Detect()
        {
            // Any failure creating the detector, such as the component not being registered, is
            // treated as not available.
            try
            {
                var detector = new ITDETECTORLib.iTunesDetectorClass();
                if (detector.IsiTunesAvailable)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The check version.
        /// </summary>
        /// <returns>
        /// The check version.
        /// </returns>
        public static bool CheckVersion()
        {
            try
            {
                var detector = new ITDETECTORLib.iTunesDetectorClass();
                // Compares against a fixed packed version number; any exception also yields false.
                if (detector.iTunesVersion >= 136347671)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The disable auto sync.
        /// </summary>
        public static void DisableAutoSync()
        {
            // All failures are swallowed, so the preferences file is left as is when anything goes
            // wrong.
            try
            {
                // the setting is at byte index 14479 in the base64 decoded data for key Preferences:130
                // get path
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\iTunes\iTunesPrefs.xml");
                // Does nothing when the preferences file is absent.
                if (File.Exists(path))
                {
                    // check file
                    string contents;
                    using (var reader = File.OpenText(path))
                    {
                        contents = reader.ReadToEnd();
                    }

                    // quick and dirty xml parsing
                    var index = contents.IndexOf("<key>Preferences:130</key>");
                    // Plain text search rather than an XML parser; a missing key or data element
                    // leaves the file untouched.
                    if (index == -1)
                    {
                        return;
                    }

                    index = contents.IndexOf("<data>", index);
                    if (index == -1)
                    {
                        return;
                    }

                    // Skips past the six characters of "<data>" so the substring starts at the
                    // payload.
                    index += 6;
                    var endIndex = contents.IndexOf("</data>", index);
                    // The raw text, including any line breaks and tabs, is kept so the same string
                    // can be replaced later.
                    var data = contents.Substring(index, endIndex - index);

                    // decode
                    var bytes = Convert.FromBase64String(data);

                    // Only writes when the byte is zero, so a second run leaves an already set
                    // flag alone; a shorter payload throws and is swallowed.
                    if (bytes[14479] == 0)
                    {
                        // flag is not set, set it
                        bytes[14479] = 1;

                        // encode
                        var encodedData = Convert.ToBase64String(bytes);
                        // Walks backwards so inserting breaks does not shift positions still to
                        // visit; a break goes before every 60th character, including position 0.
                        for (var i = encodedData.Length - 1; i >= 0; i--)
                        {
                            if ((i % 60) == 0)
                            {
                                encodedData = encodedData.Insert(i, "\n\t\t");
                            }
                        }

                        // Closes with a break and tabs so the closing tag keeps its indentation.
                        encodedData += "\n\t\t";

                        // patch file
                        contents = contents.Replace(data, encodedData);

                        // write to file
                        using (var file = File.Create(path))
                        {
                            // Written as UTF-8, as read, into a file cut to the new length, so a
                            // shorter result leaves no old bytes at the end.
                            var text = System.Text.Encoding.UTF8.GetBytes(contents);
                            file.Write(text, 0, text.Length);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets LibraryPlaylist.
        /// </summary>
        public LibraryPlaylist LibraryPlaylist
        {
            get
            {
                return this._libraryPlaylist;
            }
        }

        /// <summary>
        /// Gets Playlists.
        /// </summary>
        public PlaylistCollection Playlists
        {
            get
            {
                return this._playlists;
            }
        }

        /// <summary>
        /// Gets Tracks.
        /// </summary>
        public TrackCollection Tracks
        {
            get
            {
                return this._tracks;
            }
        }

        /// <summary>
        /// Gets a value indicating whether Suspended.
        /// </summary>
        public bool Suspended
        {
            get
            {
                return _suspended;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether Minimized.
        /// </summary>
        public bool Minimized
        {
            get
            {
                Wait();
                return _app.BrowserWindow.Minimized;
            }

            set
            {
                Wait();
                _app.BrowserWindow.Minimized = value;
            }
        }

        /// <summary>
        /// Gets MusicPlaylist.
        /// </summary>
        public Playlist MusicPlaylist
        {
            get
            {
                // Found once by searching for the music special playlist and then cached; stays
                // null and re-searches if none exists.
                if (_musicPlaylist == null)
                {
                    Wait();
                    foreach (Playlist playlist in this.Playlists)
                    {
                        var userPlaylist = playlist as UserPlaylist;
                        if (userPlaylist != null && userPlaylist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindMusic)
                        {
                            _musicPlaylist = userPlaylist;
                            break;
                        }
                    }
                }

                return _musicPlaylist;
            }
        }

        /// <summary>
        /// Gets MoviesPlaylist.
        /// </summary>
        public Playlist MoviesPlaylist
        {
            get
            {
                // Same lazy lookup as MusicPlaylist, for the movies special playlist.
                if (_moviesPlaylist == null)
                {
                    Wait();
                    foreach (Playlist playlist in this.Playlists)
                    {
                        var userPlaylist = playlist as UserPlaylist;
                        if (userPlaylist != null && userPlaylist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindMovies)
                        {
                            _moviesPlaylist = userPlaylist;
                            break;
                        }
                    }
                }

                return _moviesPlaylist;
            }
        }

        /// <summary>
        /// Gets Albums.
        /// </summary>
        public Dictionary<string, List<Track>> Albums
        {
            get
            {
                // Grouping is built on first access and not rebuilt afterwards, so later library
                // changes are not reflected.
                FillAlbumsAndArtistsAndGenres();
                return _albums;
            }
        }

        /// <summary>
        /// Gets Artists.
        /// </summary>
        public Dictionary<string, List<Track>> Artists
        {
            get
            {
                FillAlbumsAndArtistsAndGenres();
                return _artists;
            }
        }

        /// <summary>
        /// Gets Genres.
        /// </summary>
        public Dictionary<string, List<Track>> Genres
        {
            get
            {
                FillAlbumsAndArtistsAndGenres();
                return _genres;
            }
        }

        /// <summary>
        /// Gets UserPlaylistMap.
        /// </summary>
        public Dictionary<int, List<UserPlaylist>> UserPlaylistMap
        {
            get
            {
                // Built once; playlists created later do not appear in this map.
                FillUserPlaylistMap();
                return _userPlaylistMap;
            }
        }

        /// <summary>
        /// Gets UserPlaylists.
        /// </summary>
        public List<UserPlaylist> UserPlaylists
        {
            get
            {
                // Key 0 holds the top-level playlists, since ParentPlaylistId returns 0 when there
                // is no parent.
                return this.UserPlaylistMap.ContainsKey(0) ? this.UserPlaylistMap[0] : new List<UserPlaylist>();
            }
        }

        /// <summary>
        /// The _app_ on com calls disabled event.
        /// </summary>
        /// <param name="reason">
        /// The reason.
        /// </param>
        private void _app_OnCOMCallsDisabledEvent(ITCOMDisabledReason reason)
        {
            // Raised by the player when it stops accepting COM calls; Wait spins on this flag
            // until the enabled event clears it.
            _suspended = true;
        }

        /// <summary>
        /// The _app_ on com calls enabled event.
        /// </summary>
        private void _app_OnCOMCallsEnabledEvent()
        {
            _suspended = false;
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
            Wait();
            // Returns null when the created playlist is not of the user kind; the cached playlist
            // map is not updated.
            return Playlist.Create(_app.CreateFolder(folderName), this) as UserPlaylist;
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
            Wait();
            return Playlist.Create(_app.CreatePlaylist(playlistName), this) as UserPlaylist;
        }

        /// <summary>
        /// Quit.
        /// </summary>
        public void Quit()
        {
            Wait();
            _app.Quit();
        }

        /// <summary>
        /// Wait.
        /// </summary>
        internal void Wait()
        {
            // check if suspended
            while (_suspended)
            {
                // Polls every half second with no timeout, so a player that never re-enables COM
                // calls blocks the caller forever.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// The dump db file.
        /// </summary>
        public void DumpDbFile()
        {
            try
            {
                Wait();
                // Overwrites any earlier copy in the log directory; errors are ignored.
                File.Copy(_app.LibraryXMLPath, Path.Combine(JcControl.JcUtility.GetLogDir(), Path.GetFileName(_app.LibraryXMLPath)), true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Convert file.
        /// </summary>
        /// <param name="filePath">
        /// File path.
        /// </param>
        /// <returns>
        /// Convert operation status.
        /// </returns>
        public ConvertOperationStatus ConvertFile(string filePath)
        {
            // Null when the player returns no status; a plain status that is not a conversion also
            // gives null through the cast. No Wait is done before this call.
            return OperationStatus.Create(_app.ConvertFile2(filePath), this) as ConvertOperationStatus;
        }

        /// <summary>
        /// The fill albums and artists and genres.
        /// </summary>
        private void FillAlbumsAndArtistsAndGenres()
        {
            // Rebuilds all three when any one is missing so they always come from the same pass.
            if (_albums == null || _artists == null || _genres == null)
            {
                _albums = new Dictionary<string, List<Track>>();
                _artists = new Dictionary<string, List<Track>>();
                _genres = new Dictionary<string, List<Track>>();
                // Groups only the music playlist; throws if no music special playlist was found.
                foreach (Track track in MusicPlaylist.Tracks)
                {
                    // album
                    if (!_albums.ContainsKey(track.Album))
                    {
                        var tracks = new List<Track>();
                        tracks.Add(track);
                        _albums.Add(track.Album, tracks);
                    }
                    else
                    {
                        _albums[track.Album].Add(track);
                    }

                    // artist
                    if (!_artists.ContainsKey(track.Artist))
                    {
                        var tracks = new List<Track>();
                        tracks.Add(track);
                        _artists.Add(track.Artist, tracks);
                    }
                    else
                    {
                        _artists[track.Artist].Add(track);
                    }

                    // genre
                    if (!_genres.ContainsKey(track.Genre))
                    {
                        var tracks = new List<Track>();
                        tracks.Add(track);
                        _genres.Add(track.Genre, tracks);
                    }
                    else
                    {
                        _genres[track.Genre].Add(track);
                    }
                }
            }
        }

        /// <summary>
        /// The fill user playlist map.
        /// </summary>
        private void FillUserPlaylistMap()
        {
            // Waits before the first COM access in the loop below.
            Wait();

            // parse once
            if (_userPlaylistMap == null)
            {
                _userPlaylistMap = new Dictionary<int, List<UserPlaylist>>();
                foreach (Playlist basePlaylist in Playlists)
                {
                    var userPlaylist = basePlaylist as UserPlaylist;
                    if (userPlaylist != null)
                    {
                        // Keeps plain non-smart playlists and folders; smart and other special
                        // playlists are left out of the tree.
                        if ((userPlaylist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindNone && !userPlaylist.Smart) || userPlaylist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindFolder)
                        {
                            // Keyed by parent id so children can be listed per folder.
                            if (!_userPlaylistMap.ContainsKey(userPlaylist.ParentPlaylistId))
                            {
                                var newList = new List<UserPlaylist>();
                                newList.Add(userPlaylist);
                                _userPlaylistMap.Add(userPlaylist.ParentPlaylistId, newList);
                            }
                            else
                            {
                                _userPlaylistMap[userPlaylist.ParentPlaylistId].Add(userPlaylist);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get track count by view mode.
        /// </summary>
        /// <param name="tracks">
        /// Tracks.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// Track count.
        /// </returns>
        public int GetTrackCountByViewMode(List<Track> tracks, ViewMode viewMode)
        {
            var count = 0;
            foreach (var track in tracks)
            {
                // In AllTracks mode every track counts, including URL and other non-file tracks.
                if (viewMode == ViewMode.AllTracks)
                {
                    count++;
                }
                else
                {
                    // Only file or CD tracks can be missing a file; others are never counted in
                    // TracksWithoutFile.
                    var fileTrack = track as FileOrCdTrack;
                    if (fileTrack != null)
                    {
                        // Checks the disk for each track, so this costs one file-system lookup per
                        // file track.
                        if (viewMode == ViewMode.TracksWithoutFile && !File.Exists(fileTrack.Location))
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Get track list by view mode.
        /// </summary>
        /// <param name="tracks">
        /// Tracks.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// List of track.
        /// </returns>
        public List<Track> GetTrackListByViewMode(List<Track> tracks, ViewMode viewMode)
        {
            var list = new List<Track>();
            foreach (var track in tracks)
            {
                if (viewMode == ViewMode.AllTracks)
                {
                    list.Add(track);
                }
                else
                {
                    var fileTrack = track as FileOrCdTrack;
                    if (fileTrack != null)
                    {
                        if (viewMode == ViewMode.TracksWithoutFile && !File.Exists(fileTrack.Location))
                        {
                            list.Add(track);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Get album track count.
        /// </summary>
        /// <param name="album">
        /// Album.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// Album track count.
        /// </returns>
        public int GetAlbumTrackCount(string album, ViewMode viewMode)
        {
            // Throws KeyNotFoundException for an album not in the grouping; albumless tracks are
            // under the empty string.
            return GetTrackCountByViewMode(Albums[album], viewMode);
        }

        /// <summary>
        /// Get artist track count.
        /// </summary>
        /// <param name="artist">
        /// Artist.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// Artist track count.
        /// </returns>
        public int GetArtistTrackCount(string artist, ViewMode viewMode)
        {
            return GetTrackCountByViewMode(Artists[artist], viewMode);
        }

        /// <summary>
        /// Get genre track count.
        /// </summary>
        /// <param name="genre">
        /// Genre.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// Genre track count.
        /// </returns>
        public int GetGenreTrackCount(string genre, ViewMode viewMode)
        {
            return GetTrackCountByViewMode(Genres[genre], viewMode);
        }

        /// <summary>
        /// Get album tracks.
        /// </summary>
        /// <param name="album">
        /// Album.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// List of track.
        /// </returns>
        public List<Track> GetAlbumTracks(string album, ViewMode viewMode)
        {
            return GetTrackListByViewMode(Albums[album], viewMode);
        }

        /// <summary>
        /// Get artist tracks.
        /// </summary>
        /// <param name="artist">
        /// Artist.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// List of track.
        /// </returns>
        public List<Track> GetArtistTracks(string artist, ViewMode viewMode)
        {
            return GetTrackListByViewMode(Artists[artist], viewMode);
        }

        /// <summary>
        /// Get genre tracks.
        /// </summary>
        /// <param name="genre">
        /// Genre.
        /// </param>
        /// <param name="viewMode">
        /// View mode.
        /// </param>
        /// <returns>
        /// List of track.
        /// </returns>
        public List<Track> GetGenreTracks(string genre, ViewMode viewMode)
        {
            return GetTrackListByViewMode(Genres[genre], viewMode);
        }
    }
}
