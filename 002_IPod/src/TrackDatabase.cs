using System;
using System.IO;
using System.Collections.Generic;

namespace IPod {
	/// <summary>
	/// The legacy binary database, iTunes/iTunesDB under the control folder. The records are kept
	/// as read, so Save writes back what the reader did not understand as well.
	/// </summary>
	public class TrackDatabase : TrackDatabaseBase {
		DatabaseRecord _db;

		string DatabasePath { get { return string.Format ("{0}iTunes{1}iTunesDB", _device.ControlPath, _device.DirectorySeparatorChar); } }

		internal TrackDatabase (Device device, bool createFresh)
		{
			_device = device;

			// createFresh, or no file: an empty database with the master playlist only
			_db = new DatabaseRecord (_device.IsBE);
			if (!createFresh && _device.FileExists (DatabasePath)) {
				MemoryStream ms = new MemoryStream ();
				using (Stream stream = _device.OpenRead (DatabasePath)) {
					stream.CopyTo (ms);
				}
				ms.Position = 0;
				_db.Read (_db, new BinaryReader (ms));
			}

			Reload ();
		}

		void Reload ()
		{
			Dictionary<int, TrackBase> tracks = new Dictionary<int, TrackBase> ();
			foreach (TrackRecord record in _db.TrackList.Tracks) {
				TrackBase track = new TrackBase ();
				track.Title = record.GetDetail (DetailType.Title);
				track.Artist = record.GetDetail (DetailType.Artist);
				track.Album = record.GetDetail (DetailType.Album);
				track.Genre = record.GetDetail (DetailType.Genre);
				track.FilePath = GetFilesystemPath (record.GetDetail (DetailType.Location));
				track.Duration = new TimeSpan (0, 0, 0, record.Length / 1000, record.Length % 1000);
				// the same media kind numbers as the SQLite library
				track.Type = SqliteTrackDatabase.ToMediaType (record.MediaType);
				tracks[record.Id] = track;
				_tracks.Add (track);
			}

			// The first playlist is the master: it holds every track and names the database
			for (int i = 0; i < _db.PlaylistList.Playlists.Count; i++) {
				PlaylistRecord record = _db.PlaylistList[i];
				if (i == 0) {
					_name = record.PlaylistName;
					continue;
				}

				PlaylistBase playlist = new PlaylistBase ();
				playlist.Name = record.PlaylistName;
				foreach (PlaylistItemRecord item in record.Items) {
					if (tracks.ContainsKey (item.TrackId)) {
						playlist.Tracks.Add (tracks[item.TrackId]);
						tracks[item.TrackId].Playlists.Add (playlist);
					}
				}
				_playlists.Add (playlist);
			}
		}

		public override void Save ()
		{
			using (Stream stream = _device.OpenWrite (DatabasePath)) {
				BinaryWriter writer = new EndianBinaryWriter (stream, _device.IsBE);
				_db.Save (_db, writer);
				writer.Flush ();

				// the device's OpenWrite keeps the old length: cut off what is left of a longer file
				stream.SetLength (stream.Position);
			}
		}
	}
}
