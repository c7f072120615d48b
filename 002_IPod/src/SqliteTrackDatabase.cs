/*
 * Loads tracks and playlists from a device's SQLite library databases. The constructor first
 * copies both database files into the log directory. Reload then copies the library database to a
 * temporary file and reads items, containers and the links between them. Last, it attaches file
 * paths from the locations database. Tracks linked to the primary container form the main track
 * list, and every other container that has linked tracks becomes a playlist.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace IPod {
	public class SqliteTrackDatabase : TrackDatabaseBase {
		public const string LibraryFile = "Library.itdb";
		public const string LocationsFile = "Locations.itdb";

		long _primaryContainerId;
		/// <summary>
		/// Both paths point into the iTunes Library.itlp folder under the device's control path,
		/// joined with the device's separator.
		/// </summary>
		string LibraryPath { get { return string.Format ("{0}iTunes{1}iTunes Library.itlp{1}{2}", _device.ControlPath, _device.DirectorySeparatorChar, LibraryFile); } }
		string LocationsPath { get { return string.Format ("{0}iTunes{1}iTunes Library.itlp{1}{2}", _device.ControlPath, _device.DirectorySeparatorChar, LocationsFile); } }
		internal SqliteTrackDatabase (Device device)
		{
			_device = device;

			DumpDbFile ();
			Reload ();
		}

		/// <summary>
		/// Any failure while copying is swallowed, so a missing or unreadable file does not stop
		/// the load.
		/// </summary>
		void DumpDbFile ()
		{
			try {
				if (_device.FileExists (LibraryPath))
					_device.CopyOut (LibraryPath, Path.Combine (JcControl.JcUtility.GetLogDir (), LibraryFile), true);
				if (_device.FileExists (LocationsPath))
					_device.CopyOut (LocationsPath, Path.Combine (JcControl.JcUtility.GetLogDir (), LocationsFile), true);
			} catch {
			}
		}

		void Reload ()
		{
			// If the library file is absent or empty, Reload loads nothing.
			if (_device.FileExists (LibraryPath) && _device.GetFileSize (LibraryPath) > 0) {
				// The library is read from a local temporary copy rather than on the device.
				string path = Path.GetTempFileName ();
				_device.CopyOut (LibraryPath, path, true);

				Dictionary<long, TrackBase> tracks = new Dictionary<long, TrackBase> ();
				Dictionary<long, PlaylistBase> playlists = new Dictionary<long, PlaylistBase> ();

				using (SQLiteConnection conn = new SQLiteConnection (string.Format ("data source=\"{0}\"", path))) {
					conn.Open ();

					SQLiteCommand infoCommand = new SQLiteCommand ("select * from db_info", conn);
					using (IDataReader reader = infoCommand.ExecuteReader()) {
						if (reader.Read ()) {
							// The first db_info row names the primary container. If there is no
							// row, the id keeps its default of 0.
							_primaryContainerId = Convert.ToInt64 (reader["primary_container_pid"]);
						}
					}

					SQLiteCommand trackCommand = new SQLiteCommand ("select item.*, genre_map.genre from item left outer join genre_map on item.genre_id = genre_map.id", conn);
					using (IDataReader reader = trackCommand.ExecuteReader ()) {
						while (reader.Read ()) {
							long pid = Convert.ToInt64 (reader["pid"]);
							TrackBase track = new TrackBase ();
							track.Title = Convert.ToString (reader["title"]);
							track.IsPodcast = Convert.ToInt32 (reader["is_podcast"]) == 0 ? false : true;
							track.Type = ToMediaType (Convert.ToInt32 (reader["media_kind"]));
							track.Album = Convert.ToString (reader["album"]);
							track.Artist = Convert.ToString (reader["artist"]);
							track.Genre = Convert.ToString (reader["genre"]);
							double totalMS = Convert.ToDouble (reader["total_time_ms"]);
							// Splits the time into whole seconds and the remaining milliseconds.
							// For example, 215432.7 ms gives 215 s and 432 ms. A time of 1000 ms
							// or less goes into milliseconds alone.
							if (totalMS > 1000.0) {
								track.Duration = new TimeSpan (0, 0, 0, (int) (totalMS / 1000.0), (int) (totalMS % 1000.0));
							} else {
								track.Duration = new TimeSpan (0, 0, 0, 0, (int) totalMS);
							}
							// Dictionary.Add throws if two items share a pid.
							tracks.Add (pid, track);
						}
					}

					SQLiteCommand playlistCommand = new SQLiteCommand ("select * from container", conn);
					using (IDataReader reader = playlistCommand.ExecuteReader ()) {
						while (reader.Read ()) {
							long pid = Convert.ToInt64 (reader["pid"]);
							string name = Convert.ToString (reader["name"]);
							// The primary container supplies the database name and is not itself a
							// playlist.
							if (pid == _primaryContainerId) {
								_name = name;
							} else {
								PlaylistBase playlist = new PlaylistBase ();
								playlist.Name = name;
								playlists.Add (pid, playlist);
							}
						}
					}

					SQLiteCommand containerCommand = new SQLiteCommand ("select * from item_to_container", conn);
					using (IDataReader reader = containerCommand.ExecuteReader ()) {
						while (reader.Read ()) {
							long itempid = Convert.ToInt64 (reader["item_pid"]);
							// Links to items or containers that were not loaded above are ignored.
							if (tracks.ContainsKey (itempid)) {
								long containerpid = Convert.ToInt64 (reader["container_pid"]);
								if (containerpid == _primaryContainerId) {
									_tracks.Add (tracks[itempid]);
								} else if (playlists.ContainsKey (containerpid)) {
									// A playlist joins _playlists only when its first linked track
									// is found, so a container with no tracks is not listed.
									if (!_playlists.Contains (playlists[containerpid]))
										_playlists.Add (playlists[containerpid]);
									tracks[itempid].Playlists.Add (playlists[containerpid]);
									playlists[containerpid].Tracks.Add (tracks[itempid]);
								}
							}
						}
					}
				}

				if (_device.FileExists (LocationsPath)) {
					string locationsPath = Path.GetTempFileName ();
					_device.CopyOut (LocationsPath, locationsPath, true);

					using (SQLiteConnection conn = new SQLiteConnection (string.Format ("data source=\"{0}\"", locationsPath))) {
						conn.Open ();

						Dictionary<long, string> baseLocations = new Dictionary<long, string> ();

						SQLiteCommand baseLocationCommand = new SQLiteCommand ("select * from base_location", conn);
						using (IDataReader reader = baseLocationCommand.ExecuteReader ()) {
							while (reader.Read ()) {
								long id = Convert.ToInt64 (reader["id"]);
								string location = Convert.ToString (reader["path"]);
								baseLocations.Add (id, location);
							}
						}

						SQLiteCommand locationCommand = new SQLiteCommand ("select * from location", conn);
						using (IDataReader reader = locationCommand.ExecuteReader ()) {
							while (reader.Read ()) {
								long itempid = Convert.ToInt64 (reader["item_pid"]);
								if (tracks.ContainsKey (itempid)) {
									long baseLocationId = Convert.ToInt64 (reader["base_location_id"]);
									string location = Convert.ToString (reader["location"]);
									// The path is the base location and the relative location
									// joined with the device separator. Without a known base, the
									// relative location is used alone.
									if (baseLocations.ContainsKey (baseLocationId))
										tracks[itempid].FilePath = GetFilesystemPath (baseLocations[baseLocationId] + _device.DirectorySeparatorChar + location);
									else
										tracks[itempid].FilePath = GetFilesystemPath (location);
								}
							}

						}

					}
				}
			}
		}

		/// <summary>
		/// Maps the media_kind column to MediaType. 0x400000 and 0x800000 both give Book, and any
		/// code not listed falls back to AudioVideo.
		/// </summary>
		internal static MediaType ToMediaType (int type)
		{
			switch (type) {
			case 0:
				return MediaType.AudioVideo;
			case 1:
				return MediaType.Audio;
			case 2:
				return MediaType.Video;
			case 4:
				return MediaType.Podcast;
			case 6:
				return MediaType.VideoPodcast;
			case 8:
				return MediaType.Audiobook;
			case 0x20:
				return MediaType.MusicVideo;
			case 0x40:
				return MediaType.TVShow;
			case 0x4000:
				return MediaType.Ringtone;
			case 0x400000:
				return MediaType.Book;
			case 0x800000:
				return MediaType.Book;
			default:
				return MediaType.AudioVideo;
			}
		}

	}

}
