using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IPod {
	internal class PlaylistRecord : TrackDbRecord {
		bool _master;
		byte[] _header = new byte[96];
		DetailRecord _nameRecord;
		List<DetailRecord> _details = new List<DetailRecord> ();
		List<PlaylistItemRecord> _items = new List<PlaylistItemRecord> ();

		public bool IsHidden;
		public int Id;

		public string PlaylistName {
			get { return _nameRecord.Value; }
			set { _nameRecord.Value = value; }
		}

		public ReadOnlyCollection<PlaylistItemRecord> Items {
			get { return new ReadOnlyCollection<PlaylistItemRecord> (_items); }
		}

		public PlaylistRecord (bool master, bool isbe) : base (isbe)
		{
			_master = master;
			Name = "mhyp";
			HeaderSize = 108;
			_nameRecord = new DetailRecord (DetailType.Title, string.Empty, isbe);
			_details.Add (_nameRecord);
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			_header = ReadRecordBytes (reader, HeaderSize - 12);
			int detailCount = ToInt32 (_header, 0);
			int itemCount = ToInt32 (_header, 4);
			IsHidden = _header[8] != 0;
			Id = ToInt32 (_header, 16);

			_details.Clear ();
			for (int i = 0; i < detailCount; i++) {
				DetailRecord detail = new DetailRecord (IsBE);
				detail.Read (db, reader);

				// the library indices are built anew on save
				if (detail.Type == DetailType.LibraryIndex || detail.Type == DetailType.LibraryIndex2)
					continue;
				if (detail.Type == DetailType.Title)
					_nameRecord = detail;
				_details.Add (detail);
			}

			_items.Clear ();
			for (int i = 0; i < itemCount; i++) {
				PlaylistItemRecord item = new PlaylistItemRecord (IsBE);
				item.Read (db, reader);
				_items.Add (item);
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			List<DetailRecord> details = new List<DetailRecord> (_details);
			if (_master) {
				foreach (IndexType type in new IndexType[] { IndexType.Song, IndexType.Album, IndexType.Artist, IndexType.Genre, IndexType.Composer }) {
					DetailRecord index = new DetailRecord (IsBE);
					index.Type = DetailType.LibraryIndex;
					index.IndexType = type;
					index.LibraryIndices = GetLibraryIndices (db.TrackList.Tracks, type);
					details.Add (index);
				}
			}

			MemoryStream ms = SaveChildren (db, details, _items);

			WriteName (writer);
			writer.Write (HeaderSize);
			writer.Write (HeaderSize + (int) ms.Length);
			writer.Write (details.Count);
			writer.Write (_items.Count);
			writer.Write ((byte) (IsHidden ? 1 : 0));
			writer.Write (_header, 9, 7);
			writer.Write (Id);
			writer.Write (_header, 20, _header.Length - 20);
			writer.Write (ms.GetBuffer (), 0, (int) ms.Length);
		}

		// The positions of the tracks in the track list, in the order the index names
		static int[] GetLibraryIndices (IList<TrackRecord> tracks, IndexType type)
		{
			DetailType[] keys;
			switch (type) {
			case IndexType.Album:
				keys = new DetailType[] { DetailType.Album, DetailType.Title };
				break;
			case IndexType.Artist:
				keys = new DetailType[] { DetailType.Artist, DetailType.Album, DetailType.Title };
				break;
			case IndexType.Genre:
				keys = new DetailType[] { DetailType.Genre, DetailType.Artist, DetailType.Album, DetailType.Title };
				break;
			case IndexType.Composer:
				keys = new DetailType[] { DetailType.Composer, DetailType.Title };
				break;
			default:
				keys = new DetailType[] { DetailType.Title };
				break;
			}

			int[] indices = new int[tracks.Count];
			for (int i = 0; i < indices.Length; i++)
				indices[i] = i;

			Array.Sort (indices, delegate (int a, int b) {
				foreach (DetailType key in keys) {
					int result = string.Compare (tracks[a].GetDetail (key), tracks[b].GetDetail (key), StringComparison.CurrentCultureIgnoreCase);
					if (result != 0)
						return result;
				}
				return a.CompareTo (b);
			});
			return indices;
		}
	}
}
