/*
 * Loads a device's media library by copying its SQLite database to a local temporary file and
 * reading tracks, playlists and the library name from it, then adds ringtones from a property-list
 * file. The constructor first copies both files into the log directory, then calls Reload, which
 * fills the inherited _tracks, _playlists and _name. Item rows become tracks keyed by item_pid,
 * and container rows become playlists keyed by container_pid. Container_items then links the two
 * through packed id blobs, so the tables must be read in that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace IPod
{
	public class Sqlite5TrackDatabase : TrackDatabaseBase
	{
		public const string LibraryFile = "MediaLibrary.sqlitedb";
		public static string RingtonesPListFile = "Ringtones.plist";

		/// <summary>
		/// Built from the control path, the iTunes folder, the device separator and the file name.
		/// </summary>
		string LibraryPath
		{
			get
			{
				return string.Format(
					"{0}iTunes{1}{2}",
					_device.ControlPath,
					_device.DirectorySeparatorChar,
					LibraryFile);
			}
		}
		public string RingtonesPListPath
		{
			get
			{
				return string.Format(
					"{0}iTunes{1}{2}",
					_device.ControlPath,
					_device.DirectorySeparatorChar,
					RingtonesPListFile);
			}
		}

		/// <summary>
		/// Container id of the whole library, read from db_info. Its container supplies the library
		/// name and is never made a playlist; the value stays 0 when db_info has no row.
		/// </summary>
		long _primaryContainerId;

		/// <summary>
		/// The dump runs before loading and cannot stop it, since DumpDbFile discards every
		/// exception.
		/// </summary>
		internal Sqlite5TrackDatabase(Device device)
		{
			_device = device;

			DumpDbFile();

			Reload();
		}

		/// <summary>
		/// Copies the library and ringtone files into the log directory. Any exception is discarded
		/// so that loading goes on.
		/// </summary>
		void DumpDbFile()
		{
			try
			{
				if (_device.FileExists(LibraryPath))
				{
					_device.CopyOutSqlite(
						LibraryPath,
						Path.Combine(
							JcControl.JcUtility.GetLogDir(),
							LibraryFile),
						true);
				}
				if (_device.FileExists(RingtonesPListPath))
				{
					_device.CopyOut(
						RingtonesPListPath,
						Path.Combine(
							JcControl.JcUtility.GetLogDir(),
							RingtonesPListFile),
						true);
				}
			}
			catch { }
		}

		void Reload()
		{
			// Nothing is read from an absent or zero-length library, but ringtones are still
			// loaded at the end.
			if (_device.FileExists(LibraryPath) &&
				_device.GetFileSize(LibraryPath) > 0)
			{
				// SQLite works on a local temporary copy rather than on the device file.
				string temp = Path.GetTempFileName();
				_device.CopyOutSqlite(LibraryPath, temp, true);

				// Id-keyed lookups used only while linking; tracks and playlists reach the public
				// collections separately.
				Dictionary<long, TrackBase> tracks = new Dictionary<long, TrackBase>();
				Dictionary<long, PlaylistBase> playlists = new Dictionary<long, PlaylistBase>();

				using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", temp)))
				{
					conn.Open();

					SQLiteCommand com = new SQLiteCommand("select * from db_info", conn);
					using (IDataReader reader = com.ExecuteReader())
					{
						// Only the first db_info row is read.
						if (reader.Read())
						{
							_primaryContainerId = Convert.ToInt64(reader["primary_container_pid"]);
						}
					}

					Dictionary<long, string> baseLocations = new Dictionary<long, string>();
					com = new SQLiteCommand("select * from base_location", conn);
					using (IDataReader reader = com.ExecuteReader())
					{
						while (reader.Read())
						{
							long baseLocationId = Convert.ToInt64(reader["base_location_id"]);
							string path = Convert.ToString(reader["path"]);
							// Maps each base_location_id to its folder path, later put in front of
							// relative item locations.
							baseLocations.Add(baseLocationId, path);
						}
					}

					// Left outer joins keep items whose genre, album or artist rows are absent.
					// Those columns arrive as DBNull, which Convert.ToString turns into an empty
					// string.
					com = new SQLiteCommand(
@"select item.item_pid, item.base_location_id,
							genre.genre,
							item_extra.title, item_extra.location, item_extra.media_kind, item_extra.total_time_ms, item_extra.is_podcast,
							album.album,
							item_artist.item_artist
						from item
						left outer join genre on item.genre_id = genre.genre_id
						left outer join item_extra on item.item_pid = item_extra.item_pid
						left outer join album on item.album_pid = album.album_pid
						left outer join item_artist on item.item_artist_pid = item_artist.item_artist_pid", conn);
					using (IDataReader reader = com.ExecuteReader())
					{
						while (reader.Read())
						{
							long itemPid = Convert.ToInt64(reader["item_pid"]);
							// An item without its item_extra row has no location, and is skipped
							// like any item without one.
							if (reader["location"] is DBNull)
							{
								continue;
							}

							TrackBase track = new TrackBase();
							track.Title = Convert.ToString(reader["title"]);
							// Any nonzero value counts as a podcast.
							track.IsPodcast = Convert.ToInt32(reader["is_podcast"]) == 0 ? false : true;
							track.Type = ToMediaType(Convert.ToInt32(reader["media_kind"]));
							track.Album = Convert.ToString(reader["album"]);
							track.Artist = Convert.ToString(reader["item_artist"]);
							track.Genre = Convert.ToString(reader["genre"]);

							// Durations over one second are split into whole seconds and leftover
							// milliseconds, so 215432 ms becomes 215 s plus 432 ms. Shorter ones
							// are used as milliseconds directly.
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

							// Items with no location are skipped entirely, so they never reach
							// tracks and can never be added to a playlist.
							if (!string.IsNullOrEmpty(location))
							{
								// A known base location is joined to the relative location with
								// the device separator; otherwise the location is used as it
								// stands.
								if (baseLocations.ContainsKey(baseLocationId))
								{
									track.FilePath = GetFilesystemPath(baseLocations[baseLocationId] + _device.DirectorySeparatorChar + location);
								}
								else
								{
									track.FilePath = GetFilesystemPath(location);
								}
								// The lookup and the public list hold the same instance, so
								// playlist links added later show through _tracks.
								tracks.Add(itemPid, track);
								_tracks.Add(track);
							}
						}
					}

					com = new SQLiteCommand("select * from container", conn);
					using (IDataReader reader = com.ExecuteReader())
					{
						while (reader.Read())
						{
							long containerPid = Convert.ToInt64(reader["container_pid"]);
							string name = Convert.ToString(reader["name"]);

							// The primary container names the library. Every other container
							// becomes a playlist, held back from _playlists until it gains a
							// track.
							if (containerPid == _primaryContainerId)
							{
								_name = name;
							}
							else
							{
								PlaylistBase pl = new PlaylistBase();
								pl.Name = name;
								playlists.Add(containerPid, pl);
							}
						}
					}

					com = new SQLiteCommand("select * from container_items", conn);
					using (IDataReader reader = com.ExecuteReader())
					{
						while (reader.Read())
						{
							long containerPid = Convert.ToInt64(reader["container_pid"]);
							if (!reader.IsDBNull(reader.GetOrdinal("item_pid_data")))
							{
								// The blob packs item ids as 8-byte integers read in machine byte
								// order, one every 8 bytes. A 24-byte blob yields ids at offsets
								// 0, 8 and 16.
								byte[] itemPids = (byte[])reader["item_pid_data"];
								for (int i = 0; i < itemPids.Length; i += 8)
								{
									long itemPid = BitConverter.ToInt64(itemPids, i);
									// Ids of skipped items and links to the primary container are
									// ignored. A playlist is published the first time it gains a
									// track, so playlists without known tracks never appear.
									// Membership is recorded on both the track and the playlist.
									if (tracks.ContainsKey(itemPid) && containerPid != _primaryContainerId && playlists.ContainsKey(containerPid))
									{
										if (!_playlists.Contains(playlists[containerPid]))
										{
											_playlists.Add(playlists[containerPid]);
										}
										tracks[itemPid].Playlists.Add(playlists[containerPid]);
										playlists[containerPid].Tracks.Add(tracks[itemPid]);
									}
								}
							}
						}
					}
				}
			}

			// Runs even when the library file is absent or empty.
			LoadRingtones();
		}

		/// <summary>
		/// Matches exact media_kind values only. Zero and any value not listed, including
		/// combinations of listed values, fall back to AudioVideo, and both 0x00400000 and
		/// 0x00800000 map to Book.
		/// </summary>
		MediaType ToMediaType(int type)
		{
			switch (type)
			{
				case 0x00://home-movie
					return MediaType.AudioVideo;
				case 0x01://music
					return MediaType.Audio;
				case 0x02:
					return MediaType.Video;
				case 0x04://podcast
					return MediaType.Podcast;
                case 0x06: //Video Podcast
                    return MediaType.VideoPodcast;
				case 0x08://audiobook
					return MediaType.Audiobook;
				case 0x20://music-video
					return MediaType.MusicVideo;
				case 0x40://tv-show
					return MediaType.TVShow;
                case 0x4000: //Ringtone 
                    return MediaType.Ringtone;
                case 0x00400000: //Book
                    return MediaType.Book;
                case 0x00800000: //Documents
                    return MediaType.Book;
				default:
					return MediaType.AudioVideo;
			}
		}


		/// <summary>
		/// The plist root holds dictionaries whose keys are file names and whose values give Name
		/// and Total Time. Entries that are not dictionaries, at either level, are skipped.
		/// </summary>
		void LoadRingtones()
		{
			if (_device.FileExists(RingtonesPListPath))
			{
				// Parsed from a temporary copy that is deleted right after reading.
				string temp = Path.GetTempFileName();
				_device.CopyOut(RingtonesPListPath, temp, true);
				Dictionary<string, object> root = PlistCS.Plist.readPlist(temp) as Dictionary<string, object>;
				File.Delete(temp);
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
									// Total Time is in milliseconds, so 30500 becomes 30 s plus
									// 500 ms; a missing value gives zero.
									int ms = info.ContainsKey("Total Time") ? Convert.ToInt32(info["Total Time"]) : 0;
									track.Duration = new TimeSpan(0, 0, 0, ms / 1000, ms % 1000);
									// The argument order builds control path, then Ringtones, then
									// separator, then file name.
									track.FilePath = string.Format("{0}{2}{1}{3}", _device.ControlPath, _device.DirectorySeparatorChar, "Ringtones", filename);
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
