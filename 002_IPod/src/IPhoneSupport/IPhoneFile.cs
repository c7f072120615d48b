/*
 * Exposes a file on an iOS device as a Stream built on the mobile-device library's AFC file calls.
 * OpenRead and OpenWrite resolve the path against the device's current directory, open it and wrap
 * the returned handle. Every later read, write, seek, tell and resize goes through that handle on
 * the device's AFC connection. Any nonzero result code becomes an IOException. Dispose closes the
 * handle once.
 */
using System;
using System.IO;
using System.Text;

namespace IPod.IPhoneSupport
{
	/// <summary>
	/// A file on the phone, read or written through the AFC file calls on the device's AFC
	/// connection. The path is resolved against the device's current directory.
	/// </summary>
	public class IPhoneFile : Stream
	{
		// AFC open modes: read only, or write with the file created and emptied.
		private const int ModeRead = 1;
		private const int ModeWrite = 3;

		private IPhoneDevice _phone;
		private string _path;
		private long _handle;
		private int _mode;
		private bool _closed;

		private IPhoneFile(IPhoneDevice phone, string path, long handle, int mode)
		{
			_phone = phone;
			_path = path;
			_handle = handle;
			_mode = mode;
		}

		public static IPhoneFile OpenRead(IPhoneDevice phone, string path)
		{
			return Open(phone, path, ModeRead);
		}

		public static IPhoneFile OpenWrite(IPhoneDevice phone, string path)
		{
			return Open(phone, path, ModeWrite);
		}

		private static IPhoneFile Open(IPhoneDevice phone, string path, int mode)
		{
			string fullpath = phone.FullPath(phone.CurrentDirectory, path);
			long handle;
			// The path is sent as zero-terminated UTF-8 bytes. A nonzero result aborts the open
			// with the resolved path in the message.
			int ret = MobileDevice.AFCFileRefOpen(phone.AFCHandle, Encoding.UTF8.GetBytes(fullpath + "\0"), mode, 0, out handle);
			if (ret != 0)
				throw new IOException(string.Format("AFCFileRefOpen failed with error {0}: {1}", ret, fullpath));
			return new IPhoneFile(phone, fullpath, handle, mode);
		}

		public override bool CanRead
		{
			// A stream opened for writing reports that it cannot read, and a stream opened for
			// reading reports that it cannot write.
			get { return _mode == ModeRead; }
		}

		public override bool CanSeek
		{
			get { return true; }
		}

		public override bool CanWrite
		{
			get { return _mode == ModeWrite; }
		}

		public override long Length
		{
			// Asks the device for the file's size by path on every call; the handle is not used.
			get { return (long)_phone.GetFileSize(_path); }
		}

		public override long Position
		{
			get
			{
				ulong position = 0;
				Check(MobileDevice.AFCFileRefTell(_phone.AFCHandle, _handle, ref position), "AFCFileRefTell");
				return (long)position;
			}
			set { Seek(value, SeekOrigin.Begin); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// When offset is nonzero, the native call fills a temporary array and only the bytes
			// read are copied into buffer at offset. For example, offset 10 and count 100 with 60
			// bytes read fill buffer[10..69].
			byte[] buf = offset == 0 ? buffer : new byte[count];
			// Goes in as the requested count and comes back as the number of bytes actually read,
			// which is what Read returns.
			uint len = (uint)count;
			Check(MobileDevice.AFCFileRefRead(_phone.AFCHandle, _handle, buf, ref len), "AFCFileRefRead");
			if (buf != buffer)
				Buffer.BlockCopy(buf, 0, buffer, offset, (int)len);
			return (int)len;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			byte[] buf = buffer;
			// A nonzero offset makes a copy of just the count bytes, because the native call
			// always writes from the start of the array.
			if (offset != 0)
			{
				buf = new byte[count];
				Buffer.BlockCopy(buffer, offset, buf, 0, count);
			}
			Check(MobileDevice.AFCFileRefWrite(_phone.AFCHandle, _handle, buf, (uint)count), "AFCFileRefWrite");
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			// The SeekOrigin value is passed through as a number. The resulting position is then
			// read back with a tell call.
			Check(MobileDevice.AFCFileRefSeek(_phone.AFCHandle, _handle, (ulong)offset, (ulong)origin), "AFCFileRefSeek");
			return Position;
		}

		public override void SetLength(long value)
		{
			Check(MobileDevice.AFCFileRefSetFileSize(_phone.AFCHandle, _handle, (uint)value), "AFCFileRefSetFileSize");
		}

		public override void Flush()
		{
			// On a read stream, Flush does nothing.
			if (_mode == ModeWrite)
				Check(MobileDevice.AFCFlushData(_phone.AFCHandle, _handle), "AFCFlushData");
		}

		protected override void Dispose(bool disposing)
		{
			// _closed makes a second Dispose skip the native close.
			if (!_closed)
			{
				MobileDevice.AFCFileRefClose(_phone.AFCHandle, _handle);
				_closed = true;
			}
			base.Dispose(disposing);
		}

		private static void Check(int ret, string call)
		{
			if (ret != 0)
				throw new IOException(string.Format("{0} failed with error {1}", call, ret));
		}
	}
}
