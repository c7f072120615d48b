/*
 * Holds the list of playlists. It reads them one after another after its own header and writes
 * them back in the same order. The first playlist read is treated as the master playlist.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.ObjectModel;

namespace IPod {
	internal class PlaylistListRecord : TrackDbRecord, IEnumerable 
	{
		public PlaylistRecord this[ int index ]  {
			get { return _playlists [index]; }
		}

		public ReadOnlyCollection<PlaylistRecord> Playlists {
			get { return new ReadOnlyCollection<PlaylistRecord> (_playlists); }
		}

		System.Collections.Generic.List<PlaylistRecord> _playlists =
			new System.Collections.Generic.List<PlaylistRecord> ();

		public PlaylistListRecord (bool isbe) : base (isbe)
		{
			// A new list starts with a hidden master playlist, so it already has a master at index
			// 0 before any Read.
			PlaylistRecord pr = new PlaylistRecord (true, isbe);
			pr.IsHidden = true;
			pr.PlaylistName = "IPOD";
			_playlists.Add (pr);

			Name = "mhlp";
		}

		public IEnumerator GetEnumerator ()
		{
			return _playlists.GetEnumerator ();
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			// In this record the third header word is the playlist count, not a byte size.
			int playlistCount = TotalSize;
			ReadRecordBytes (reader, HeaderSize - 12);
			_playlists.Clear ();
			for (int i = 0; i < playlistCount; i++) {
				bool master = false;
				if (i == 0)
					master = true;
				PlaylistRecord record = new PlaylistRecord (master, IsBE);
				record.Read (db, reader);
				_playlists.Add (record);
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			WriteName (writer);
			writer.Write (20);
			writer.Write (_playlists.Count);
			writer.Write (new byte[8]);
			foreach (PlaylistRecord record in _playlists) {
				record.Save (db, writer);
			}
		}

		private int FindNextId ()
		{
			// Returns one more than the highest Id. For example, ids 1 and 5 give 6, and an empty
			// list gives 1.
			int id = 0;
			foreach (PlaylistRecord r in _playlists) {
				if (r.Id > id)
					id = r.Id;
			}

			return id + 1;
		}

		public void AddPlaylist (PlaylistRecord record)
		{
			record.Id = FindNextId ();
			_playlists.Add (record);
		}

		public void RemovePlaylist (PlaylistRecord record)
		{
			_playlists.Remove (record);
		}
	}
}
