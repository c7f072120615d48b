/*
 * Base for database records that read from and write to binary streams in the record's byte order.
 * It can also serialize child records into memory so that a parent knows their size before writing
 * its own header.
 */
using System.Collections.Generic;
using System.IO;

namespace IPod {
	internal abstract class TrackDbRecord : Record {
		public TrackDbRecord (bool isbe) : base (isbe) { } 
		public virtual void Read (DatabaseRecord db, BinaryReader reader)
		{
			ReadHeader (reader);
		}

		// Only for DetailRecords
		protected void SaveChild (DatabaseRecord db, TrackDbRecord record, out byte[] data, out int length)
		{
			MemoryStream ms = new MemoryStream ();
			BinaryWriter writer = new EndianBinaryWriter (ms, IsBE);
			record.Save (db, writer);
			writer.Flush ();
			length = (int) ms.Length;
			// GetBuffer returns the stream's whole backing array, which can be longer than the
			// data, so callers must use length.
			data = ms.GetBuffer ();
			writer.Close ();
		}

		// The records written one after another, so that a parent can give their length before them
		protected MemoryStream SaveChildren (DatabaseRecord db, params IEnumerable<TrackDbRecord>[] lists)
		{
			MemoryStream ms = new MemoryStream ();
			BinaryWriter child = new EndianBinaryWriter (ms, IsBE);
			foreach (IEnumerable<TrackDbRecord> list in lists) {
				foreach (TrackDbRecord record in list) {
					record.Save (db, child);
				}
			}
			child.Flush ();
			return ms;
		}

		public abstract void Save (DatabaseRecord db, BinaryWriter writer);
	}
}
