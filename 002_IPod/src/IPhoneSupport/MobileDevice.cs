/*
 * Exposes functions from the mobile device DLL and CoreFoundation through P/Invoke, with managed
 * wrappers that turn native out-pointers into strings, dictionaries or afc_connection structures.
 * The static constructor reads two install directories from the registry, appends them to the
 * process Path and sets the current directory, so the bare DLL names below can be found. Being a
 * static constructor, it runs before any static member of the class is used, and that includes the
 * first imported call. Names go to native code as NUL-terminated ASCII byte arrays from
 * StringToCString, and are wrapped as CFStrings where a call needs one. The wrappers treat a
 * status of 0 as success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

using JcControl;

using ICSharpCode.SharpZipLib.Zip;

using Microsoft.Win32;

namespace IPod.IPhoneSupport {
	class MobileDevice {
		#region locations

		/// <summary>
		/// Bare file names, resolved by the loader through the search path and current directory
		/// that the static constructor prepares.
		/// </summary>
		private const string DllPath = "iTunesMobileDevice.dll";
		private const string CoreFoundationDllPath = "CoreFoundation.dll";

		#endregion

		#region directories installed by iTunes

		/// <summary>
		/// Set from the registry's InstallDir value by the static constructor; it stays null when
		/// the key or value is absent.
		/// </summary>
		public static string AppleMobileDeviceSupportDir;
		public static string AppleApplicationSupportDir;

		#endregion

		static MobileDevice() {
			string path = Environment.GetEnvironmentVariable("Path");

			RegistryKey hklm = Registry.LocalMachine;

			// OpenSubKey returns null for a missing key, so that directory is simply skipped; an
			// empty InstallDir is also kept off the path.
			hklm = hklm.OpenSubKey(String.Format(@"SOFTWARE\Apple Inc.\Apple Mobile Device Support"));
			if (hklm != null) {
				AppleMobileDeviceSupportDir = (string) hklm.GetValue("InstallDir");

				JcUtility.Log(String.Format("Apple Mobile Device Support: {0}", AppleMobileDeviceSupportDir));

				if (!String.IsNullOrEmpty(AppleMobileDeviceSupportDir)) {
					path += ";" + AppleMobileDeviceSupportDir;
				}
				hklm.Close();
			}

			// Starts again from the root, because the previous subkey has been closed.
			hklm = Registry.LocalMachine;

			hklm = hklm.OpenSubKey(String.Format(@"SOFTWARE\Apple Inc.\Apple Application Support"));
			if (hklm != null) {
				AppleApplicationSupportDir = (string) hklm.GetValue("InstallDir");

				JcUtility.Log(String.Format("Apple Application Support: {0}", AppleApplicationSupportDir));

				if (!String.IsNullOrEmpty(AppleApplicationSupportDir)) {
					path += ";" + AppleApplicationSupportDir;

					// The current directory is process-wide, so relative paths elsewhere in the
					// program now resolve against this directory.
					Environment.CurrentDirectory = AppleApplicationSupportDir;
				}
				hklm.Close();
			}

			// Affects only this process's environment. For example, Path "C:\Windows" with both
			// directories found becomes "C:\Windows;<device dir>;<application dir>".
			Environment.SetEnvironmentVariable("Path", path);
		}

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		private static extern int AMDeviceNotificationSubscribe(
				DeviceNotificationCallback callback, uint unused1, uint unused2,
				uint unused3, ref IntPtr am_device_notification_ptr);
		/// <summary>
		/// Hands the native call a local zeroed pointer for its out value and returns only the
		/// status code.
		/// </summary>
		public static int AMDeviceNotificationSubscribe(DeviceNotificationCallback callback, uint unused1, uint unused2,
			uint unused3, ref AMDeviceNotification notification)
		{
			IntPtr notification_ptr = IntPtr.Zero;
			return AMDeviceNotificationSubscribe(callback, unused1, unused2, unused3, ref notification_ptr);
		}

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceConnect(AMDevicePtr device);
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceIsPaired(AMDevicePtr device);
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceValidatePairing(AMDevicePtr device);
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceStartSession(AMDevicePtr device);

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceGetConnectionID(AMDevicePtr device);

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMRestoreModeDeviceCreate(uint unknown0, int connection_id, uint unknown1);

		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCDirectoryOpen(IntPtr conn, byte[] path, ref IntPtr dir);
		
		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCDirectoryRead(IntPtr conn, IntPtr dir, ref IntPtr dirent);
		/// <summary>
		/// Reads one directory entry; buffer is null whenever the status is nonzero or no entry
		/// pointer comes back. For example, native bytes "Music\0" give a length of 5, and those
		/// bytes are decoded as UTF-8 to "Music".
		/// </summary>
		public static int AFCDirectoryRead(IntPtr conn, IntPtr dir, ref string buffer) {
			buffer = null;

			IntPtr dirent_ptr = IntPtr.Zero;
			int ret_val = AFCDirectoryRead(conn, dir, ref dirent_ptr);

			if (ret_val == 0) {
				if (dirent_ptr != IntPtr.Zero) {
					int i;

					// Empty-bodied loop that counts the bytes before the NUL terminator.
					for (i = 0; Marshal.ReadByte(dirent_ptr, i) != 0; i++);

					byte[] barr = new byte[i];
					Marshal.Copy(dirent_ptr, barr, 0, i);

					buffer = Encoding.UTF8.GetString(barr);
				}
			}

			return ret_val;
		}

		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCDirectoryClose(IntPtr conn, IntPtr dir);

		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int AMRestoreRegisterForDeviceNotifications(
			DeviceRestoreNotificationCallback dfu_connect,
			DeviceRestoreNotificationCallback recovery_connect,
			DeviceRestoreNotificationCallback dfu_disconnect,
			DeviceRestoreNotificationCallback recovery_disconnect,
			uint unknown0, 
			IntPtr user_info);

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceStartService(AMDevicePtr device, IntPtr service_name, ref IntPtr handle, IntPtr unknown);
		/// <summary>
		/// The service name is turned into an ASCII C string and then a CFString. On success with a
		/// non-null handle, the native structure behind the handle is copied into conn, with conn's
		/// own type choosing the layout; otherwise conn is left as it was.
		/// </summary>
		public static int AMDeviceStartService(AMDevicePtr device, string service_name, ref afc_connection conn, IntPtr unknown) {
			IntPtr handle_ptr = IntPtr.Zero;
			int return_value = AMDeviceStartService(device, __CFStringMakeConstantString(StringToCString(service_name)), ref handle_ptr, unknown);

			if (return_value == 0 && handle_ptr != IntPtr.Zero) {
				conn = (afc_connection) Marshal.PtrToStructure(handle_ptr, conn.GetType());
			}

			return return_value;
		}

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AFCConnectionOpen(IntPtr handle, uint io_timeout, ref IntPtr conn);
		/// <summary>
		/// Uses the same copy-on-success pattern as AMDeviceStartService, so conn keeps its old
		/// value on failure.
		/// </summary>
		public static int AFCConnectionOpen(IntPtr handle, uint io_timeout, ref afc_connection conn) {
			IntPtr conn_ptr = IntPtr.Zero;
			int return_value = AFCConnectionOpen(handle, io_timeout, ref conn_ptr);

			if (return_value == 0 && conn_ptr != IntPtr.Zero) {
				conn = (afc_connection) Marshal.PtrToStructure(conn_ptr, conn.GetType());
			}

			return return_value;
		}

		/// <summary>
		/// C runtime allocator, used by AMDeviceCopyValue for a native buffer that it frees itself.
		/// </summary>
		[DllImport("msvcr71.dll", CallingConvention=CallingConvention.Cdecl)]
		public unsafe static extern void *malloc(uint size);

		[DllImport("msvcr71.dll", CallingConvention=CallingConvention.Cdecl)]
		public unsafe static extern void free(void *ptr);

		[DllImport(DllPath, EntryPoint="AMDeviceCopyValue", CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr AMDeviceCopyValue_Int(AMDevicePtr device, uint unknown, IntPtr cfstring);
		/// <summary>
		/// Looks up a named value, copies the returned CFString into a native buffer, marshals it
		/// as UTF-8, then frees the buffer and releases the CFString.
		/// </summary>
		public unsafe static string AMDeviceCopyValue(AMDevicePtr device, string name) {
			IntPtr ret = AMDeviceCopyValue_Int(device, 0, __CFStringMakeConstantString(StringToCString(name)));

			// The length counts UTF-16 units, and each takes at most three bytes in UTF-8; the
			// buffer's size is the size the copy is told it has.
			uint chars = (uint) CFStringGetLength(ret);
			// For example, 10 UTF-16 units give 10 * 3 + 1 = 31 bytes.
			uint size = chars * 3 + 1;
			sbyte *buffer = (sbyte *) malloc(size);
			CFStringGetCString(ret, buffer, (int) size, 134217984);

			UTF8Marshaler marshaler = new UTF8Marshaler();
			// The managed string is built before the buffer is freed; reversing these steps would
			// read freed memory.
			string value = (string) marshaler.MarshalNativeToManaged(new IntPtr(buffer));
			free(buffer);
			// Releases the value returned by the copy call once its text has been taken.
			CFRelease(ret);
			return value;
		}

		/// <summary>
		/// The array is one byte longer than the text, and that last byte stays zero from
		/// allocation, so it ends the C string. For example, "abc" gives {97, 98, 99, 0}.
		/// Characters outside ASCII become '?'.
		/// </summary>
		public static byte[] StringToCString(string value) {
			byte[] bRet = new byte[value.Length + 1];
			Encoding.ASCII.GetBytes(value, 0, value.Length, bRet, 0);
			return bRet;
		}

		/* Files */

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AFCFileInfoOpen(IntPtr conn, byte[] path, out IntPtr handle);

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AFCRemovePath(IntPtr conn, byte[] path);
		
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int	AFCRenamePath(IntPtr conn, byte[] old_path, byte[] new_path);

        /// <summary>
        /// The long handle written here is the one the other AFCFileRef calls take.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFileRefOpen(IntPtr conn, byte[] path, int mode, int unknown, out long handle);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFileRefClose(IntPtr conn, long handle);

        /// <summary>
        /// len is passed by reference, so its value is marshaled in and can be updated by the
        /// native side.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFileRefRead(IntPtr conn, long handle, byte[] buffer, ref uint len);

		/// <param name="len">length of data to be written</param>
		/// <returns>error status</returns>
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AFCFileRefWrite(IntPtr conn, long handle, byte[] buffer, uint len);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFlushData(IntPtr conn, long handle);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFileRefSeek(IntPtr conn, long handle, ulong pos, ulong origin);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFileRefTell(IntPtr conn, long handle, ref ulong position);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCFileRefSetFileSize(IntPtr conn, long handle, uint size);

        [DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AFCDirectoryCreate(IntPtr conn, byte[] path);

		/* Utility */

		internal static string CFStringToString(byte[] value) {
			return Encoding.ASCII.GetString(value, 9, value[9]);
		}

		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCKeyValueRead(IntPtr dict, out IntPtr key, out IntPtr value);
		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int AFCKeyValueClose(IntPtr dict);

		/// <summary>
		/// Reads key/value pairs until the native call returns nonzero or gives a null key or
		/// value. A repeated key makes Dictionary.Add throw, and that exception still reaches the
		/// caller. The handle is closed on every path, exceptions included.
		/// </summary>
		internal static Dictionary<string, string> ReadDictionary(IntPtr dictPtr) {
			var results = new Dictionary<string, string>();

			try {
				IntPtr keyPtr, valuePtr;
				// A zero status means a pair was returned in keyPtr and valuePtr.
				while (AFCKeyValueRead(dictPtr, out keyPtr, out valuePtr) == 0) {
					String key   = Marshal.PtrToStringAnsi(keyPtr);
					String value = Marshal.PtrToStringAnsi(valuePtr);
					if (key == null || value == null) {
						break;
					}

					results.Add(key, value);
				}
			} catch (AccessViolationException) {
				// oops, well we have to close anyway!
			} finally {
				// Runs even after an exception, so dictPtr is always closed by this method.
				AFCKeyValueClose(dictPtr);
			}

			return results;
		}

		[DllImport(DllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern IntPtr AMDeviceCopyDeviceIdentifier(AMDevicePtr device);

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMSInitialize();

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceRetain(AMDevicePtr device);
		
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDevicePair(AMDevicePtr device);
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceStopSession(AMDevicePtr device);
		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AMDeviceDisconnect(AMDevicePtr device);

		[DllImport(CoreFoundationDllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr __CFStringMakeConstantString(byte[] s);

		[DllImport(DllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern int AFCDeviceInfoOpen(IntPtr conn, out IntPtr dict);

		#region Date/Time

		[DllImport(CoreFoundationDllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern IntPtr CFTimeZoneCopyDefault();

		[DllImport(CoreFoundationDllPath, CallingConvention=CallingConvention.Cdecl)]
		public static extern CFGregorianDate CFAbsoluteTimeGetGregorianDate(double at, IntPtr tz);

		#endregion

		[DllImport(CoreFoundationDllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern int CFStringGetLength(IntPtr thisString);

		[DllImport(CoreFoundationDllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern void CFRelease(IntPtr cf);

		/// <summary>
		/// Overload for a buffer held as an IntPtr; the pointer overload below is the one
		/// AMDeviceCopyValue uses with its malloc buffer.
		/// </summary>
		[DllImport(CoreFoundationDllPath, CallingConvention = CallingConvention.Cdecl)]
		public static extern byte CFStringGetCString(IntPtr thisString, IntPtr value, int length, uint format);

		[DllImport(CoreFoundationDllPath, CallingConvention = CallingConvention.Cdecl)]
		public static unsafe extern byte CFStringGetCString(IntPtr thisString, void* value, int length, uint format);

		/// <summary>
		/// Reads an ANSI, NUL-terminated string that starts 9 bytes past the given reference.
		/// </summary>
		public static string CFStringRefToString(System.IntPtr stringRef) {
			return Marshal.PtrToStringAnsi(new IntPtr(stringRef.ToInt64() + /*sizeof(CFRuntimeBase)*/8 + 1));
		}
	}
}
