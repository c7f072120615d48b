/*
 * Reads and writes an mhsd record. Type 1 holds a track list and any other type is read as a
 * playlist list. Save serializes the payload first so the total size field can be filled in.
 */
using System.IO;

namespace IPod {
	// An mhsd holding the track list (type 1) or the playlist list (type 2)
	internal class DatasetRecord : TrackDbRecord {
		byte[] _header = new byte[84];

		public int Type;
		public TrackDbRecord Data;

		public DatasetRecord (bool isbe) : base (isbe)
		{
			Name = "mhsd";
			HeaderSize = 96;
		}

		public DatasetRecord (int type, TrackDbRecord data, bool isbe) : this (isbe)
		{
			Type = type;
			Data = data;
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			_header = ReadRecordBytes (reader, HeaderSize - 12);
			Type = ToInt32 (_header, 0);
			if (Type == 1)
				Data = new TrackListRecord (IsBE);
			else
				Data = new PlaylistListRecord (IsBE);
			Data.Read (db, reader);
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			byte[] data;
			int length;
			SaveChild (db, Data, out data, out length);

			WriteName (writer);
			writer.Write (HeaderSize);
			writer.Write (HeaderSize + length);
			writer.Write (Type);
			// Skips the 4 type bytes, already written from Type, and writes the rest of the stored
			// header as it was read.
			writer.Write (_header, 4, _header.Length - 4);
			writer.Write (data, 0, length);
		}
	}
}
