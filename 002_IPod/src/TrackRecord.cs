using System;
using System.IO;
using System.Collections.Generic;

namespace IPod {
	internal class TrackRecord : TrackDbRecord {
		byte[] _header;
		List<DetailRecord> _details = new List<DetailRecord> ();

		public int Id;
		public int Length;
		public int MediaType;

		public TrackRecord (bool isbe) : base (isbe)
		{
			Name = "mhit";
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			_header = ReadRecordBytes (reader, HeaderSize - 12);
			int detailCount = ToInt32 (_header, 0);
			Id = ToInt32 (_header, 4);
			Length = ToInt32 (_header, 28);

			// older headers end before the media type: their tracks are audio
			if (_header.Length >= 200)
				MediaType = ToInt32 (_header, 196);
			else
				MediaType = 1;

			_details.Clear ();
			for (int i = 0; i < detailCount; i++) {
				DetailRecord detail = new DetailRecord (IsBE);
				detail.Read (db, reader);
				_details.Add (detail);
			}
		}

		public string GetDetail (DetailType type)
		{
			foreach (DetailRecord detail in _details) {
				if (detail.Type == type)
					return detail.Value;
			}

			return string.Empty;
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			MemoryStream ms = SaveChildren (db, _details);

			WriteName (writer);
			writer.Write (HeaderSize);
			writer.Write (HeaderSize + (int) ms.Length);
			writer.Write (_details.Count);
			writer.Write (_header, 4, _header.Length - 4);
			writer.Write (ms.GetBuffer (), 0, (int) ms.Length);
		}
	}
}
