using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace IPod {
	internal class TrackListRecord : TrackDbRecord {
		List<TrackRecord> _tracks = new List<TrackRecord> ();

		public ReadOnlyCollection<TrackRecord> Tracks {
			get { return new ReadOnlyCollection<TrackRecord> (_tracks); }
		}

		public TrackListRecord (bool isbe) : base (isbe)
		{
			Name = "mhlt";
			HeaderSize = 92;
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			int trackCount = TotalSize;
			ReadRecordBytes (reader, HeaderSize - 12);
			_tracks.Clear ();
			for (int i = 0; i < trackCount; i++) {
				TrackRecord record = new TrackRecord (IsBE);
				record.Read (db, reader);
				_tracks.Add (record);
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			WriteName (writer);
			writer.Write (HeaderSize);
			writer.Write (_tracks.Count);
			writer.Write (new byte[HeaderSize - 12]);
			foreach (TrackRecord record in _tracks) {
				record.Save (db, writer);
			}
		}
	}
}
