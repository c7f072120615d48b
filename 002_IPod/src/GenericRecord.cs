/*
 * Keeps a record's body as opaque bytes on Read, and writes it back unchanged after the name and
 * the header and total sizes read with it.
 */
using System.IO;

namespace IPod {
	internal class GenericRecord : TrackDbRecord {
		byte[] _data;

		public GenericRecord (bool isbe) : base (isbe)
		{}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			_data = ReadRecordBytes (reader, TotalSize - 12);
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			WriteName (writer);
			writer.Write (HeaderSize);
			writer.Write (TotalSize);
			writer.Write (_data);
		}
	}
}
