using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IPod.IPhoneSupport
{
	/// <summary>
	/// Reads strings that native code hands back as UTF-8 bytes.
	/// </summary>
	public class UTF8Marshaler
	{
		/// <summary>
		/// The zero-terminated UTF-8 string at pNativeData.
		/// </summary>
		public object MarshalNativeToManaged(IntPtr pNativeData)
		{
			int length = 0;
			while (Marshal.ReadByte(pNativeData, length) != 0)
				length++;

			byte[] bytes = new byte[length];
			Marshal.Copy(pNativeData, bytes, 0, length);
			return Encoding.UTF8.GetString(bytes);
		}
	}
}
