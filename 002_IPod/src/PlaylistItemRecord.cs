/*
 * Reads and writes one playlist entry: a fixed header holding a track id and a timestamp, followed
 * by its child detail records. Position lives in a Misc detail child, so the item keeps a
 * reference to that child. The constructor creates a default child so that Position works before
 * any Read.
 */
using System;
using System.IO;

namespace IPod {
	internal class PlaylistItemRecord : TrackDbRecord {
		int _unknownOne, _unknownTwo;
		DetailRecord _positionRecord;

		public int TrackId;
		public int Timestamp;

		public int Position {
			get { return _positionRecord.Position; }
			set { _positionRecord.Position = value; }
		}

		System.Collections.Generic.List<DetailRecord> _details = new System.Collections.Generic.List<DetailRecord>();

		public PlaylistItemRecord (bool isbe) : base (isbe)
		{ 
			Name = "mhip";
			_positionRecord = new DetailRecord (isbe);
			_positionRecord.Type = DetailType.Misc;
			_details.Add (_positionRecord);
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			byte[] header = ReadRecordBytes (reader, HeaderSize - 12);
			int detailCount = ToInt32 (header, 0);
			_unknownOne = ToInt32 (header, 4);
			_unknownTwo = ToInt32 (header, 8);
			TrackId = ToInt32 (header, 12);
			Timestamp = ToInt32 (header, 16);

			_details.Clear ();
			for (int i = 0; i < detailCount; i++) {
				DetailRecord detail = new DetailRecord (IsBE);
				detail.Read (db, reader);
				_details.Add (detail);
				// The last Misc child read becomes the one behind Position.
				if (detail.Type == DetailType.Misc)
					_positionRecord = detail;
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			int size = 0;
			byte[] data = new byte[0];
			foreach (DetailRecord d in _details) {
				int length = 0;
				byte[] bytes = null;
				// Each child is serialized to memory first, so its size is known before the header
				// is written. Only the first length bytes of the returned buffer hold data.
				SaveChild (db, d, out bytes, out length);
				size += length;
				byte[] buffer = new byte[data.Length + length];
				Array.Copy (data, 0, buffer, 0, data.Length);
				Array.Copy (bytes, 0, buffer, data.Length, length);
				data = buffer;
			}

			WriteName (writer);
			writer.Write (40); // header size
			// From version 0x0d, the total size covers the 40-byte header plus the children (40 +
			// size). Older versions give only the header size.
			if (db.Version >= 0x0d)
				writer.Write (32 + size + 8); // needs this padding
			else
				writer.Write (40);
			writer.Write (_details.Count);
			writer.Write (_unknownOne);
			writer.Write (_unknownTwo);
			writer.Write (TrackId);
			writer.Write (Timestamp);
			writer.Write (new byte[8]);
			writer.Write (data, 0, size);
		}
	}
}
