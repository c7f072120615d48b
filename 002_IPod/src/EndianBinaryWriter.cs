using System.IO;

namespace IPod {
	// Writes the database's numbers in the byte order of the device
	internal class EndianBinaryWriter : BinaryWriter {
		bool _isbe;

		public EndianBinaryWriter (Stream stream, bool isbe) : base (stream)
		{
			_isbe = isbe;
		}

		public override void Write (int value)
		{
			if (_isbe)
				base.Write (new byte[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value });
			else
				base.Write (value);
		}
	}
}
