/*
 * Reads and writes one detail record: a string, a podcast URL, a chapter blob, a playlist position
 * or a library index. Read picks a layout from the type word at the start of the body, and Save
 * makes the same type-driven choice, so the two must change together. Types with no known layout
 * are kept as raw bytes and written back unchanged.
 */
using System;
using System.IO;
using System.Text;

namespace IPod {
	internal class DetailRecord : TrackDbRecord {
		/// <summary>
		/// Little-endian UTF-16 with no byte order mark, used for strings in databases that are not
		/// big-endian.
		/// </summary>
		static UnicodeEncoding _encoding = new UnicodeEncoding (false, false);

		int _unknownOne, _unknownTwo, _unknownThree;
		byte[] _chapterData;
		byte[] _genericData;

		public DetailType Type;
		public IndexType IndexType;
		public int[] LibraryIndices;
		public string Value = string.Empty;
		public int Position = 1;

		public DetailRecord (bool isbe) : base (isbe)
		{ 
			Name = "mhod";
			HeaderSize = 24;
		}

		public DetailRecord (DetailType type, string value, bool isbe) : this (isbe)
		{
			Type = type;
			Value = value;
		}

		public override void Read (DatabaseRecord db, BinaryReader reader)
		{
			base.Read (db, reader);
			byte[] data = ReadRecordBytes (reader, TotalSize - 12);

			Type = (DetailType) ToInt32 (data, 0);
			// Type 0x20, and types from 0x32 up that are not one of the listed ones, keep their
			// whole body in _genericData so that Save can emit it byte for byte.
			if ((int) Type >= 0x32 && Type != DetailType.Misc && Type != DetailType.LibraryIndex && Type != DetailType.LibraryIndex2 &&
					Type != DetailType.AlbumListArtist && Type != DetailType.AlbumListAlbum && 
					Type != DetailType.AlbumListPodcastUrl && Type != DetailType.AlbumListTitle
					|| (int) Type == 0x20) {
				_genericData = data;
				return;
			}

			// Offsets are within the bytes after the name, header size and total size: the type is
			// at 0, two opaque words are at 4 and 8, and the type-specific payload starts at 12.
			_unknownOne = ToInt32 (data, 4);
			_unknownTwo = ToInt32 (data, 8);

			if ((int) Type < 0x32 || (int) Type >= 0xc8) {
				if (Type == DetailType.PodcastUrl || Type == DetailType.PodcastUrl2) {
					Value = System.Text.Encoding.UTF8.GetString (data, 12, data.Length - 12);
					return;
				} else if (Type == DetailType.ChapterData) {
					_chapterData = new byte[data.Length - 12];
					Array.Copy (data, 12, _chapterData, 0, data.Length - 12);
					return;
				} else {
					// In the string layout, the position is at 12, the byte length at 16, an
					// opaque word at 24, and the text starts at 28.
					Position = ToInt32 (data, 12);
					int len = 0;
					if ((int) Type < 0x32 || (int) Type >= 0xc8) {
						len = ToInt32 (data, 16);
						_unknownThree = ToInt32 (data, 24);
					}

					// Rejects a negative length or one that runs past the buffer. For example, a
					// 60-byte body allows at most 32 bytes of text.
					if (len < 0 || len > data.Length - 28)
						throw new InvalidDataException ("String length exceeds the record size");
					// a big-endian database holds its strings in UTF-8, as Save writes them
					Value = IsBE ? System.Text.Encoding.UTF8.GetString (data, 28, len) : _encoding.GetString (data, 28, len);
				}
			} else {
				if (Type == DetailType.LibraryIndex || Type == DetailType.LibraryIndex2) {
					this.IndexType = (IndexType) ToInt32 (data, 12);
				} else if (Type == DetailType.Misc) {
					Position = ToInt32 (data, 12);
				}
			}
		}

		public override void Save (DatabaseRecord db, BinaryWriter writer)
		{
			if (Value == null)
				Value = string.Empty;

			WriteName (writer);
			// A record read as raw data is written back with the header size and total size it was
			// read with.
			if (_genericData != null) {
				writer.Write (HeaderSize);
				writer.Write (TotalSize);
				writer.Write (_genericData);
				return;
			}
			writer.Write (24); // header size

			byte[] tmp = null;
			if ((int) Type < 0x32 || (int) Type >= 0xc8) {
				if (Type == DetailType.PodcastUrl || Type == DetailType.PodcastUrl2) {
					tmp = System.Text.Encoding.UTF8.GetBytes (Value);
					writer.Write (24 + tmp.Length);
				} else if (Type == DetailType.ChapterData) {
					tmp = _chapterData;
					writer.Write (24 + tmp.Length);
				} else {
					if (IsBE)
						tmp = System.Text.Encoding.UTF8.GetBytes (Value);
					else
						tmp = _encoding.GetBytes (Value);
					// 40 fixed bytes come before the text: 12 for the name, header size and total
					// size, 12 for the type and two opaque words, and 16 for position, length, a
					// zero and the third opaque word. For example, "Hi" in UTF-16 gives 44.
					writer.Write (40 + tmp.Length);
				}
			} else if (Type == DetailType.LibraryIndex) {
				// 72 fixed bytes (the header, the type words, the index type, the count and 40
				// zero bytes), plus 4 bytes for each index.
				writer.Write (72 + 4 * LibraryIndices.Length);
			} else if (Type == DetailType.Misc) {
				writer.Write (44);
			}

			writer.Write ((int) Type);
			writer.Write (_unknownOne);
			writer.Write (_unknownTwo);

			if ((int) Type < 0x32 || (int) Type >= 0xc8) {
				if (Type == DetailType.PodcastUrl || Type == DetailType.PodcastUrl2 || Type == DetailType.ChapterData) {
					writer.Write (tmp);
					return;
				} else {
					writer.Write (Position);
					writer.Write (tmp.Length); // value size
					writer.Write (0);
					writer.Write (_unknownThree);
					writer.Write (tmp);
				}
			} else {
				if (Type == DetailType.LibraryIndex) {
					writer.Write ((int) this.IndexType);
					writer.Write (LibraryIndices.Length);
					writer.Write (new byte[40]);
					foreach (int index in LibraryIndices) {
						writer.Write (index);
					}
				} else if (Type == DetailType.Misc) {
					writer.Write (Position);
					writer.Write (new byte[16]);
				}
			}
		}
	}
}
