// Stand-in for the desktop player's COM interop (iTunesLib): the player is a host program, so this
// keeps a plain library of its own. Files added by path become file tracks named after the file;
// the library playlist holds every track, the Music and Movies playlists the audio and video files
// (by extension); user playlists and folders are kept with their parents. Every application object
// of the process works on the one library of that file, read once and written to the XML file
// LibraryXMLPath names after each change. That path is the environment variable
// ITUNESLIB_LIBRARY_XML, by default <ApplicationData>/iTunesLib/Library.xml.
namespace iTunesLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public enum ITPlaylistKind
    {
        ITPlaylistKindLibrary,
        ITPlaylistKindUser,
        ITPlaylistKindCD
    }

    public enum ITTrackKind
    {
        ITTrackKindFile,
        ITTrackKindCD,
        ITTrackKindURL
    }

    public enum ITUserPlaylistSpecialKind
    {
        ITUserPlaylistSpecialKindNone,
        ITUserPlaylistSpecialKindFolder,
        ITUserPlaylistSpecialKindMusic,
        ITUserPlaylistSpecialKindMovies
    }

    public enum ITCOMDisabledReason
    {
        ITCOMDisabledReasonOther
    }

    public delegate void OnCOMCallsDisabledEventHandler(ITCOMDisabledReason reason);

    public delegate void OnCOMCallsEnabledEventHandler();

    public interface IITTrack
    {
        ITTrackKind Kind { get; }
        string Name { get; }
        string Album { get; }
        string Artist { get; }
        string Genre { get; }
        int Duration { get; }
        int PlayOrderIndex { get; }
        void Delete();
    }

    public interface IITFileOrCDTrack : IITTrack
    {
        string Location { get; }
    }

    public interface IITTrackCollection : System.Collections.IEnumerable
    {
        IITTrack get_ItemByName(string name);
        IITTrack get_ItemByPlayOrder(int index);
    }

    public interface IITPlaylistCollection : System.Collections.IEnumerable
    {
        IITPlaylist get_ItemByName(string name);
    }

    public interface IITOperationStatus
    {
        bool InProgress { get; }
        IITTrackCollection Tracks { get; }
    }

    public interface IITConvertOperationStatus : IITOperationStatus
    {
        string trackName { get; }
        int progressValue { get; }
        int maxProgressValue { get; }
        void GetConversionStatus(out string trackName, out int progressValue, out int maxProgressValue);
        void StopConversion();
    }

    public interface IITPlaylist
    {
        ITPlaylistKind Kind { get; }
        string Name { get; }
        int playlistID { get; }
        IITTrackCollection Tracks { get; }
        void Delete();
    }

    public interface IITLibraryPlaylist : IITPlaylist
    {
        IITOperationStatus AddFile(string filePath);
        IITTrack AddTrack(ref object iTrackToAdd);
    }

    public interface IITUserPlaylist : IITPlaylist
    {
        IITOperationStatus AddFile(string filePath);
        IITTrack AddTrack(ref object iTrackToAdd);
        ITUserPlaylistSpecialKind SpecialKind { get; }
        bool Smart { get; }
        IITUserPlaylist Parent { get; }
        IITPlaylist CreateFolder(string folderName);
        IITPlaylist CreatePlaylist(string playlistName);
    }

    public interface IITSource
    {
        IITPlaylistCollection Playlists { get; }
    }

    public interface IITBrowserWindow
    {
        bool Minimized { get; set; }
    }

    public interface iTunesApp
    {
        event OnCOMCallsDisabledEventHandler OnCOMCallsDisabledEvent;
        event OnCOMCallsEnabledEventHandler OnCOMCallsEnabledEvent;
        IITBrowserWindow BrowserWindow { get; }
        IITLibraryPlaylist LibraryPlaylist { get; }
        IITSource LibrarySource { get; }
        string LibraryXMLPath { get; }
        IITOperationStatus ConvertFile2(string filePath);
        IITPlaylist CreateFolder(string folderName);
        IITPlaylist CreatePlaylist(string playlistName);
        void Quit();
    }

    /// <summary>
    /// The player's application object; every one of them works on the same library.
    /// </summary>
    public class iTunesAppClass : iTunesApp, IITBrowserWindow
    {
        // One player serves all application objects, so its COM events reach every one of them.
        private static OnCOMCallsDisabledEventHandler _comCallsDisabled;

        private static OnCOMCallsEnabledEventHandler _comCallsEnabled;

        private readonly Library _library = Library.Open(Environment.GetEnvironmentVariable("ITUNESLIB_LIBRARY_XML")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iTunesLib", "Library.xml"));

        public event OnCOMCallsDisabledEventHandler OnCOMCallsDisabledEvent
        {
            add { _comCallsDisabled += value; }
            remove { _comCallsDisabled -= value; }
        }

        public event OnCOMCallsEnabledEventHandler OnCOMCallsEnabledEvent
        {
            add { _comCallsEnabled += value; }
            remove { _comCallsEnabled -= value; }
        }

        /// <summary>
        /// The player stops taking COM calls, as while it shows a dialog.
        /// </summary>
        public static void DisableCOMCalls(ITCOMDisabledReason reason)
        {
            // The player raises this event itself and then refuses COM calls; in this stub it
            // fires only when a caller invokes DisableCOMCalls, and every call still goes through
            // while it is in effect.
            _comCallsDisabled?.Invoke(reason);
        }

        /// <summary>
        /// The player takes COM calls again.
        /// </summary>
        public static void EnableCOMCalls()
        {
            _comCallsEnabled?.Invoke();
        }

        /// <summary>
        /// Minimized only stores the value, because there is no window: the player minimizes or
        /// restores its browser window when it is set.
        /// </summary>
        public bool Minimized { get; set; }

        public IITBrowserWindow BrowserWindow => this;

        public IITLibraryPlaylist LibraryPlaylist => _library.AllPlaylists[0];

        public IITSource LibrarySource => _library;

        /// <summary>
        /// The file at this path is the stub's own XML of track and playlist elements, unlike the
        /// player, whose library XML file is a property list.
        /// </summary>
        public string LibraryXMLPath => _library.XmlPath;

        /// <summary>
        /// Converts by copying the file into the Media folder beside the library file and adding
        /// the copy; the conversion has finished when this returns.
        /// </summary>
        public IITOperationStatus ConvertFile2(string filePath)
        {
            // Instead of encoding the file with the player's import settings in the background,
            // this copies it byte for byte into Media, overwriting a copy of the same name, and
            // finishes before returning.
            var dest = Path.Combine(Path.GetDirectoryName(_library.XmlPath), "Media", Path.GetFileName(filePath));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(filePath, dest, true);
            var track = _library.AddFile(dest);
            _library.Save();
            return new ConvertOperationStatus(new List<Track> { track });
        }

        public IITPlaylist CreateFolder(string folderName) => _library.Create(folderName, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindFolder, 0);

        public IITPlaylist CreatePlaylist(string playlistName) => _library.Create(playlistName, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindNone, 0);

        /// <summary>
        /// The player writes its library as it quits.
        /// </summary>
        public void Quit()
        {
            // Quit only writes the library, whereas the player closes; here the application
            // object, and every other one on the same library, keeps working afterwards.
            _library.Save();
        }
    }

    internal class Library : IITSource, IITPlaylistCollection
    {
        private static readonly string[] AudioExtensions = { ".mp3", ".m4a", ".m4b", ".aac", ".wav", ".aif", ".aiff" };

        private static readonly string[] VideoExtensions = { ".mp4", ".m4v", ".mov" };

        internal readonly string XmlPath;

        internal readonly List<Track> AllTracks = new List<Track>();

        // The library playlist, Music and Movies come first; only the user playlists are written.
        internal readonly List<Playlist> AllPlaylists = new List<Playlist>();

        // The player is one program with one library: the libraries read, by file.
        private static readonly Dictionary<string, Library> Opened = new Dictionary<string, Library>();

        private int _nextId;

        internal Library(string xmlPath)
        {
            XmlPath = xmlPath;
            AllPlaylists.Add(new Playlist(this, 1, "Library", ITPlaylistKind.ITPlaylistKindLibrary, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindNone));
            AllPlaylists.Add(new Playlist(this, 2, "Music", ITPlaylistKind.ITPlaylistKindUser, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindMusic));
            AllPlaylists.Add(new Playlist(this, 3, "Movies", ITPlaylistKind.ITPlaylistKindUser, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindMovies));
            if (File.Exists(xmlPath))
            {
                var root = XElement.Load(xmlPath);
                foreach (var e in root.Elements("track"))
                {
                    AllTracks.Add(new Track(this, (int)e.Attribute("id"), (ITTrackKind)Enum.Parse(typeof(ITTrackKind), (string)e.Attribute("kind")), (string)e.Attribute("name"))
                    {
                        Location = (string)e.Attribute("location"),
                        Album = (string)e.Attribute("album"),
                        Artist = (string)e.Attribute("artist"),
                        Genre = (string)e.Attribute("genre"),
                        Duration = (int?)e.Attribute("duration") ?? 0
                    });
                }

                foreach (var e in root.Elements("playlist"))
                {
                    var playlist = new Playlist(this, (int)e.Attribute("id"), (string)e.Attribute("name"), ITPlaylistKind.ITPlaylistKindUser,
                        (ITUserPlaylistSpecialKind)Enum.Parse(typeof(ITUserPlaylistSpecialKind), (string)e.Attribute("special") ?? "ITUserPlaylistSpecialKindNone"))
                    {
                        Smart = (bool?)e.Attribute("smart") ?? false,
                        ParentId = (int?)e.Attribute("parent") ?? 0
                    };
                    foreach (var id in ((string)e.Attribute("tracks") ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        playlist.OwnTracks.Add(AllTracks.Find(t => t.Id == int.Parse(id)));
                    }

                    AllPlaylists.Add(playlist);
                }
            }

            _nextId = AllTracks.Select(t => t.Id).Concat(AllPlaylists.Select(p => p.playlistID)).Max() + 1;
        }

        internal static Library Open(string xmlPath)
        {
            lock (Opened)
            {
                if (!Opened.ContainsKey(xmlPath))
                {
                    Opened.Add(xmlPath, new Library(xmlPath));
                }

                return Opened[xmlPath];
            }
        }

        public IITPlaylistCollection Playlists => this;

        public IEnumerator GetEnumerator() => AllPlaylists.GetEnumerator();

        public IITPlaylist get_ItemByName(string name) => AllPlaylists.Find(p => p.Name == name);

        internal IEnumerable<Track> FilesOf(string[] extensions)
        {
            return AllTracks.Where(t => t.Kind == ITTrackKind.ITTrackKindFile && extensions.Contains(Path.GetExtension(t.Location).ToLowerInvariant()));
        }

        internal IEnumerable<Track> TracksOf(Playlist playlist)
        {
            if (playlist.Kind == ITPlaylistKind.ITPlaylistKindLibrary)
            {
                return AllTracks;
            }

            if (playlist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindMusic)
            {
                return FilesOf(AudioExtensions);
            }

            if (playlist.SpecialKind == ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindMovies)
            {
                return FilesOf(VideoExtensions);
            }

            return playlist.OwnTracks;
        }

        /// <summary>
        /// The track of a file, added to the library when it is not there yet.
        /// </summary>
        internal Track AddFile(string filePath)
        {
            var location = Path.GetFullPath(filePath);
            var track = AllTracks.Find(t => t.Location == location);
            if (track == null)
            {
                track = new Track(this, _nextId++, ITTrackKind.ITTrackKindFile, Path.GetFileNameWithoutExtension(location)) { Location = location };
                AllTracks.Add(track);
            }

            return track;
        }

        internal Playlist Create(string name, ITUserPlaylistSpecialKind specialKind, int parentId)
        {
            var playlist = new Playlist(this, _nextId++, name, ITPlaylistKind.ITPlaylistKindUser, specialKind) { ParentId = parentId };
            AllPlaylists.Add(playlist);
            Save();
            return playlist;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(XmlPath));
            new XElement(
                "library",
                AllTracks.Select(t => new XElement(
                    "track",
                    new XAttribute("id", t.Id),
                    new XAttribute("kind", t.Kind),
                    new XAttribute("name", t.Name),
                    Attribute("location", t.Location),
                    Attribute("album", t.Album),
                    Attribute("artist", t.Artist),
                    Attribute("genre", t.Genre),
                    new XAttribute("duration", t.Duration))),
                AllPlaylists.Where(p => p.playlistID > 3).Select(p => new XElement(
                    "playlist",
                    new XAttribute("id", p.playlistID),
                    new XAttribute("name", p.Name),
                    new XAttribute("special", p.SpecialKind),
                    new XAttribute("smart", p.Smart),
                    new XAttribute("parent", p.ParentId),
                    new XAttribute("tracks", string.Join(" ", p.OwnTracks.Select(t => t.Id)))))).Save(XmlPath);
        }

        private static XAttribute Attribute(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }

    internal class Track : IITFileOrCDTrack
    {
        private readonly Library _library;

        internal Track(Library library, int id, ITTrackKind kind, string name)
        {
            _library = library;
            Id = id;
            Kind = kind;
            Name = name;
        }

        internal int Id { get; }

        public ITTrackKind Kind { get; }

        public string Name { get; }

        public string Location { get; set; }

        public string Album { get; set; }

        public string Artist { get; set; }

        public string Genre { get; set; }

        public int Duration { get; set; }

        // The collection the track was got from: it plays in that collection's order.
        private Func<IEnumerable<Track>> _collection;

        public int PlayOrderIndex => _collection().ToList().IndexOf(this) + 1;

        /// <summary>
        /// This track as got from a collection.
        /// </summary>
        internal Track In(Func<IEnumerable<Track>> collection)
        {
            var track = (Track)MemberwiseClone();
            track._collection = collection;
            return track;
        }

        // The same track got from different collections.
        public override bool Equals(object obj) => (obj as Track)?.Id == Id;

        public override int GetHashCode() => Id;

        /// <summary>
        /// Removes the track from the library and from every playlist.
        /// </summary>
        public void Delete()
        {
            _library.AllTracks.Remove(this);
            foreach (var playlist in _library.AllPlaylists)
            {
                playlist.OwnTracks.Remove(this);
            }

            _library.Save();
        }
    }

    /// <summary>
    /// A playlist of any kind: the library playlist, a special, plain or smart playlist or a folder.
    /// </summary>
    internal class Playlist : IITLibraryPlaylist, IITUserPlaylist
    {
        private readonly Library _library;

        internal readonly List<Track> OwnTracks = new List<Track>();

        internal Playlist(Library library, int id, string name, ITPlaylistKind kind, ITUserPlaylistSpecialKind specialKind)
        {
            _library = library;
            playlistID = id;
            Name = name;
            Kind = kind;
            SpecialKind = specialKind;
        }

        public ITPlaylistKind Kind { get; }

        public string Name { get; }

        public int playlistID { get; }

        public ITUserPlaylistSpecialKind SpecialKind { get; }

        public bool Smart { get; set; }

        internal int ParentId { get; set; }

        public IITUserPlaylist Parent => _library.AllPlaylists.Find(p => p.playlistID == ParentId);

        public IITTrackCollection Tracks => new TrackCollection(() => _library.TracksOf(this));

        public IITPlaylist CreateFolder(string folderName) => _library.Create(folderName, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindFolder, playlistID);

        public IITPlaylist CreatePlaylist(string playlistName) => _library.Create(playlistName, ITUserPlaylistSpecialKind.ITUserPlaylistSpecialKindNone, playlistID);

        /// <summary>
        /// Adds a real file to the library (and to this playlist); a missing file gives no track.
        /// </summary>
        public IITOperationStatus AddFile(string filePath)
        {
            var added = new List<Track>();
            if (File.Exists(filePath))
            {
                added.Add(Add(_library.AddFile(filePath)));
            }

            return new OperationStatus(added);
        }

        public IITTrack AddTrack(ref object iTrackToAdd)
        {
            return Add((Track)iTrackToAdd);
        }

        /// <summary>
        /// Removes the playlist; a folder goes with everything in it.
        /// </summary>
        public void Delete()
        {
            foreach (var child in _library.AllPlaylists.Where(p => p.ParentId == playlistID).ToList())
            {
                child.Delete();
            }

            _library.AllPlaylists.Remove(this);
            _library.Save();
        }

        private Track Add(Track track)
        {
            // The library playlist holds every track already.
            if (Kind == ITPlaylistKind.ITPlaylistKindUser)
            {
                OwnTracks.Add(track);
            }

            _library.Save();
            return track;
        }
    }

    /// <summary>
    /// A live view of a playlist's or an operation's tracks.
    /// </summary>
    internal class TrackCollection : IITTrackCollection
    {
        private readonly Func<IEnumerable<Track>> _tracks;

        internal TrackCollection(Func<IEnumerable<Track>> tracks)
        {
            _tracks = tracks;
        }

        public IEnumerator GetEnumerator() => Tracks().GetEnumerator();

        public IITTrack get_ItemByName(string name) => Tracks().FirstOrDefault(t => t.Name == name);

        public IITTrack get_ItemByPlayOrder(int index) => Tracks().ElementAtOrDefault(index - 1);

        private IEnumerable<Track> Tracks() => _tracks().Select(t => t.In(_tracks));
    }

    /// <summary>
    /// The stand-in's operations have finished when they return.
    /// </summary>
    internal class OperationStatus : IITOperationStatus
    {
        internal OperationStatus(List<Track> tracks)
        {
            Tracks = new TrackCollection(() => tracks);
        }

        /// <summary>
        /// Always false, unlike the player, where AddFile and ConvertFile2 may still be running
        /// when they return and callers poll InProgress until it clears.
        /// </summary>
        public bool InProgress => false;

        public IITTrackCollection Tracks { get; }
    }

    internal class ConvertOperationStatus : OperationStatus, IITConvertOperationStatus
    {
        internal ConvertOperationStatus(List<Track> tracks)
            : base(tracks)
        {
            trackName = tracks[0].Name;
        }

        public string trackName { get; }

        /// <summary>
        /// Progress is fixed at 1 of 1, since the copy is done before the status exists; the player
        /// reports the running conversion's progress.
        /// </summary>
        public int progressValue => 1;

        public int maxProgressValue => 1;

        public void GetConversionStatus(out string trackName, out int progressValue, out int maxProgressValue)
        {
            trackName = this.trackName;
            progressValue = this.progressValue;
            maxProgressValue = this.maxProgressValue;
        }

        /// <summary>
        /// An empty body: there is never a running conversion to stop, while the player cancels one
        /// that is still in progress.
        /// </summary>
        public void StopConversion()
        {
        }
    }
}
