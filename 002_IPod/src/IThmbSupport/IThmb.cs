/*
 * Decodes thumbnail images stored on a device into GDI+ bitmaps. Both Convert overloads open a
 * device stream for a path on first use, cache it in a shared dictionary, seek to an absolute
 * offset and read a fixed-size block. The first overload picks the layout from the file name and a
 * thumbnail index. The second picks it from a numeric id and uses the offset, size and dimensions
 * the caller passes. The block then goes through a pixel decoder (RGB555, RGB565, 32-bit, two YUV
 * layouts or JPEG), which ends by copying bytes into a locked bitmap. Streams stay open until
 * Dispose, except after three JPEG ids, which close and drop theirs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace IPod.IThmbSupport
{
	public class IThmb : IDisposable
	{
		/// <summary>
		/// Streams are keyed by path and shared by both overloads. Each read seeks to an absolute
		/// offset first, so a stream's leftover position never matters.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, Stream> _streams;
		private Device _device;

		public IThmb(Device device)
		{
			_device = device;
			_streams = new System.Collections.Generic.Dictionary<string, Stream>();
		}

		public void Dispose()
		{
			foreach (var stream in _streams.Values)
			{
				stream.Dispose();
			}
		}

		public Bitmap Convert(string path, long thumbnailIndex)
		{
			JcControl.JcUtility.Log(String.Format("IThmb.Convert: path: {0}, thumbnailIndex: {1}", path, thumbnailIndex));
			if (!_streams.ContainsKey(path))
			{
				_streams.Add(path, _device.OpenRead(path));
			}

			var fileName = System.IO.Path.GetFileName(path);
			Bitmap img = null;
			if (fileName == "166x166.ithmb")
			{
				// Each record holds 168-pixel rows at 2 bytes a pixel plus a 28-byte trailer:
				// 55776 + 28 = 55804 bytes, so thumbnail 2 starts at byte 111608.
				int sizeDesktop = (168 * 166 * 2);
				int sizeFooter = 28;
				long cursor = thumbnailIndex * (sizeDesktop + sizeFooter);

				var buf = new byte[sizeDesktop];
				_streams[path].Seek(cursor, SeekOrigin.Begin);
				_streams[path].Read(buf, 0, sizeDesktop);
				using (var source = GetRgb555Bmp(168, 166, buf))
				{
					// Drawing the 168-wide decode unscaled onto a 166x166 canvas drops the two
					// rightmost columns.
					img = new Bitmap(166, 166);
					using (Graphics g = Graphics.FromImage(img))
					{
						g.DrawImageUnscaled(source, 0, 0);
					}
				}
			}
			else if (fileName == "158x158.ithmb")
			{
				// This uses the same scheme with 160-pixel rows: 50560 + 28 = 50588 bytes per
				// record.
				int sizeDesktop = (160 * 158 * 2);
				int sizeFooter = 28;
				long cursor = thumbnailIndex * (sizeDesktop + sizeFooter);

				var buf = new byte[sizeDesktop];
				_streams[path].Seek(cursor, SeekOrigin.Begin);
				_streams[path].Read(buf, 0, sizeDesktop);
				using (var source = GetRgb555Bmp(160, 158, buf))
				{
					img = new Bitmap(158, 158);
					using (Graphics g = Graphics.FromImage(img))
					{
						g.DrawImageUnscaled(source, 0, 0);
					}
				}
			}
			else if (fileName == "120x120.ithmb")
			{
				int imageWidth = 120;
				int imageHeight = 120;
				int sizeDesktop = imageWidth * imageHeight * 2;
				int sizeFooter = 28;
				long cursor = thumbnailIndex * (sizeDesktop + sizeFooter);

				byte[] buf = new byte[sizeDesktop];
				_streams[path].Seek(cursor, SeekOrigin.Begin);
				_streams[path].Read(buf, 0, sizeDesktop);
				// These rows need no cropping, so the decode is returned directly. Each record is
				// 28800 + 28 bytes.
				return GetRgb555Bmp(imageWidth, imageHeight, buf);
			}
			else if (fileName == "3319.ithmb")
			{
				int sizeDesktop = (160 * 157 * 2);
				int sizeFooter = 28;
				long cursor = thumbnailIndex * (sizeDesktop + sizeFooter);

				var buf = new byte[sizeDesktop];
				_streams[path].Seek(cursor, SeekOrigin.Begin);
				_streams[path].Read(buf, 0, sizeDesktop);
				using (var source = GetRgb555Bmp(160, 157, buf))
				{
					// The image is decoded at 160x157 and cropped to 157x157, which drops three
					// columns.
					img = new Bitmap(157, 157);
					using (Graphics g = Graphics.FromImage(img))
					{
						g.DrawImageUnscaled(source, 0, 0);
					}
				}
			}
			else
			{
				// An unrecognized name yields null, but its stream was already opened and cached
				// above.
				return null;
			}
			return img;
		}

		public Bitmap Convert(int correlationId, string path, int offset, int size, int width, int height)
		{
			JcControl.JcUtility.Log(String.Format("IThmb.Convert: correlationId: {0}, path: {1}, offset: {2}, size: {3}, width: {4}, height: {5}",
				correlationId, path, offset, size, width, height));
			if (!_streams.ContainsKey(path))
			{
				_streams.Add(path, _device.OpenRead(path));
			}

			var buf = new byte[size];
			_streams[path].Seek(offset, SeekOrigin.Begin);
			_streams[path].Read(buf, 0, size);

			if (correlationId == 1023)
			{
				return GetRgb565Bmp(width, height, buf);
			}
			else if (correlationId == 1024)
			{
				return GetRgb565Bmp(width, height, buf);
			}
			else if (correlationId == 1064)
			{
				return GetBgr32Bmp(width, height, buf);
			}
			else if (correlationId == 3009)
			{
				return GetRgb555Bmp(width, height, buf);
			}
			else if (correlationId == 3141)
			{
				// Source rows are 320 bytes, and only the first 300 (150 RGB555 pixels) are kept,
				// giving 150 × 300 = 45000 bytes. The size must reach 149 × 320 + 300 = 47980, or
				// Array.Copy throws.
				int desktopBytesPerRow = 320;
				int realBytesPerRow = 300;
				var buf2 = new byte[45000];
				for (int i = 0; i < 150; i++)
				{
					Array.Copy(buf, i * desktopBytesPerRow, buf2, i * realBytesPerRow, realBytesPerRow);
				}
				return GetRgb555Bmp(width, height, buf2);

			}
			else if (correlationId == 4040)
			{
				// This repacks 336-byte rows down to 332 bytes (166 pixels): 166 × 332 = 55112,
				// which needs at least 55772 source bytes.
				int desktopBytesPerRow = 336;
				int realBytesPerRow = 332;
				var buf2 = new byte[55112];
				for (int i = 0; i < 166; i++)
				{
					Array.Copy(buf, i * desktopBytesPerRow, buf2, i * realBytesPerRow, realBytesPerRow);
				}
				return GetRgb555Bmp(width, height, buf2);
			}
			else if (correlationId == 1019)
			{
				return GetYuvBmp(width, height, buf);
			}
			else if (correlationId == 1067)
			{
				return GetYuv420Bmp(width, height, buf);
			}
			else if (correlationId == 1081)
			{
				return GetJpeg(buf);
			}
			else if (correlationId == 3008)
			{
				return GetRgb555Bmp(width, height, buf);
			}
			else if (correlationId == 4005)
			{
				// After a JPEG from id 4005, 4006 or 4035 the stream is closed and removed, so a
				// later call on the same path reopens it.
				var ret = GetJpeg(buf);
				_streams[path].Close();
				_streams.Remove(path);
				return ret;
			}
			else if (correlationId == 4006)
			{
				var ret = GetJpeg(buf);
				_streams[path].Close();
				_streams.Remove(path);
				return ret;
			}
			else if (correlationId == 4035)
			{
				var ret = GetJpeg(buf);
				_streams[path].Close();
				_streams.Remove(path);
				return ret;
			}

			return null;
		}

		private Bitmap GetRgb555Bmp(int width, int height, byte[] src)
		{
			return GetBgr32Bmp(width, height, Expand16(src, 5));
		}

		private Bitmap GetBgr32Bmp(int width, int height, byte[] src)
		{
			return GetBmpByPixelFormat(width, height, src, PixelFormat.Format32bppRgb);
		}

		private Bitmap GetRgb565Bmp(int width, int height, byte[] src)
		{
			return GetBgr32Bmp(width, height, Expand16(src, 6));
		}

		/// <summary>
		/// 16-bit pixels (5 bits red, 5 or 6 green, 5 blue) widened to 32-bit BGR, because GDI+ on
		/// Mono (libgdiplus) cannot lock 16-bit bitmaps.
		/// </summary>
		private byte[] Expand16(byte[] src, int greenBits)
		{
			// Each 2-byte pixel becomes 4 bytes. The fourth byte stays 0, and Format32bppRgb
			// ignores it.
			byte[] ret = new byte[src.Length * 2];
			for (int i = 0; i + 1 < src.Length; i += 2)
			{
				// The value is read as little-endian. The low 5 bits go to byte 0, which 32bpp
				// GDI+ reads as blue, and the top bits become red.
				int v = src[i] | (src[i + 1] << 8);
				ret[i * 2] = (byte)((v & 0x1f) << 3);
				// Green is masked to greenBits and shifted up to fill 8 bits. For 0xFFFF with
				// greenBits 6, green is 63 << 2 = 252 and red is 31 << 3 = 248.
				ret[i * 2 + 1] = (byte)(((v >> 5) & ((1 << greenBits) - 1)) << (8 - greenBits));
				ret[i * 2 + 2] = (byte)(((v >> (5 + greenBits)) & 0x1f) << 3);
			}
			return ret;
		}
		private Bitmap GetYuvBmp(int width, int height, byte[] src)
		{
			// The source holds even rows in its first half and odd rows in its second, and
			// Interlace restores display order.
			var interlaced = Interlace(width, height, src);
			var interlacedDest = new byte[width * height * 3];
			// Each 4-byte group gives two pixels (6 bytes). The first pixel passes byte 1 as luma,
			// the second passes byte 3, and both pass byte 0 as u and byte 2 as v.
			for (int i = 0; i < width * height / 2; i++)
			{
				var interlacedY = interlaced[i * 4];
				var interlacedU = interlaced[i * 4 + 1];
				var interlacedV = interlaced[i * 4 + 2];
				var interlacedY1 = interlaced[i * 4 + 3];
				Yuv2Rgb(interlacedU, interlacedY, interlacedV,
					ref interlacedDest[i * 6], ref interlacedDest[i * 6 + 1], ref interlacedDest[i * 6 + 2]);
				Yuv2Rgb(interlacedY1, interlacedY, interlacedV,
					ref interlacedDest[i * 6 + 3], ref interlacedDest[i * 6 + 4], ref interlacedDest[i * 6 + 5]);
			}
			return GetBmpByPixelFormat(width, height, interlacedDest, PixelFormat.Format24bppRgb);
		}

		private Bitmap GetYuv420Bmp(int width, int height, byte[] src)
		{
			// The input is planar: the luma plane comes first, then quarter-size u and v planes at
			// offsets size and size * 5 / 4.
			var ret = new byte[width * height * 3];
			int size = width * height;

			int x, y;
			int index = 0;
			int luma;
			int cb;
			int cr;
			int uIndex = size;
			int vIndex = (size + size / 4);
			for (int i = 0; i < size; i++)
			{
				luma = src[i];
				// Positions assume 720-sample luma rows and 360-sample chroma rows whatever the
				// width. For example, i = 1441 gives y 2, x 1 and chroma offset 360.
				y = i / 720;
				x = i % 720;

				cb = src[uIndex + (y / 2) * 360 + (x / 2)];
				cr = src[vIndex + (y / 2) * 360 + (x / 2)];
				// Red goes to +2 and blue to +0, which matches the byte order of Format24bppRgb.
				// Luma 235 with neutral chroma gives 219 × 1.164 ≈ 254.9, truncated to 254.
				ret[index + 2] = Limit8Bit((luma - 16) * 1.164 + (cr - 128) * 1.596);
				ret[index + 1] = Limit8Bit((luma - 16) * 1.164 - (cr - 128) * 0.813 - (cb - 128) * 0.391);
				ret[index] = Limit8Bit((luma - 16) * 1.164 + (cb - 128) * 2.018);
				index += 3;
			}

			return GetBmpByPixelFormat(width, height, ret, PixelFormat.Format24bppRgb);
		}

		private Bitmap GetBmpByPixelFormat(int width, int height, byte[] src, PixelFormat pixelFormat)
		{
			Bitmap ret = new Bitmap(width, height, pixelFormat);
			BitmapData bmData = ret.LockBits(new Rectangle(0, 0, width, height),
				ImageLockMode.ReadWrite, pixelFormat);
			// Abs covers the negative stride of bottom-up bitmaps. Clamping to capacity keeps a
			// longer src from writing past the locked buffer.
			long capacity = (long)Math.Abs(bmData.Stride) * height;
			int length = (int)Math.Min(src.Length, capacity);
			// This is one contiguous copy, so src rows must already sit at the bitmap's stride.
			// For 32bpp the stride is exactly width × 4.
			Marshal.Copy(src, 0, bmData.Scan0, length);
			ret.UnlockBits(bmData);
			return ret;
		}

		private byte[] Interlace(int width, int height, byte[] src)
		{
			byte[] ret = new byte[src.Length];
			for (int y = 0; y < height; y += 2)
			{
				for (int x = 0; x < (width * 2); x++)
				{
					// Output row y comes from source row y/2, and row y+1 comes from source row
					// y/2 + height/2. Each row is width × 2 bytes.
					ret[y * width * 2 + x] = src[(y / 2) * width * 2 + x];
					ret[(y + 1) * width * 2 + x] = src[((y / 2) + (height / 2)) * width * 2 + x];
				}
			}
			return ret;
		}

		private void Yuv2Rgb(byte y, byte u, byte v,
						ref byte r, ref byte g, ref byte b)
		{
			int red = (int)(y + 1.370705 * (v - 128));
			int green = (int)(y - 0.698001 * (v - 128) - 0.337633 * (u - 128));
			int blue = (int)(y + 1.732446 * (u - 128));
			// Values are clamped to 0..255, scaled by 220/256 (so 255 becomes 219) and stored with
			// red and blue swapped. As a result, the first output byte holds blue, as 24bpp GDI+
			// expects.
			red = (red > 255) ? 255 : (red < 0) ? 0 : red;
			green = (green > 255) ? 255 : (green < 0) ? 0 : green;
			blue = (blue > 255) ? 255 : (blue < 0) ? 0 : blue;
			b = (byte)(red * 220 / 256);
			g = (byte)(green * 220 / 256);
			r = (byte)(blue * 220 / 256);
		}

		private byte Limit8Bit(double x)
		{
			if (x >= 255)
			{
				return 255;
			}
			if (x <= 0)
			{
				return 0;
			}
			return (byte)x;
		}

		private Bitmap GetJpeg(byte[] src)
		{
			JcControl.JcUtility.Log(String.Format("IThmb.GetJpeg: src.Length: {0}",
				src.Length));
			var ms = new MemoryStream(src);
			using (var img = new Bitmap(ms))
			{
				// A GDI+ bitmap made from a stream needs that stream for its lifetime. Copying it
				// into a new Bitmap detaches the result so the temporary can be disposed.
				return new Bitmap(img);
			}
		}
	}
}
