/*
 * Reads a media library kept as an SQLite database on the device, plus a ringtone property list,
 * into track and playlist objects. The constructor stores the device, copies both files into the
 * log directory, then runs Reload, which copies the database to a temporary file and queries that
 * copy. Reload reads the primary container id, then base locations, then items, then containers,
 * then container memberships. Each step uses dictionaries filled by an earlier one, so the order
 * of the queries matters. Ringtones are read last and appended to the same track list.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO;
using IPod.iPodSupport;
using JcControl;

namespace IPod
{
	public class Sqlite7TrackDatabase : TrackDatabaseBase
	{
		public const string LibraryFile = "MediaLibrary.sqlitedb";
		public static string RingtonesPListFile = "Ringtones.plist";

		/// <summary>
		/// Builds the library path under the device's control path: a control path of
		/// E:\iPod_Control\ gives E:\iPod_Control\iTunes\MediaLibrary.sqlitedb. No separator is put
		/// before iTunes, so the control path must already end with one.
		/// </summary>
		private string LibraryPath { get { return string.Format("{0}iTunes{1}{2}", _device.ControlPath, _device.DirectorySeparatorChar, LibraryFile); } }
		public string RingtonesPListPath { get { return string.Format("{0}iTunes{1}{2}", _device.ControlPath, _device.DirectorySeparatorChar, RingtonesPListFile); } }

		/// <summary>
		/// Container pid read from db_info. That container supplies the library name and is kept
		/// out of the playlists. It stays 0 if db_info has no row.
		/// </summary>
		private long _primaryContainerId;

		internal Sqlite7TrackDatabase(Device device)
		{
			// The device must be set first, because both following calls build paths from it.
			_device = device;
			DumpDbFile();
			Reload();
		}

		/// <summary>
		/// Copies the library and ringtone files into the log directory, overwriting earlier
		/// copies. Any error is swallowed, so a failed copy never stops the database from loading.
		/// </summary>
		private void DumpDbFile()
		{
			try
			{
				if (_device.FileExists(LibraryPath))
				{
					_device.CopyOutSqlite(LibraryPath, Path.Combine(JcUtility.GetLogDir(), LibraryFile), true);
				}
				if (_device.FileExists(RingtonesPListPath))
				{
					_device.CopyOut(RingtonesPListPath, Path.Combine(JcUtility.GetLogDir(), RingtonesPListFile), true);
				}
			}
			catch { }
		}

		private void Reload()
		{
			// An absent or empty library file skips all database reading, but ringtones are still
			// loaded at the end.
			if (_device.FileExists(LibraryPath) && _device.GetFileSize(LibraryPath) > 0)
			{
				// All queries run against a local temporary copy of the database, not against the
				// file on the device.
				string tempDb = Path.GetTempFileName();
				_device.CopyOutSqlite(LibraryPath, tempDb, true);
				// Local maps from database pids to the objects built here; the membership step
				// uses them to link tracks and playlists.
				Dictionary<long, TrackBase> tracks = new Dictionary<long, TrackBase>();
				Dictionary<long, PlaylistBase> playlists = new Dictionary<long, PlaylistBase>();
				using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", tempDb)))
				{
					conn.Open();
					SQLiteCommand cmd = new SQLiteCommand("select * from db_info", conn);
					using (IDataReader reader = cmd.ExecuteReader())
					{
						// Only the first db_info row is read.
						if (reader.Read())
						{
							_primaryContainerId = Convert.ToInt64(reader["primary_container_pid"]);
						}
					}
					// Maps base_location_id to a directory path that item locations are relative
					// to.
					Dictionary<long, string> baseLocations = new Dictionary<long, string>();
					cmd = new SQLiteCommand("select * from base_location", conn);
					using (IDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							long baseLocationId = Convert.ToInt64(reader["base_location_id"]);
							string path = Convert.ToString(reader["path"]);
							baseLocations.Add(baseLocationId, path);
						}
					}
					// The left outer joins keep items whose genre, album or artist row is missing.
					// Those columns then come back as DBNull, and Convert.ToString turns them into
					// empty strings.
					cmd = new SQLiteCommand(
						@"select item.item_pid, item.base_location_id,
							genre.genre,
							item_extra.title, item_extra.location, item_extra.media_kind, item_extra.total_time_ms,
							album.album,
							item_artist.item_artist
						from item
						left outer join genre on item.genre_id = genre.genre_id
						left outer join item_extra on item.item_pid = item_extra.item_pid
						left outer join album on item.album_pid = album.album_pid
						left outer join item_artist on item.item_artist_pid = item_artist.item_artist_pid", conn);
					using (IDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							long itemPid = Convert.ToInt64(reader["item_pid"]);
							// An item without its item_extra row has no location, and is dropped
							// like any item without one.
							if (reader["location"] is DBNull)
							{
								continue;
							}
							TrackBase track = new TrackBase();
							track.Title = Convert.ToString(reader["title"]);
							track.Type = ToMediaType(Convert.ToInt32(reader["media_kind"]));
							track.IsPodcast = (track.Type == MediaType.Podcast || track.Type == MediaType.VideoPodcast);
							track.Album = Convert.ToString(reader["album"]);
							track.Artist = Convert.ToString(reader["item_artist"]);
							track.Genre = Convert.ToString(reader["genre"]);
							// Splits the milliseconds into whole seconds and a remainder: 2500
							// gives 2 seconds and 500 ms. A value of 800, or exactly 1000, takes
							// the else branch and is passed as milliseconds alone.
							double ms = Convert.ToDouble(reader["total_time_ms"]);
							if (ms > 1000)
							{
								track.Duration = new TimeSpan(0, 0, 0, (int)(ms / 1000), (int)(ms % 1000));
							}
							else
							{
								track.Duration = new TimeSpan(0, 0, 0, 0, (int)ms);
							}
							long baseLocationId = Convert.ToInt64(reader["base_location_id"]);
							string location = Convert.ToString(reader["location"]);
							// An empty location is dropped as well, so only tracks with a file
							// path are kept and can be matched to playlists.
							if (!string.IsNullOrEmpty(location))
							{
								// A known base id puts its directory and a separator in front of
								// the location before conversion. An unknown id uses the location
								// as it stands.
								if (baseLocations.ContainsKey(baseLocationId))
								{
									track.FilePath = GetFilesystemPath(baseLocations[baseLocationId] + _device.DirectorySeparatorChar + location);
								}
								else
								{
									track.FilePath = GetFilesystemPath(location);
								}
								tracks.Add(itemPid, track);
								_tracks.Add(track);
							}
						}
					}
					cmd = new SQLiteCommand("select * from container", conn);
					using (IDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							long containerPid = Convert.ToInt64(reader["container_pid"]);
							string name = Convert.ToString(reader["name"]);
							// The primary container only names the library and becomes no
							// playlist. Every other container is created here, but it is listed
							// later only if it holds a kept track.
							if (containerPid == _primaryContainerId)
							{
								_name = name;
							}
							else
							{
								PlaylistBase playlist = new PlaylistBase();
								playlist.Name = name;
								playlists.Add(containerPid, playlist);
							}
						}
					}
					cmd = new SQLiteCommand("select * from container_items", conn);
					using (IDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							long containerPid = Convert.ToInt64(reader["container_pid"]);
							// item_pid_data is a blob of 8-byte item pids, read in the running
							// machine's byte order. Pids of dropped items are skipped, and so are
							// the primary container and unknown containers.
							if (!reader.IsDBNull(reader.GetOrdinal("item_pid_data")))
							{
								byte[] itemPids = (byte[])(reader["item_pid_data"]);
								for (int i = 0; i < itemPids.Length; i += 8)
								{
									long itemPid = BitConverter.ToInt64(itemPids, i);
									if (tracks.ContainsKey(itemPid) && containerPid != _primaryContainerId && playlists.ContainsKey(containerPid))
									{
										// A playlist joins the public list on its first matching
										// track, so playlists with no kept tracks never appear.
										if (!_playlists.Contains(playlists[containerPid]))
										{
											_playlists.Add(playlists[containerPid]);
										}
										// Links are set both ways, from track to playlist and from
										// playlist to track.
										tracks[itemPid].Playlists.Add(playlists[containerPid]);
										playlists[containerPid].Tracks.Add(tracks[itemPid]);
									}
								}
							}
						}
					}


				}
			}

			LoadRingtones();
		}

		/// <summary>
		/// Maps the media_kind value to a media type. Both 0x400000 and 0x800000 give Book, and any
		/// value not listed, combinations included, gives AudioVideo.
		/// </summary>
		private MediaType ToMediaType(int type)
		{
			switch (type)
			{
				case 0x0: return MediaType.AudioVideo;
				case 0x1: return MediaType.Audio;
				case 0x2: return MediaType.Video;
				case 0x4: return MediaType.Podcast;
				case 0x6: return MediaType.VideoPodcast;
				case 0x8: return MediaType.Audiobook;
				case 0x20: return MediaType.MusicVideo;
				case 0x40: return MediaType.TVShow;
				case 0x4000: return MediaType.Ringtone;
				case 0x400000: return MediaType.Book;
				case 0x800000:return MediaType.Book;
				default: return MediaType.AudioVideo;
			}
		}

		/// <summary>
		/// The plist is read as a dictionary whose values are dictionaries from file name to an
		/// info dictionary. Entries of any other shape are skipped at each level.
		/// </summary>
		private void LoadRingtones()
		{
			if (_device.FileExists(RingtonesPListPath))
			{
				string tempPlist = Path.GetTempFileName();
				_device.CopyOut(RingtonesPListPath, tempPlist, true);
				Dictionary<string, object> root = PlistCS.Plist.readPlist(tempPlist) as Dictionary<string, object>;
				File.Delete(tempPlist);
				if (root != null)
				{
					foreach (string key in root.Keys)
					{
						Dictionary<string, object> ringtones = root[key] as Dictionary<string, object>;
						if (ringtones != null)
						{
							foreach (string filename in ringtones.Keys)
							{
								Dictionary<string, object> info = ringtones[filename] as Dictionary<string, object>;
								if (info != null)
								{
									TrackBase track = new TrackBase();
									track.Type = MediaType.Ringtone;
									// A missing Name gives an empty title, and a Name that is not
									// a string gives null.
									track.Title = info.ContainsKey("Name") ? info["Name"] as string : "";
									// Total Time is in milliseconds: 3500 gives 3 seconds and 500
									// ms. A missing value gives zero.
									int totalTime = info.ContainsKey("Total Time") ? Convert.ToInt32(info["Total Time"]) : 0;
									track.Duration = new TimeSpan(0, 0, 0, totalTime / 1000, totalTime % 1000);
									// Arguments are placed by index, so the result is control
									// path, Ringtones, separator, file name; for example
									// E:\iPod_Control\ and file A give
									// E:\iPod_Control\Ringtones\A.
									track.FilePath = string.Format("{0}{2}{1}{3}", _device.ControlPath, _device.DirectorySeparatorChar,
										"Ringtones", filename);
									_tracks.Add(track);
								}
							}
						}
					}
				}
			}
		}
	}
}
