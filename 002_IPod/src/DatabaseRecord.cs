/*
 * Reads and writes the mhbd root of the track database: a header followed by mhsd datasets. Read
 * checks each dataset's type. Types 1 and 2 become DatasetRecords whose data is exposed as
 * TrackList and PlaylistList, and any other type is kept as a GenericRecord. Save serializes the
 * children first so the total size is known.
 */
using System.IO;
using System.Collections.Generic;

namespace IPod {
	internal class DatabaseRecord : TrackDbRecord {
		byte[] _header = new byte[92];
		int _unknownOne = 1;
		List<TrackDbRecord> _datasets = new List<TrackDbRecord> ();

		public int Version = 0x13;
		public TrackListRecord TrackList;
		public PlaylistListRecord PlaylistList;

		public DatabaseRecord (bool isbe) : base (isbe)
		{
			Name = "mhbd";
			HeaderSize = 104;

			TrackList = new TrackListRecord (isbe);
			PlaylistList = new PlaylistListRecord (isbe);
			_datasets.Add (new DatasetRecord (1, TrackList, isbe));
			_datasets.Add (new DatasetRecord (2, PlaylistList, isbe));
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			// The header after its first 12 bytes. It holds an unknown value at 0, the version at
			// 4 and the dataset count at 8.
			_header = ReadRecordBytes (reader, HeaderSize - 12);
			_unknownOne = ToInt32 (_header, 0);
			Version = ToInt32 (_header, 4);
			int datasetCount = ToInt32 (_header, 8);

			_datasets.Clear ();
			for (int i = 0; i < datasetCount; i++) {
				// the dataset's type decides: the others (podcasts, albums, ...) are kept as they are
				long position = reader.BaseStream.Position;
				// Reads the int at byte 12 of the first 16 bytes, which is the dataset type. The
				// stream is then rewound so the chosen record reads the whole dataset from its
				// start.
				int type = ToInt32 (ReadRecordBytes (reader, 16), 12);
				reader.BaseStream.Position = position;

				TrackDbRecord record;
				if (type == 1 || type == 2)
					record = new DatasetRecord (IsBE);
				else
					record = new GenericRecord (IsBE);
				record.Read (db, reader);
				_datasets.Add (record);

				if (type == 1)
					TrackList = (TrackListRecord) ((DatasetRecord) record).Data;
				else if (type == 2)
					PlaylistList = (PlaylistListRecord) ((DatasetRecord) record).Data;
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			MemoryStream ms = SaveChildren (db, _datasets);

			WriteName (writer);
			writer.Write (HeaderSize);
			// The total size is the header plus all children, for example 104 + 5000 = 5104.
			writer.Write (HeaderSize + (int) ms.Length);
			writer.Write (_unknownOne);
			writer.Write (Version);
			writer.Write (_datasets.Count);
			// Bytes from 12 onward are written back unchanged, so header fields that are not
			// parsed survive a save.
			writer.Write (_header, 12, _header.Length - 12);
			writer.Write (ms.GetBuffer (), 0, (int) ms.Length);
		}
	}
}
