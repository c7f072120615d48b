/*
 * Keeps a device's tracks and playlists in memory, sorts them by media kind into
 * genre/artist/album lookup tables, and copies tracks from the device into folders on disk. The
 * category properties share one lazy build step that fills every table in a single pass over
 * _tracks. Export goes from ExportPlaylists or an ExportTracks overload, which choose a folder per
 * track and report progress, into ExportTrack. ExportTrack lets CheckFilePath subscribers rewrite
 * or cancel the target path, copies a file or a whole folder tree through the device, and can add
 * the result to an iTunes library. It then counts the track in an ExportResult; any false return
 * ends the whole export at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using JcControl;
using iTunesCom;
using ICSharpCode.SharpZipLib.Zip;

namespace IPod
{
	/// <summary>
	/// Subclasses supply the device, the tracks and the playlists; this base class only reads
	/// _tracks to build the tables, and uses _device for file lookups, copying and book data.
	/// </summary>
	public abstract class TrackDatabaseBase
	{
		/// <summary>
		/// Raised before each track and again on every device progress report; a subscriber that
		/// sets Continue to false stops the export.
		/// </summary>
		public event TrackProgressEventHandler ExportProgress;
		/// <summary>
		/// Raised once per track with the proposed target path; a subscriber may replace the path,
		/// clear it to skip the track, or set Continue to false to stop the export.
		/// </summary>
		public event CheckFilePathEventHandler CheckFilePath;
		#region Vars and Properties

		protected string _name = "No Name";
		protected Device _device;
		protected List<TrackBase> _tracks = new List<TrackBase>();
		protected List<PlaylistBase> _playlists = new List<PlaylistBase>();
		/// <summary>
		/// Genre → artist → album; the innermost values are always null, so the inner dictionary
		/// works as a set of album names. "*" at any level means all.
		/// </summary>
		protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _musicAlbums;
		/// <summary>
		/// Key is "genre|artist|album" with "*" for any part, e.g. "Rock|*|*" holds every music
		/// track of genre Rock.
		/// </summary>
		protected Dictionary<string, List<TrackBase>> _music;
		protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _movieAlbums;
		protected Dictionary<string, List<TrackBase>> _movies;
		protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _tvShowAlbums;
		protected Dictionary<string, List<TrackBase>> _tvShows;
		protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _podcastAlbums;
		protected Dictionary<string, List<TrackBase>> _podcasts;
		protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _audiobookAlbums;
		protected Dictionary<string, List<TrackBase>> _audiobooks;
		/// <summary>
		/// Ringtones have no album table and only ever use the key "*|*|*".
		/// </summary>
		protected Dictionary<string, List<TrackBase>> _ringtones;
		protected Dictionary<string, Dictionary<string, Dictionary<string, string>>> _bookAlbums;
		protected Dictionary<string, List<TrackBase>> _books;
		
		public virtual string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		
		public virtual Device Device
		{
			get { return _device; }
		}
		
		public virtual List<TrackBase> Tracks
		{
			get { return _tracks; }
		}

		public virtual List<PlaylistBase> Playlists
		{
			get { return _playlists; }
		}
		
		/// <summary>
		/// Reading this or any other category property below builds all the tables on the first
		/// read.
		/// </summary>
		public virtual Dictionary<string, Dictionary<string, Dictionary<string, string>>> MusicAlbums
		{
			get
			{
				FillMusicAndMovies();
				return _musicAlbums;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> Music
		{
			get
			{
				FillMusicAndMovies();
				return _music;
			}
		}
		
		public virtual Dictionary<string, Dictionary<string, Dictionary<string, string>>> MovieAlbums
		{
			get
			{
				FillMusicAndMovies();
				return _movieAlbums;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> Movies
		{
			get
			{
				FillMusicAndMovies();
				return _movies;
			}
		}
		
		public virtual Dictionary<string, Dictionary<string, Dictionary<string, string>>> TVShowAlbums
		{
			get
			{
				FillMusicAndMovies();
				return _tvShowAlbums;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> TVShows
		{
			get
			{
				FillMusicAndMovies();
				return _tvShows;
			}
		}
		
		public virtual Dictionary<string, Dictionary<string, Dictionary<string, string>>> PodcastAlbums
		{
			get
			{
				FillMusicAndMovies();
				return _podcastAlbums;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> Podcasts
		{
			get
			{
				FillMusicAndMovies();
				return _podcasts;
			}
		}
		
		public virtual Dictionary<string, Dictionary<string, Dictionary<string, string>>> AudiobookAlbums
		{
			get
			{
				FillMusicAndMovies();
				return _audiobookAlbums;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> Audiobooks
		{
			get
			{
				FillMusicAndMovies();
				return _audiobooks;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> Ringtones
		{
			get
			{
				FillMusicAndMovies();
				return _ringtones;
			}
		}
		
		public virtual Dictionary<string, Dictionary<string, Dictionary<string, string>>> BookAlbums
		{
			get
			{
				// A device book database that holds at least one book takes priority over the
				// books found in _tracks.
				if (_device.BookDatabase != null && _device.BookDatabase.BookList.Count > 0)
				{
					return _device.BookDatabase.BookAlbums;
				}
				
				FillMusicAndMovies();
				return _bookAlbums;
			}
		}
		
		public virtual Dictionary<string, List<TrackBase>> Books
		{
			get
			{
				if (_device.BookDatabase != null && _device.BookDatabase.BookList.Count > 0)
				{
					return _device.BookDatabase.Books;
				}
				
				FillMusicAndMovies();
				return _books;
			}
		}
		
		#endregion

		/// <summary>
		/// The tables are rebuilt only when at least one of them is null, so later changes to
		/// _tracks show up only after a subclass sets one of these fields back to null.
		/// </summary>
		protected virtual void FillMusicAndMovies()
		{
			if (_musicAlbums == null || _music == null
			    || _movieAlbums == null || _movies == null
			    || _tvShowAlbums == null || _tvShows == null
			    || _podcastAlbums == null || _podcasts == null
			    || _audiobookAlbums == null || _audiobooks == null
			    || _ringtones == null
			    || _bookAlbums == null || _books == null)
			{
				_musicAlbums = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
				_music = new Dictionary<string,List<TrackBase>>();
				
				_movieAlbums = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
				_movies = new Dictionary<string,List<TrackBase>>();
				
				_tvShowAlbums = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
				_tvShows = new Dictionary<string,List<TrackBase>>();
				
				_podcastAlbums = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
				_podcasts = new Dictionary<string,List<TrackBase>>();
				
				_audiobookAlbums = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
				_audiobooks = new Dictionary<string,List<TrackBase>>();
				
				_ringtones = new Dictionary<string,List<TrackBase>>();
				
				_bookAlbums = new Dictionary<string,Dictionary<string,Dictionary<string,string>>>();
				_books = new Dictionary<string,List<TrackBase>>();
				
				// Seeds the all/all/all entry so every table has a "*" row and a "*|*|*" list even
				// when no track of that kind exists.
				_musicAlbums.Add("*", new Dictionary<string,Dictionary<string,string>>());
				_musicAlbums["*"].Add("*", new Dictionary<string,string>());
				_musicAlbums["*"]["*"].Add("*", null);
				_music.Add("*|*|*", new List<TrackBase>());
				
				_movieAlbums.Add("*", new Dictionary<string,Dictionary<string,string>>());
				_movieAlbums["*"].Add("*", new Dictionary<string,string>());
				_movieAlbums["*"]["*"].Add("*", null);
				_movies.Add("*|*|*", new List<TrackBase>());
			
				_tvShowAlbums.Add("*", new Dictionary<string,Dictionary<string,string>>());
				_tvShowAlbums["*"].Add("*", new Dictionary<string,string>());
				_tvShowAlbums["*"]["*"].Add("*", null);
				_tvShows.Add("*|*|*", new List<TrackBase>());
				
				_podcastAlbums.Add("*", new Dictionary<string,Dictionary<string,string>>());
				_podcastAlbums["*"].Add("*", new Dictionary<string,string>());
				_podcastAlbums["*"]["*"].Add("*", null);
				_podcasts.Add("*|*|*", new List<TrackBase>());
				
				_audiobookAlbums.Add("*", new Dictionary<string,Dictionary<string,string>>());
				_audiobookAlbums["*"].Add("*", new Dictionary<string,string>());
				_audiobookAlbums["*"]["*"].Add("*", null);
				_audiobooks.Add("*|*|*", new List<TrackBase>());
				
				_ringtones.Add("*|*|*", new List<TrackBase>());
				
				_bookAlbums.Add("*", new Dictionary<string,Dictionary<string,string>>());
				_bookAlbums["*"].Add("*", new Dictionary<string,string>());
				_bookAlbums["*"]["*"].Add("*", null);
				_books.Add("*|*|*", new List<TrackBase>());
				
				// The order of the checks decides the category: TV show, then audiobook, then
				// podcast (flag or type), then video or movie, then ringtone, then book, and music
				// for everything else. Each track lands in exactly one category.
				foreach (TrackBase t in _tracks)
				{
					if (t.Type == MediaType.TVShow)
					{
						// The (*,*,*) album entry is already seeded, so seven album calls cover
						// the remaining combinations. For genre Rock, artist A, album X the track
						// list gets the keys *|*|*, *|*|X, *|A|*, *|A|X, Rock|*|*, Rock|*|X,
						// Rock|A|* and Rock|A|X.
						AddToAlbum("*", "*", t.Album, _tvShowAlbums);
						AddToAlbum("*", t.Artist, "*", _tvShowAlbums);
						AddToAlbum("*", t.Artist, t.Album, _tvShowAlbums);
						AddToAlbum(t.Genre, "*", "*", _tvShowAlbums);
						AddToAlbum(t.Genre, "*", t.Album, _tvShowAlbums);
						AddToAlbum(t.Genre, t.Artist, "*", _tvShowAlbums);
						AddToAlbum(t.Genre, t.Artist, t.Album, _tvShowAlbums);
						
						AddToTrack("*", "*", "*", t, _tvShows);
						AddToTrack("*", "*", t.Album, t, _tvShows);
						AddToTrack("*", t.Artist, "*", t, _tvShows);
						AddToTrack("*", t.Artist, t.Album, t, _tvShows);
						AddToTrack(t.Genre, "*", "*", t, _tvShows);
						AddToTrack(t.Genre, "*", t.Album, t, _tvShows);
						AddToTrack(t.Genre, t.Artist, "*", t, _tvShows);
						AddToTrack(t.Genre, t.Artist, t.Album, t, _tvShows);
					}
					else if (t.Type == MediaType.Audiobook)
					{
						AddToAlbum("*", "*", t.Album, _audiobookAlbums);
						AddToAlbum("*", t.Artist, "*", _audiobookAlbums);
						AddToAlbum("*", t.Artist, t.Album, _audiobookAlbums);
						AddToAlbum(t.Genre, "*", "*", _audiobookAlbums);
						AddToAlbum(t.Genre, "*", t.Album, _audiobookAlbums);
						AddToAlbum(t.Genre, t.Artist, "*", _audiobookAlbums);
						AddToAlbum(t.Genre, t.Artist, t.Album, _audiobookAlbums);
						
						AddToTrack("*", "*", "*", t, _audiobooks);
						AddToTrack("*", "*", t.Album, t, _audiobooks);
						AddToTrack("*", t.Artist, "*", t, _audiobooks);
						AddToTrack("*", t.Artist, t.Album, t, _audiobooks);
						AddToTrack(t.Genre, "*", "*", t, _audiobooks);
						AddToTrack(t.Genre, "*", t.Album, t, _audiobooks);
						AddToTrack(t.Genre, t.Artist, "*", t, _audiobooks);
						AddToTrack(t.Genre, t.Artist, t.Album, t, _audiobooks);
					}
					else if (t.IsPodcast || t.Type == MediaType.Podcast)
					{
						AddToAlbum("*", "*", t.Album, _podcastAlbums);
						AddToAlbum("*", t.Artist, "*", _podcastAlbums);
						AddToAlbum("*", t.Artist, t.Album, _podcastAlbums);
						AddToAlbum(t.Genre, "*", "*", _podcastAlbums);
						AddToAlbum(t.Genre, "*", t.Album, _podcastAlbums);
						AddToAlbum(t.Genre, t.Artist, "*", _podcastAlbums);
						AddToAlbum(t.Genre, t.Artist, t.Album, _podcastAlbums);
						
						AddToTrack("*", "*", "*", t, _podcasts);
						AddToTrack("*", "*", t.Album, t, _podcasts);
						AddToTrack("*", t.Artist, "*", t, _podcasts);
						AddToTrack("*", t.Artist, t.Album, t, _podcasts);
						AddToTrack(t.Genre, "*", "*", t, _podcasts);
						AddToTrack(t.Genre, "*", t.Album, t, _podcasts);
						AddToTrack(t.Genre, t.Artist, "*", t, _podcasts);
						AddToTrack(t.Genre, t.Artist, t.Album, t, _podcasts);
					}
					else if (t.Type == MediaType.Video || t.Type == MediaType.Movie)
					{
						AddToAlbum("*", "*", t.Album, _movieAlbums);
						AddToAlbum("*", t.Artist, "*", _movieAlbums);
						AddToAlbum("*", t.Artist, t.Album, _movieAlbums);
						AddToAlbum(t.Genre, "*", "*", _movieAlbums);
						AddToAlbum(t.Genre, "*", t.Album, _movieAlbums);
						AddToAlbum(t.Genre, t.Artist, "*", _movieAlbums);
						AddToAlbum(t.Genre, t.Artist, t.Album, _movieAlbums);
						
						AddToTrack("*", "*", "*", t, _movies);
						AddToTrack("*", "*", t.Album, t, _movies);
						AddToTrack("*", t.Artist, "*", t, _movies);
						AddToTrack("*", t.Artist, t.Album, t, _movies);
						AddToTrack(t.Genre, "*", "*", t, _movies);
						AddToTrack(t.Genre, "*", t.Album, t, _movies);
						AddToTrack(t.Genre, t.Artist, "*", t, _movies);
						AddToTrack(t.Genre, t.Artist, t.Album, t, _movies);
					}
					else if (t.Type == MediaType.Ringtone)
					{
						// Ringtones are only listed under the all-wildcard key.
						AddToTrack("*", "*", "*", t, _ringtones);
					}
					else if (t.Type == MediaType.Book)
					{
						AddToAlbum("*", "*", t.Album, _bookAlbums);
						AddToAlbum("*", t.Artist, "*", _bookAlbums);
						AddToAlbum("*", t.Artist, t.Album, _bookAlbums);
						AddToAlbum(t.Genre, "*", "*", _bookAlbums);
						AddToAlbum(t.Genre, "*", t.Album, _bookAlbums);
						AddToAlbum(t.Genre, t.Artist, "*", _bookAlbums);
						AddToAlbum(t.Genre, t.Artist, t.Album, _bookAlbums);
						
						AddToTrack("*", "*", "*", t, _books);
						AddToTrack("*", "*", t.Album, t, _books);
						AddToTrack("*", t.Artist, "*", t, _books);
						AddToTrack("*", t.Artist, t.Album, t, _books);
						AddToTrack(t.Genre, "*", "*", t, _books);
						AddToTrack(t.Genre, "*", t.Album, t, _books);
						AddToTrack(t.Genre, t.Artist, "*", t, _books);
						AddToTrack(t.Genre, t.Artist, t.Album, t, _books);
					}
					else
					{
						AddToAlbum("*", "*", t.Album, _musicAlbums);
						AddToAlbum("*", t.Artist, "*", _musicAlbums);
						AddToAlbum("*", t.Artist, t.Album, _musicAlbums);
						AddToAlbum(t.Genre, "*", "*", _musicAlbums);
						AddToAlbum(t.Genre, "*", t.Album, _musicAlbums);
						AddToAlbum(t.Genre, t.Artist, "*", _musicAlbums);
						AddToAlbum(t.Genre, t.Artist, t.Album, _musicAlbums);
						
						AddToTrack("*", "*", "*", t, _music);
						AddToTrack("*", "*", t.Album, t, _music);
						AddToTrack("*", t.Artist, "*", t, _music);
						AddToTrack("*", t.Artist, t.Album, t, _music);
						AddToTrack(t.Genre, "*", "*", t, _music);
						AddToTrack(t.Genre, "*", t.Album, t, _music);
						AddToTrack(t.Genre, t.Artist, "*", t, _music);
						AddToTrack(t.Genre, t.Artist, t.Album, t, _music);
					}
				}
			}
		}

		/// <summary>
		/// Adds the genre, artist and album path, creating any missing level and ignoring
		/// duplicates. Nothing is added if any part is null or empty, so a track with no album
		/// appears under "*" album entries only.
		/// </summary>
		protected virtual void AddToAlbum(string genre, string artist, string album,
		                                  Dictionary<string, Dictionary<string, Dictionary<string, string>>> genres)
		{
			if (string.IsNullOrEmpty(genre)
			    || string.IsNullOrEmpty(artist)
			    || string.IsNullOrEmpty(album))
			{
				return;
			}
			
			Dictionary<string, Dictionary<string, string>> artists = null;
			if (genres.ContainsKey(genre))
			{
				artists = genres[genre];
			}
			else
			{
				artists = new Dictionary<string, Dictionary<string, string>>();
				genres.Add(genre, artists);
			}
			
			Dictionary<string, string> albums = null;
			if (artists.ContainsKey(artist))
			{
				albums = artists[artist];
			}
			else
			{
				albums = new Dictionary<string, string>();
				artists.Add(artist, albums);
			}
			
			if (!albums.ContainsKey(album))
			{
				albums.Add(album, null);
			}
		}
		
		/// <summary>
		/// Appends the track to the list for the joined key. A call with a null or empty part is
		/// skipped, so a track without a genre is missing from all genre-specific keys but still in
		/// the "*" keys. A track is added once per distinct call, so each list holds it at most
		/// once per fill.
		/// </summary>
		protected virtual void AddToTrack(string genre, string artist, string album, TrackBase t,
		                                  Dictionary<string, List<TrackBase>> tracks)
		{
			if (string.IsNullOrEmpty(genre)
			    || string.IsNullOrEmpty(artist)
			    || string.IsNullOrEmpty(album))
			{
				return;
			}
			
			string key = genre + "|" + artist + "|" + album;
			if (!tracks.ContainsKey(key))
			{
				tracks.Add(key, new List<TrackBase>());
			}
			
			tracks[key].Add(t);
		}
		
		#region For Export

		/// <summary>
		/// Bridges the device's copy progress to ExportProgress subscribers and hands their answer
		/// back through args.Continue.
		/// </summary>
		protected virtual void _device_ExportProgress(object o, ProgressEventArgs args)
		{
			//show in Progress...
			args.Continue = OnExportProgress(args.Obj as TrackBase, args.Percent);
		}
		
		/// <summary>
		/// With no subscribers the export always continues.
		/// </summary>
		protected virtual bool OnExportProgress(TrackBase track, double percent)
		{
			if (ExportProgress != null)
			{
				TrackProgressEventArgs args = new TrackProgressEventArgs(track, percent);
				ExportProgress(this, args);
				return args.Continue;
			}
			
			return true;
		}
		
		/// <summary>
		/// The caller sees the path as left by the last subscriber; with no subscribers the path is
		/// unchanged and the export continues.
		/// </summary>
		protected virtual bool OnCheckFilePath(ref string filePath)
		{
			if (CheckFilePath != null)
			{
				CheckFilePathEventArgs args = new CheckFilePathEventArgs(filePath);
				CheckFilePath(this, args);
				filePath = args.FilePath;
				return args.Continue;
			}
			
			return true;
		}
		
		/// <summary>
		/// Each playlist gets its own folder under parentDir, named after the playlist with
		/// characters unfit for a file name filtered out. A track in two selected playlists is
		/// copied into both folders and counted twice. The limit of -1 means no limit; otherwise
		/// the counter i runs across all playlists, so a limit of 3 exports three tracks in total
		/// and then returns false.
		/// </summary>
		public virtual bool ExportPlaylists(string parentDir,
		                                    List<PlaylistBase> playlists,
		                                    int limit,
		                                    iTunes iTunes,
		                                    ExportResult result)
		{
			// The total is used only to scale progress: with 4 tracks, the third (i = 2) reports
			// 0.5 at its start and spans 0.5 to 0.75 during the copy.
			int tracksCount = GetTracksCount(playlists);
			double i = 0;
			
			foreach (PlaylistBase playlist in playlists)
			{
				// Only this one playlist is passed on, so with iTunes the track is added to this
				// playlist alone.
				List<PlaylistBase> pls = new List<PlaylistBase>();
				pls.Add(playlist);
				
				string dir = JcUtility.PathCombine(parentDir, JcUtility.FilterFilename(playlist.Name), true);
				Directory.CreateDirectory(dir);
				
				foreach (TrackBase track in  playlist.Tracks)
				{
					if (limit != -1 && i >= limit)
					{
						return false;
					}
					
					//show in Progress...
					if (!OnExportProgress(track, i / tracksCount))
					{
						return false;
					}
					
					if (!ExportTrack(track, pls, dir, iTunes, result, i / tracksCount, (i + 1) / tracksCount))
					{
						return false;
					}
					
					i++;
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Uses no books folder, so only the other six folders are set.
		/// </summary>
		public virtual bool ExportTracks(string parentDirMusic,
		                                 string parentDirMovies,
		                                 string parentDirTVShows,
		                                 string parentDirPodcasts,
		                                 string parentDirAudiobooks,
		                                 string parentDirRingtones,
		                                 List<TrackBase> tracks,
		                                 SubFolderRule subFolderRule,
		                                 int limit,
		                                 iTunes iTunes,
		                                 ExportResult result)
		{
			return ExportTracks(parentDirMusic,
			                    parentDirMovies,
			                    parentDirTVShows,
			                    parentDirPodcasts,
			                    parentDirAudiobooks,
			                    null,
			                    parentDirRingtones,
			                    tracks,
			                    subFolderRule,
			                    limit,
			                    iTunes,
			                    result);
		}
		
		/// <summary>
		/// Only the books folder is set; every other folder argument is null.
		/// </summary>
		public virtual bool ExportTracks(string parentDirBooks,
		                                 List<TrackBase> tracks,
		                                 SubFolderRule subFolderRule,
		                                 int limit,
		                                 iTunes iTunes,
		                                 ExportResult result)
		{
			return ExportTracks(null,
			                    null,
			                    null,
			                    null,
			                    null,
			                    parentDirBooks,
			                    null,
			                    tracks,
			                    subFolderRule,
			                    limit,
			                    iTunes,
			                    result);
		}
		
		/// <summary>
		/// The full form: picks a parent folder by media kind, adds a subfolder by rule, creates it
		/// and exports each track into it. It returns false when the limit is reached, a subscriber
		/// cancels, or a track export fails, and true once every track is done.
		/// </summary>
		public virtual bool ExportTracks(string parentDirMusic,
		                                 string parentDirMovies,
		                                 string parentDirTVShows,
		                                 string parentDirPodcasts,
		                                 string parentDirAudiobooks,
		                                 string parentDirBooks,
		                                 string parentDirRingtones,
		                                 List<TrackBase> tracks,
		                                 SubFolderRule subFolderRule,
		                                 int limit,
		                                 iTunes iTunes,
		                                 ExportResult result)
		{
			JcUtility.Log("TrackDatabase.ExportTracks...");
			// Progress is i / tracksCount, so for 10 tracks the sixth reports 0.5 before its copy
			// starts.
			int tracksCount = tracks.Count;
			JcUtility.Log(string.Format("tracks.Count: {0}", tracksCount));
			double i = 0;
			foreach (TrackBase track in  tracks)
			{
				JcUtility.Log(string.Format("begine handle track: {0}", track.Title));
				if (limit != -1 && i >= limit)
				{
					return false;
				}
				
				//show in Progress...
				if (!OnExportProgress(track, i / tracksCount))
				{
					return false;
				}
				
				// Music is the fallback; the checks run in this order, so a movie with the podcast
				// flag set goes to the podcasts folder.
				string parentDir = parentDirMusic;
				if (track.Type == MediaType.TVShow)
				{
					parentDir = parentDirTVShows;
				}
				else if (track.Type == MediaType.Audiobook)
				{
					parentDir = parentDirAudiobooks;
				}
				else if (track.Type == MediaType.Book)
				{
					parentDir = parentDirBooks;
				}
				else if (track.IsPodcast || track.Type == MediaType.Podcast)
				{
					parentDir = parentDirPodcasts;
				}
				else if (track.Type == MediaType.Movie || track.Type == MediaType.Video)
				{
					parentDir = parentDirMovies;
				}
				else if (track.Type == MediaType.Ringtone)
				{
					parentDir = parentDirRingtones;
				}
				
				JcUtility.Log(string.Format("parent dir: {0}", parentDir));
				// Ringtones go straight into their parent folder with no subfolder.
				if (track.Type != MediaType.Ringtone)
				{
					if (subFolderRule == SubFolderRule.Album)
					{
						string album = JcUtility.FilterFilename(track.Album);
						// An album name that filters down to empty becomes "Unknown Album", so
						// such tracks share one folder.
						parentDir = JcUtility.PathCombine(parentDir, string.IsNullOrEmpty(album) ? "Unknown Album" : album, true);
					}
					else if (subFolderRule == SubFolderRule.Artist)
					{
						string artist = JcUtility.FilterFilename(track.Artist);
						parentDir = JcUtility.PathCombine(parentDir, string.IsNullOrEmpty(artist) ? "Unknown Artist" : artist, true);
					}
					else if (subFolderRule == SubFolderRule.Genre)
					{
						string genre = JcUtility.FilterFilename(track.Genre);
						parentDir = JcUtility.PathCombine(parentDir, string.IsNullOrEmpty(genre) ? "Unknown Genre" : genre, true);
					}
					else
					{
						// Any other rule nests album inside artist, e.g. parent/Artist A/Album X,
						// with "Unknown …" names for empty parts.
						string artist = JcUtility.FilterFilename(track.Artist);
						string album = JcUtility.FilterFilename(track.Album);
						string dir = JcUtility.PathCombine(parentDir, string.IsNullOrEmpty(artist) ? "Unknown Artist" : artist, true);
						parentDir = JcUtility.PathCombine(
							dir,
							string.IsNullOrEmpty(album) ? "Unknown Album" : album,
							true);
					}
				}
				JcUtility.Log(string.Format("dir: {0}", parentDir));
				Directory.CreateDirectory(parentDir);
				JcUtility.Log("dir created.");
				
				// The track's own playlists are passed, so with iTunes the copied file is added to
				// every playlist the track belongs to.
				if (!ExportTrack(track,
				                 track.Playlists,
				                 parentDir,
				                 iTunes,
				                 result,
				                 i / tracksCount,
				                 (i + 1) / tracksCount))
				{
					JcUtility.Log("TrackDatabase.ExportTracks return false.");
					return false;
				}
				
				i++;
			}
			
			JcUtility.Log("TrackDatabase.ExportTracks return true.");
			return true;
		}
		
		/// <summary>
		/// Returns true when the track was copied or skipped on purpose, and false when the export
		/// must stop. The outer IOException handler also catches IOExceptions rethrown by the inner
		/// handlers, shows an error box and returns false.
		/// </summary>
		protected virtual bool ExportTrack(TrackBase track,
		                                   List<PlaylistBase> playlists,
		                                   string dir,
		                                   iTunes iTunes,
		                                   ExportResult result,
		                                   double beginPercent, double endPercent)
		{
			JcUtility.Log(string.Format("TrackDatabase.ExportTrack {0}...", track.Title));
			try
			{
				string dest = null;
				try
				{
					// The file name is the filtered title plus the extension of the device file
					// path, e.g. title "Song" and path ending ".m4a" give "Song.m4a" in dir.
					dest = JcUtility.PathCombine(dir, JcUtility.FilterFilename(track.Title) + Path.GetExtension(track.FilePath), false);
				}
				catch (Exception ex)
				{
					JcUtility.Log(string.Format("JcUtility.PathCombine error: {0}", ex.Message));
					JcUtility.Log(string.Format("track.Title: {0}, track.FilePath: {1}", track.Title, track.FilePath));
					JcUtility.Log(string.Format("StackTrace: {0}", ex.StackTrace));
					throw;
				}
				JcUtility.Log(string.Format("dest: {0}", dest));
				if (!OnCheckFilePath(ref dest))
				{
					return false;
				}
				
				// A subscriber that cleared the path skips this track; it is not counted in
				// result.
				if (string.IsNullOrEmpty(dest))
				{
					return true;
				}
				
				try
				{
					FileInfo fi = _device.GetFileInfo(track.FilePath);
					// A track whose file the device cannot find is skipped and not counted.
					if (fi == null)
					{
						JcUtility.Log("Track {0} GetFileInfo return null.");
						return true;
					}
					
					JcUtility.Log("Export to file");
					// Subscribed only for the length of this copy, so progress from the device is
					// tied to this track; removal with a new delegate works because delegates with
					// the same target and method compare equal.
					_device.ExportProgress += new ProgressEventHandler(_device_ExportProgress);
					bool exported = Export(fi, dest, beginPercent, endPercent, track);
					
					//export Folder to zip file
					if (fi.Type == FileType.Folder || fi.Type == FileType.Link)
					{
						//compress to zip
						FastZip zip = new FastZip();
						// A folder or link has been copied as a directory; it is zipped next to
						// itself, the directory is deleted and the zip takes its name, so dest
						// ends up as a single file.
						zip.CreateZip(dest + ".zip", dest, true, "");
						//remove dest directory
						Directory.Delete(dest, true);
						//zip file rename to dest directory
						File.Move(dest + ".zip", dest);
					}
					
					_device.ExportProgress -= new ProgressEventHandler(_device_ExportProgress);
					if (!exported)
					{
						JcUtility.Log("TrackDatabase.ExportTrack return false.");
						return false;
					}
				}
				
				catch (Exception ex)
				{
					// The progress handler is removed here as well when the copy throws.
					_device.ExportProgress -= new ProgressEventHandler(_device_ExportProgress);
					JcUtility.Log("TrackDatabase.ExportTrack Exception:");
					JcUtility.LogException(ex);
					// The device decides whether an error only skips this track (true, not
					// counted) or is rethrown to the caller.
					if (_device.IgnoreException(ex))
					{
						JcUtility.Log("TrackDatabase.ExportTrack return true.");
						return true;
					}
					
					throw;
				}
				
				if (iTunes != null)
				{
					JcUtility.Log("Export to iTunes");
					// Adds the exported file to the iTunes library; the first resulting track is
					// then put into each playlist by name, with missing playlists created.
					OperationStatus st = iTunes.LibraryPlaylist.AddFile(dest);
					JcUtility.Log("LibraryPlaylist.AddFile finished.");
					if (st != null && st.Tracks.Count > 0)
					{
						try
						{
							Track t = st.Tracks[0];
							foreach (PlaylistBase pl in playlists)
							{
								UserPlaylist up = iTunes.Playlists.ItemByName(pl.Name) as UserPlaylist;
								if (up == null)
								{
									up = iTunes.CreatePlaylist(pl.Name);
								}
								
								up.AddTrack(t);
								JcUtility.Log(string.Format("Playlist {0} AddFile finished.", pl.Name));
							}
						}
						catch
						{
						}
					}
				}
				
				// Uses the same order of checks as ExportTracks to pick which counter grows by
				// one.
				if (track.Type == MediaType.TVShow)
				{
					result.TVShows++;
				}
				else if (track.Type == MediaType.Audiobook)
				{
					result.Audiobooks++;
				}
				else if (track.Type == MediaType.Book)
				{
					result.Books++;
				}
				else if (track.IsPodcast || track.Type == MediaType.Podcast)
				{
					result.Podcasts++;
				}
				else if (track.Type == MediaType.Movie || track.Type == MediaType.Video)
				{
					result.Movies++;
				}
				else if (track.Type == MediaType.Ringtone)
				{
					result.Ringtones++;
				}
				else
				{
					result.Music++;
				}
				
				JcUtility.Log("TrackDatabase.ExportTrack return true.");
				return true;
			}
			catch (IOException ex)
			{
				MessageBox.Show(string.Format(JcLang.GetString("ExportErrorText"), ex.Message, Environment.NewLine), JcLang.GetString("ExportErrorCaption"));
				JcUtility.Log("TrackDatabase.ExportTrack return false.");
				return false;
			}
		}
		#endregion
		
		/// <summary>
		/// Copies a device file directly, or recreates a folder or link as a directory and copies
		/// its entries recursively. Other file types copy nothing and return true. The progress
		/// range is split evenly among a folder's entries: 0.5 to 0.75 over 5 entries gives each a
		/// step of 0.05, the first spanning 0.5 to 0.55.
		/// </summary>
		private bool Export(FileInfo fi, string dest, double beginPercent, double endPercent, TrackBase track)
		{
			if (fi.Type == FileType.File)
			{
				return _device.Export(fi.FullPath, dest, true, beginPercent, endPercent, track);
			}
			else if (fi.Type == FileType.Folder || fi.Type == FileType.Link)
			{
				Directory.CreateDirectory(dest);
				List<FileInfo> fis = _device.GetFileInfos(fi.FullPath);
				// An empty folder leaves only the created directory and succeeds.
				if (fis.Count > 0)
				{
					double bp = beginPercent;
					double dp = (endPercent - beginPercent) / fis.Count;
					foreach (FileInfo fi2 in fis)
					{
						if (!Export(fi2, Path.Combine(dest, fi2.Name), bp, bp + dp, track))
						{
							return false;
						}
						bp += dp;
					}
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// Sums the playlists' track counts, so a track in two playlists counts twice, matching how
		/// ExportPlaylists exports it twice.
		/// </summary>
		protected virtual int GetTracksCount(List<PlaylistBase> playlists)
		{
			int result = 0;
			foreach (PlaylistBase pb in playlists)
			{
				result += pb.Tracks.Count;
			}
			
			return result;
		}
		
		/// <summary>
		/// The base implementation writes nothing.
		/// </summary>
		public virtual void Save()
		{
		}
		
		/// <summary>
		/// Maps a device path that uses ':' as separator to a local one: null stays null, empty
		/// stays empty, and ":a:b.mp3" becomes the mount point followed by "/a/b.mp3".
		/// </summary>
		internal string GetFilesystemPath(string ipodPath)
		{
			if (ipodPath == null)
			{
				return null;
			}
			if (ipodPath == string.Empty)
			{
				return string.Empty;
			}
			 
			//":iPod_Control:Music:f44:rapjbh.mp3"
			return _device.MountPoint + ipodPath.Replace(":", "/");
		}
	}
}
