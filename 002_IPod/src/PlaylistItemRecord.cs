using System;
using System.IO;

namespace IPod {
	internal class PlaylistItemRecord : TrackDbRecord {
		int _unknownOne, _unknownTwo;
		DetailRecord _posrec;

		public int TrackId;
		public int Timestamp;

		public int Position {
			get { return _posrec.Position; }
			set { _posrec.Position = value; }
		}

		System.Collections.Generic.List<DetailRecord> _details = new System.Collections.Generic.List<DetailRecord>();

		public PlaylistItemRecord (bool isbe) : base (isbe)
		{ 
			Name = "mhip";
			_posrec = new DetailRecord (isbe);
			_posrec.Type = DetailType.Misc;
			_details.Add (_posrec);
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
				if (detail.Type == DetailType.Misc)
					_posrec = detail;
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			int size = 0;
			byte[] data = new byte[0];
			foreach (DetailRecord d in _details) {
				int l = 0;
				byte[] m = null;
				SaveChild (db, d, out m, out l);
				size += l;
				byte[] buffer = new byte[data.Length + l];
				Array.Copy (data, 0, buffer, 0, data.Length);
				Array.Copy (m, 0, buffer, data.Length, l);
				data = buffer;
			}

			WriteName (writer);
			writer.Write (40); // header size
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
			writer.Write (data, 0, (int) size);
		}
	}
}
