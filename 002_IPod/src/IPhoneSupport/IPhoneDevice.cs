/*
 * Represents a phone reached through the native mobile-device library. Static code subscribes to
 * connect and disconnect notifications, sets up each connected phone in ConnectToPhone and
 * announces it through Device.OnDeviceConnected. Init must run before any phone can appear. Each
 * instance then does its file work over one AFC handle, and most device paths are resolved against
 * CurrentDirectory by FullPath and sent as NUL-terminated UTF-8 bytes. The JailBreak flag, set
 * when the second service opened, picks the mount point and decides whether database paths name
 * files on the phone or files in a local backup folder. TakeSnapshot copies those files into a
 * folder per serial number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

namespace IPod.IPhoneSupport
{
	public class IPhoneDevice : Device
	{
		/// <summary>
		/// TakeSnapshot names its copies with these when it joins them to the snapshot directory.
		/// </summary>
		public static string SmsDbFile = "sms.db";
		public static string AddressBookDbFile = "AddressBook.sqlitedb";
		public static string AddressBookImagesDbFile = "AddressBookImages.sqlitedb";
		public static string PeoplePickerPListFile = "com.apple.PeoplePicker.plist";
		public static string PhoneNumberTemplatesPListFile = "PhoneNumberTemplates.plist";
		public static string CallDbFile = "call_history.db";

		/// <summary>
		/// FullPath splits on this. Device paths use '/' whatever the host's separator is.
		/// </summary>
		private static char[] pathSeparators = new char[] { '/' };
		/// <summary>
		/// Delegates handed to native code are kept in static fields so the garbage collector
		/// cannot collect them while the native library may still call them. Locals would go out of
		/// scope once Init returns.
		/// </summary>
		private static DeviceNotificationCallback _notificationCallback;
		private static DeviceRestoreNotificationCallback _dfuConnectCallback, _recoveryConnectCallback, _dfuDisconnectCallback, _recoveryDisconnectCallback;

		/// <summary>
		/// Handles from ConnectToPhone, already turned into open AFC connections. Zero means that
		/// service did not start. GetDeviceInfo prefers _afc and falls back to _afc2.
		/// </summary>
		private nint _afc = IntPtr.Zero, _afc2 = IntPtr.Zero;
		/// <summary>
		/// callback attached to amdevice change notifications
		/// </summary>
		private static void NotifyCallback(ref AMDeviceNotificationCallbackInfo callback)
		{
			// A connected phone becomes a Device only if every step in ConnectToPhone succeeds.
			// Otherwise the notification is dropped and no instance exists for it.
			if (callback.msg == NotificationMessage.Connected)
			{
				nint afc = IntPtr.Zero, afc2 = IntPtr.Zero;
				string name = null;

				if (ConnectToPhone(callback.dev_ptr, ref afc, ref afc2, ref name))
				{
					Device.OnDeviceConnected(new IPhoneDevice(callback.dev_ptr, afc, afc2, name));
				} 
			}
			else if (callback.msg == NotificationMessage.Disconnected)
			{
				// Disconnect is matched by the serial number read from the notification's device
				// pointer. The first IPhoneDevice with that serial is reported, and the search
				// stops there.
				foreach (Device device in Device.Devices)
				{
					if (device is IPhoneDevice)
					{
						IPhoneDevice phone = device as IPhoneDevice;
						string serial = IPhoneDevice.GetSerialNumber(callback.dev_ptr);
						if (phone.SerialNumber == serial)
						{
							OnDeviceDisconnected(device);
							break;
						}
					}
				}
			}
		}

		private static void DfuConnectCallback(ref AMRecoveryDevice callback)
		{
		}

		private static void DfuDisconnectCallback(ref AMRecoveryDevice callback)
		{
		}

		private static void RecoveryConnectCallback(ref AMRecoveryDevice callback)
		{
		}

		private static void RecoveryDisconnectCallback(ref AMRecoveryDevice callback)
		{
		}
		
		public static void Init()
		{
			// The library is initialized first, then the delegates are created and stored, then
			// both subscriptions are made. Any nonzero return code is thrown as an exception
			// carrying that code, and the later steps are not run.
			int ret = MobileDevice.AMSInitialize();
			if (ret != 0)
			{
				throw new Exception("AMSInitialize failed with error " + ret);
			}

			_notificationCallback = new DeviceNotificationCallback(NotifyCallback);
			_dfuConnectCallback = new DeviceRestoreNotificationCallback(DfuConnectCallback);
			_recoveryConnectCallback = new DeviceRestoreNotificationCallback(RecoveryConnectCallback);
			_dfuDisconnectCallback = new DeviceRestoreNotificationCallback(DfuDisconnectCallback);
			_recoveryDisconnectCallback = new DeviceRestoreNotificationCallback(RecoveryDisconnectCallback);

			AMDeviceNotification notification = new AMDeviceNotification();
			ret = MobileDevice.AMDeviceNotificationSubscribe(_notificationCallback, 0, 0, 0, ref notification);
			if (ret != 0)
			{
				throw new Exception("AMDeviceNotificationSubscribe failed with error " + ret);
			}

			ret = MobileDevice.AMRestoreRegisterForDeviceNotifications(_dfuConnectCallback,_recoveryConnectCallback,_dfuDisconnectCallback,_recoveryDisconnectCallback , 0, IntPtr.Zero);

			if (ret != 0)
			{
				throw new Exception("AMRestoreRegisterForDeviceNotifications failed with error " + ret);
			}
		}

		public static void Uninit()
		{
		}

		/// <summary>
		/// The steps run in order: connect, pair if needed, validate pairing, start a session,
		/// start the services, end the session, disconnect, then open AFC connections. Returns
		/// false at the first failing step, after ending the session and the connection it has
		/// opened. No exception may leave here, as the caller is a native callback.
		/// </summary>
		private static bool ConnectToPhone(AMDevicePtr device, ref nint afc, ref nint afc2, ref string name)
		{
			// Any nonzero connect result fails at once, including 1. Nothing has been opened yet,
			// so there is nothing to close.
			int ret = MobileDevice.AMDeviceConnect(device);

			// Phone in recovery mode, support not yet implemented
			if (ret == 1)
				return false;

			if (ret != 0)
				return false;

			// check if computer is already on device's trust list
			ret = MobileDevice.AMDeviceIsPaired(device);
			// A zero from AMDeviceIsPaired means not yet paired, so pairing is tried. A nonzero
			// result goes straight on to validation.
			if (ret == 0)
			{
				ret = MobileDevice.AMDevicePair(device);
				if (ret != 0)
				{
					MobileDevice.AMDeviceDisconnect(device);
					return false;
				}
			}

			// validate trust list
			ret = MobileDevice.AMDeviceValidatePairing(device);
			if (ret != 0)
			{
				MobileDevice.AMDeviceDisconnect(device);
				return false;
			}

			// start session
			ret = MobileDevice.AMDeviceStartSession(device);
			if (ret != 0)
			{
				MobileDevice.AMDeviceDisconnect(device);
				return false;
			}

			// start service
			MobileDevice.AMDeviceStartService(device, MobileDevice.__CFStringMakeConstantString(MobileDevice.StringToCString("com.apple.afc2")), ref afc2, IntPtr.Zero);
			// A handle of -1 from the start call means no service. It is set to zero so the later
			// zero checks and the constructor treat it as absent.
			if (afc2 == new IntPtr(-1)) // error
				afc2 = IntPtr.Zero;

			MobileDevice.AMDeviceStartService(device, MobileDevice.__CFStringMakeConstantString(MobileDevice.StringToCString("com.apple.afc")), ref afc, IntPtr.Zero);
			// Either service alone is enough to continue. Setup stops, closing the session and the
			// connection, only when both handles are zero.
			if (afc == IntPtr.Zero && afc2 == IntPtr.Zero)
			{
				MobileDevice.AMDeviceStopSession(device);
				MobileDevice.AMDeviceDisconnect(device);
				return false;
			}

			// stop session and disconnect
			ret = MobileDevice.AMDeviceStopSession(device);
			if (ret != 0)
			{
				return false;
			}
			ret = MobileDevice.AMDeviceDisconnect(device);
			if (ret != 0)
			{
				return false;
			}

			// open up afc connection
			if (afc2 != IntPtr.Zero && MobileDevice.AFCConnectionOpen(afc2, 0, ref afc2) != 0)
			{
				return false;
			}
			if (afc != IntPtr.Zero && MobileDevice.AFCConnectionOpen(afc, 0, ref afc) != 0)
			{
				return false;
			}

			// everythings went ok!
			return true;
		}

		public static string GetSerialNumber(AMDevicePtr device)
		{
			// The identifier comes back as a native string reference and is converted to a managed
			// string. Disconnect matching in NotifyCallback compares this value with the one
			// stored by the constructor.
			nint cf = MobileDevice.AMDeviceCopyDeviceIdentifier(device);
			return MobileDevice.CFStringRefToString(cf);
		}

		public string ActivationState
		{
			get
			{
				// Each read asks the phone again by key; nothing is cached.
				return MobileDevice.AMDeviceCopyValue(_amDevice, "ActivationState");
			}
		}

		public string ProductVersion
		{
			get
			{
				return MobileDevice.AMDeviceCopyValue(_amDevice, "ProductVersion");
			}
		}

		public AMDevicePtr AMDevice
		{
			get { return _amDevice; }
		}
		internal AMDevicePtr _amDevice;

		public nint AFCHandle
		{
			get { return _afcHandle; }
		}
		/// <summary>
		/// The handle that every file operation uses. The constructor sets it to afc2 when present,
		/// else to afc.
		/// </summary>
		internal nint _afcHandle;

		private string _currentDirectory;
		public string CurrentDirectory
		{
			get { return _currentDirectory; }
			set { _currentDirectory = value; }
		}

		private string _serialNumber;
		public string SerialNumber
		{
			get { return _serialNumber; }
			set { _serialNumber = value; }
		}

		private bool _jailBreak;
		public bool JailBreak
		{
			get { return _jailBreak; }
			set { _jailBreak = value; }
		}

		/// <summary>
		/// With JailBreak set, the result is an absolute path on the phone, read through AFC.
		/// Otherwise it is a file in a local backup folder named after the serial number, under the
		/// user's ApplicationData folder.
		/// </summary>
		public string CallDbPath
		{
			get
			{
				return JailBreak ? "/private/var/mobile/Library/CallHistory/call_history.db"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\ff1324e6b949111b2fb449ecddb50c89c3699a78.mddata");
			}
		}
		/// <summary>
		/// A second candidate for the call database. On the phone it lies in a different directory;
		/// locally it is a different file in the same backup folder.
		/// </summary>
		public string CallDbPath2
		{
			get
			{
				return JailBreak ? "/private/var/wireless/Library/CallHistory/call_history.db"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\2b2b0084a1bc3a5ac8c27afdf14afb42c61a19ca");
			}
		}
		public string SmsDbPath
		{
			get
			{
				return JailBreak ? "/private/var/mobile/Library/SMS/sms.db"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\3d0d7e5fb2ce288813306e4d4636395e047a3d28.mddata");
			}
		}
		/// <summary>
		/// The same phone path as SmsDbPath. Locally it is the same name without the .mddata
		/// suffix, and the AddressBook and PeoplePicker ...2 properties follow the same pattern.
		/// </summary>
		public string SmsDbPath2
		{
			get
			{
				return JailBreak ? "/private/var/mobile/Library/SMS/sms.db"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\3d0d7e5fb2ce288813306e4d4636395e047a3d28");
			}
		}
		public string AddressBookDbPath
		{
			get
			{
				return JailBreak ? @"/private/var/mobile/Library/AddressBook/AddressBook.sqlitedb"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\31bb7ba8914766d4ba40d6dfb6113c8b614be442.mddata");
			}
		}
		public string AddressBookDbPath2
		{
			get
			{
				return JailBreak ? @"/private/var/mobile/Library/AddressBook/AddressBook.sqlitedb"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\31bb7ba8914766d4ba40d6dfb6113c8b614be442");
			}
		}
		public string AddressBookImagesDbPath
		{
			get
			{
				return JailBreak ? @"/private/var/mobile/Library/AddressBook/AddressBookImages.sqlitedb"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\cd6702cea29fe89cf280a76794405adb17f9a0ee.mddata");
			}
		}
		public string AddressBookImagesDbPath2
		{
			get
			{
				return JailBreak ? @"/private/var/mobile/Library/AddressBook/AddressBookImages.sqlitedb"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\cd6702cea29fe89cf280a76794405adb17f9a0ee");
			}
		}
		public string PeoplePickerPListPath
		{
			get
			{
				return JailBreak ? @"/private/var/mobile/Library/Preferences/com.apple.PeoplePicker.plist"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\251bbb305b3ace4faee86a24fc9e248a66f67121.mddata");
			}
		}
		public string PeoplePickerPListPath2
		{
			get
			{
				return JailBreak ? @"/private/var/mobile/Library/Preferences/com.apple.PeoplePicker.plist"
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Apple Computer\MobileSync\Backup\" + _serialNumber + @"\251bbb305b3ace4faee86a24fc9e248a66f67121");
			}
		}
		public string PhoneNumberTemplatesPListPath
		{
			get
			{
				// Unlike the other paths, the local case points at a copy next to the
				// application's executable, not into the backup folder.
				if (JailBreak)
					return "/System/Library/PrivateFrameworks/AppSupport.framework/PhoneNumberTemplates.plist";
				return Path.Combine(System.Windows.Forms.Application.StartupPath, @"PhoneNumberTemplates.plist");
			}
		}
		public IPhoneDevice(AMDevicePtr amDevice, nint afc, nint afc2, string name)
		{
			this._amDevice = amDevice;
			// A started second service sets JailBreak and becomes the handle for all file
			// operations. Otherwise the first service is used.
			if (afc2 != IntPtr.Zero)
			{
				_afcHandle = afc2;
				_jailBreak = true;
			}
			else
				_afcHandle = afc;

			this._afc = afc;
			this._afc2 = afc2;
			this._name = name;
			this._currentDirectory = "/";
			this._serialNumber = GetSerialNumber(amDevice);
			if (!_jailBreak)
				_mountPoint = "/";
			else
				_mountPoint = "/private/var/mobile/Media/";

			// The paths below are built from MountPoint, so the branch choosing the mount point
			// must come before them.
			_controlPath = string.Format("{0}{1}{2}", MountPoint, "iTunes_Control", DirectorySeparatorChar);
			_dcimPath = string.Format("{0}{1}", MountPoint, "DCIM");
			_photoDataPath = string.Format("{0}{1}", MountPoint, "PhotoData");
			_bookPath = string.Format("{0}{1}", MountPoint, "Books");

			// GetDeviceInfo and GetCameraRoll run last because they use the handles and the DCIM
			// path set above. Both talk to the phone, so construction blocks until they finish.
			this._photosSupported = true;
			GetDeviceInfo();
			GetCameraRoll();
		}

		#region open,open_write,close,openread
		public override bool FileExists(string path)
		{
			FileType type;
			ulong size;
			// Existence means the info query succeeded, and folders and links count too. The path
			// is used as given and is not resolved against CurrentDirectory.
			return GetFileInfo(path, out size, out type);
		}

		public override Stream OpenRead(string path)
		{
			try
			{
				// Any failure is rethrown with the path in the message and the original as the
				// inner exception. OpenWrite lets its exceptions pass unchanged.
				return IPhoneFile.OpenRead(this, path);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("IPhoneFile.OpenRead error: {0}", path), ex);
			}
		}

		public override Stream OpenWrite(string path)
		{
			return IPhoneFile.OpenWrite(this, path);
		}
		#endregion

		public override void DeleteFile(string path)
		{
			// The path is resolved against CurrentDirectory before the existence check. A missing
			// file is ignored without error.
			string fullpath = this.FullPath(_currentDirectory, path);
			if (FileExists(fullpath))
				MobileDevice.AFCRemovePath(_afcHandle, System.Text.Encoding.UTF8.GetBytes(fullpath + "\0"));
		}

		public override void CreateDirectory(string path)
		{
			string fullpath = this.FullPath(_currentDirectory, path);
			// A nonzero result throws IOException naming the unresolved path the caller passed.
			if (MobileDevice.AFCDirectoryCreate(_afcHandle, System.Text.Encoding.UTF8.GetBytes(fullpath + "\0")) != 0)
				throw new IOException(string.Format("AFCDirectoryCreate failed. Path: {0}", path));
		}
		
		public override void CreateFile(string path)
		{
			// An empty file is made by opening a write stream and disposing it at once; no bytes
			// are written.
			using (Stream stream = OpenWrite(path))
			{
			}
		}

		public override void CopyOut(string src, string dest, bool overwrite)
		{
			// The overwrite check looks at the local destination, and File.Create then replaces
			// any existing file.
			if (!overwrite && File.Exists(dest))
				throw new IOException(string.Format("The file {0} existed in computer!", dest));

			using (Stream stream = OpenRead(src), fs = File.Create(dest))
			{
				// Data moves in 1 MiB (1048576-byte) chunks. The loop ends when the source length
				// is reached or a read returns 0. DoEvents between chunks keeps the Windows Forms
				// UI responsive, which also lets other UI code run during the copy.
				byte[] buf = new byte[1048576];
				int size = 0;
				while (size < stream.Length)
				{
					int read = stream.Read(buf, 0, buf.Length);
					if (read == 0)
						break;
					fs.Write(buf, 0, read);
					size += read;
					Application.DoEvents();
				}
			}
		}

		public override bool Export(string src, string dest, bool overwrite, double beginPercent, double endPercent, object obj)
		{
			if (!overwrite && File.Exists(dest))
				throw new IOException(string.Format("The file {0} existed in computer!", dest));

			// Progress is spread over beginPercent to endPercent. For example, with 20 and 60 and
			// a 3 MiB file, the value after the first 1 MiB chunk is 20 + 1/3 × 40 ≈ 33.3. A delta
			// of zero or less turns off progress reporting.
			double delta = endPercent - beginPercent;
			using (Stream stream = OpenRead(src), fs = File.Create(dest))
			{
				byte[] buf = new byte[1048576];
				long size = 0;
				while (size < stream.Length)
				{
					int read = stream.Read(buf, 0, buf.Length);
					if (read == 0)
						break;
					fs.Write(buf, 0, read);
					size += read;
					// A false return from OnExportProgress cancels the copy and the method returns
					// false. The using block still closes both streams, so dest keeps only the
					// bytes written so far.
					if (delta > 0 && !OnExportProgress(obj, beginPercent + (double)size / stream.Length * delta))
						return false;
					Application.DoEvents();
				}
			}
			return true;
		}

		public override void CopyIn(string src, string dest, bool overwrite)
		{
			// Here the overwrite check runs against the phone through FileExists, which takes dest
			// as given.
			if (!overwrite && FileExists(dest))
				throw new IOException(string.Format("The file {0} existed in iPhone!", dest));

			using (Stream stream = File.OpenRead(src), os = OpenWrite(dest))
			{
				byte[] buf = new byte[1048576];
				int size = 0;
				while (size < stream.Length)
				{
					int read = stream.Read(buf, 0, buf.Length);
					if (read == 0)
						break;
					os.Write(buf, 0, read);
					size += read;
					Application.DoEvents();
				}
			}
		}

		public override bool Import(string src, string dest, bool overwrite, double beginPercent, double endPercent, object obj)
		{
			if (!overwrite && FileExists(dest))
				throw new IOException(string.Format("The file {0} existed in iPhone!", dest));

			double delta = endPercent - beginPercent;
			using (Stream stream = File.OpenRead(src), os = OpenWrite(dest))
			{
				byte[] buf = new byte[1048576];
				long size = 0;
				while (size < stream.Length)
				{
					int read = stream.Read(buf, 0, buf.Length);
					if (read == 0)
						break;
					os.Write(buf, 0, read);
					size += read;
					// The progress and cancel rules are the same as in Export, reported through
					// OnImportProgress.
					if (delta > 0 && !OnImportProgress(obj, beginPercent + (double)size / stream.Length * delta))
						return false;
					Application.DoEvents();
				}
			}
			return true;
		}

		public override void CopyInner(string src, string dest, bool overwrite)
		{
			// Both ends are on the phone, so the data passes through this process in 1 MiB chunks.
			if (!overwrite && FileExists(dest))
				throw new IOException(string.Format("The file {0} existed in iPhone!", dest));

			using (Stream stream = OpenRead(src), os = OpenWrite(dest))
			{
				byte[] buf = new byte[1048576];
				int size = 0;
				while (size < stream.Length)
				{
					int read = stream.Read(buf, 0, buf.Length);
					if (read == 0)
						break;
					os.Write(buf, 0, read);
					size += read;
					Application.DoEvents();
				}
			}
		}

		public override char DirectorySeparatorChar
		{
			get { return '/'; }
		}

		public override string CombinePath(string path1, string path2)
		{
			// A separator is added only when path1 lacks one: "/a" with "b" and "/a/" with "b"
			// both give "/a/b". Nothing is normalized, so "." and ".." need FullPath.
			if (!path1.EndsWith("/"))
				path1 += "/";
			return path1 + path2;
		}

		public override ulong GetFileSize(string path)
		{
			FileType type;
			ulong size;
			// The success flag is ignored, so a missing path, a folder and a link all give 0.
			GetFileInfo(path, out size, out type);
			return size;
		}

		public override FileInfo GetFileInfo(string path)
		{
			FileType type;
			ulong size;
			// Returns null when the info query fails. Name is left unset; only FullPath, Size and
			// Type are filled.
			if (GetFileInfo(path, out size, out type))
			{
				FileInfo fi = new FileInfo();
				fi.FullPath = path;
				fi.Size = size;
				fi.Type = type;
				return fi;
			}
			return null;
		}

		/// <summary>
		/// gets directories on iphone at path
		/// </summary>
		public override string[] GetDirectories(string path)
		{
			nint dir = new IntPtr();
			string fullpath = this.FullPath(_currentDirectory, path);
			// A failed open gives an empty array with no error, so an empty result does not prove
			// the folder exists.
			if (MobileDevice.AFCDirectoryOpen(_afcHandle, System.Text.Encoding.UTF8.GetBytes(fullpath + "\0"), ref dir) != 0)
				return new string[0];

			string name = null;
			System.Collections.ArrayList names = new System.Collections.ArrayList();
			// AFCDirectoryRead sets name to null after the last entry, which ends the loop. Each
			// entry costs one more info query through IsDirectory, which also counts links as
			// directories.
			MobileDevice.AFCDirectoryRead(_afcHandle, dir, ref name);
			while (name != null)
			{
				if (name != "." && name != ".." && this.IsDirectory(this.FullPath(fullpath, name)))
					names.Add(name);

				MobileDevice.AFCDirectoryRead(_afcHandle, dir, ref name);
			}
			MobileDevice.AFCDirectoryClose(_afcHandle, dir);

			return (string[])names.ToArray(typeof(string));
		}

		/// <summary>
		/// get files on iphone at path
		/// </summary>
		public override string[] GetFiles(string path)
		{
			nint dir = new IntPtr();
			string fullpath = this.FullPath(_currentDirectory, path);
			int ret = MobileDevice.AFCDirectoryOpen(_afcHandle, System.Text.Encoding.UTF8.GetBytes(fullpath + "\0"), ref dir);
			// Unlike GetDirectories, a failed open is logged with its return code before the empty
			// array is returned.
			if (ret != 0)
			{
				JcControl.JcUtility.Log(string.Format("AFCDirectoryOpen Error: ret={3}, path={0}, full_path={1}, _currentDirectory={2}", path, fullpath, this._currentDirectory, ret));
				return new string[0];
			}

			string name = null;
			System.Collections.ArrayList names = new System.Collections.ArrayList();
			MobileDevice.AFCDirectoryRead(_afcHandle, dir, ref name);
			while (name != null)
			{
				// Entries that are neither folders nor links are kept. This includes entries whose
				// info query fails, since IsDirectory then sees the default File type.
				if (name != "." && name != ".." && !this.IsDirectory(this.FullPath(fullpath, name)))
					names.Add(name);

				MobileDevice.AFCDirectoryRead(_afcHandle, dir, ref name);
			}
			MobileDevice.AFCDirectoryClose(_afcHandle, dir);

			return (string[])names.ToArray(typeof(string));
		}

		public override List<FileInfo> GetFileInfos(string path)
		{
			List<FileInfo> list = new List<FileInfo>();
			string fullpath = this.FullPath(_currentDirectory, path);
			nint dir = new IntPtr();
			if (MobileDevice.AFCDirectoryOpen(_afcHandle, System.Text.Encoding.UTF8.GetBytes(fullpath + "\0"), ref dir) != 0)
				return list;

			string name = null;
			MobileDevice.AFCDirectoryRead(_afcHandle, dir, ref name);
			while (name != null)
			{
				// DoEvents runs once per entry so large folders don't freeze the UI. An entry
				// whose info query fails still shows up as a File of size 0.
				Application.DoEvents();
				if (name != "." && name != "..")
				{
					FileInfo fi = new FileInfo();
					fi.Name = name;
					fi.FullPath = this.FullPath(fullpath, name);
					FileType type;
					ulong size;
					this.GetFileInfo(fi.FullPath, out size, out type);
					fi.Type = type;
					fi.Size = size;

					list.Add(fi);
				}
				MobileDevice.AFCDirectoryRead(_afcHandle, dir, ref name);
			}
			MobileDevice.AFCDirectoryClose(_afcHandle, dir);
			return list;
		}

		/// <summary>
		/// deletes directory on iphone at path
		/// </summary>
		public override void DeleteDirectory(string path)
		{
			string fullpath = this.FullPath(_currentDirectory, path);
			// Only a folder or link is removed here, with one remove call. Its contents are not
			// deleted first; the recursive overload does that.
			if (this.IsDirectory(fullpath))
				MobileDevice.AFCRemovePath(_afcHandle, System.Text.Encoding.UTF8.GetBytes(fullpath + "\0"));
		}

		public override void DeleteDirectory(string path, bool recursive)
		{
			// With recursive false this is the single-call delete. Otherwise
			// InternalDeleteDirectory clears the contents first, and only when the path is a
			// folder or link.
			if (recursive == false)
			{
				DeleteDirectory(path);
				return;
			}
			string fullpath = this.FullPath(_currentDirectory, path);
			if (this.IsDirectory(fullpath))
				InternalDeleteDirectory(path);
		}

		public override void RenameFile(string path1, string path2)
		{
			Rename(path1, path2);
		}

		public override void RenameDirectory(string path1, string path2)
		{
			Rename(path1, path2);
		}

		/// <summary>
		/// gets file/directory info for file/dir at iphone's path
		/// </summary>
		public bool GetFileInfo(string path, out ulong size, out FileType type)
		{
			// Because of these defaults, a query that succeeds but lacks st_size or st_ifmt
			// reports a File of size 0. The method returns false only when the query itself fails.
			size = 0ul;
			type = FileType.File;

			nint info = new IntPtr();
			if (MobileDevice.AFCFileInfoOpen(_afcHandle, System.Text.Encoding.UTF8.GetBytes(path + "\0"), out info) != 0)
				return false;

			Dictionary<string, string> d = MobileDevice.ReadDictionary(info);
			if (d.ContainsKey("st_size"))
				size = ulong.Parse(d["st_size"]);

			// A folder or link has its size forced to 0. Any other st_ifmt value keeps the File
			// type and the parsed st_size.
			if (d.ContainsKey("st_ifmt"))
			{
                switch (d["st_ifmt"])
                {
                    case "S_IFDIR":
                        type = FileType.Folder;
                        size = 0ul;
                        break;
                    case "S_IFLNK":
                        type = FileType.Link;
                        size = 0ul;
                        break;
                }
			}

			return true;
		}

		/// <summary>
		/// rename file on iphone
		/// </summary>
		public void Rename(string sourceName, string destName)
		{
			// Both names are resolved against CurrentDirectory. A relative destination such as "z"
			// for source "x/y" lands at CurrentDirectory/z, not beside the source.
			MobileDevice.AFCRenamePath(_afcHandle, System.Text.Encoding.UTF8.GetBytes(FullPath(this._currentDirectory, sourceName) + "\0"), System.Text.Encoding.UTF8.GetBytes(FullPath(this._currentDirectory, destName) + "\0"));
		}

		public void Copy(string sourceName, string destName)
		{
		}

		/// <summary>
		/// determines if path is a dir on iphone
		/// </summary>
		public bool IsDirectory(string path)
		{
			FileType type;
			ulong size;
			GetFileInfo(path, out size, out type);
			// Links count as directories. A missing path returns false because the type stays at
			// its File default.
			return (type == FileType.Folder || type == FileType.Link);
		}

		/// <summary>
		/// deletes a file or directory on iphone
		/// </summary>
		public void DeleteFromDevice(string fullName)
		{
			// Folders and links go through the recursive delete, which removes a link itself and
			// not its target.
			if (IsDirectory(fullName))
				InternalDeleteDirectory(fullName);
			else
				this.DeleteFile(fullName);
		}

		/// <summary>
		/// deletes directory from iphone
		/// </summary>
		private void InternalDeleteDirectory(string path)
		{
			string fullpath = this.FullPath(_currentDirectory, path);
			// A link is removed itself; what it points to is left alone.
			FileType type;
			ulong size;
			if (GetFileInfo(fullpath, out size, out type) && type == FileType.Link)
			{
				DeleteFile(fullpath);
				return;
			}
			// Files go first, then each subfolder recursively, then the folder itself, so it is
			// empty when removed. Children are passed as full paths built from fullpath, which
			// FullPath leaves as they are because they start with '/'.
			string[] files = GetFiles(path);
			for (int i = 0; i < files.Length; i++)
			{
				DeleteFile(fullpath + "/" + files[i]);
			}
			files = GetDirectories(path);
			for (int i = 0; i < files.Length; i++)
			{
				InternalDeleteDirectory(fullpath + "/" + files[i]);
			}
			DeleteDirectory(path);
		}

		internal string FullPath(string path1, string path2)
		{
			if (path1 == null || path1 == string.Empty)
				path1 = "/";
			if (path2 == null || path2 == string.Empty)
				path2 = "/";

			string[] dirs;

			// An absolute path2 ignores path1, and a relative path1 gets a leading '/'. For
			// example, "/a/b" with "../c/./d" splits into "", a, b, .., c, ., d. Empty and "."
			// parts are dropped and ".." pops b, giving "/a/c/d".
			if (path2[0] == '/')
				dirs = path2.Split(pathSeparators);
			else if (path1[0] == '/')
				dirs = (path1 + "/" + path2).Split(pathSeparators);
			else
				dirs = ("/" + path1 + "/" + path2).Split(pathSeparators);

			string[] parsed = new string[dirs.Length];
			int j = 0;
			for (int i = 0; i < dirs.Length; i++)
			{
				if (dirs[i] == "..")
				{
					// ".." at the root is ignored, so the result never climbs above "/". With both
					// inputs empty the result is "/".
					if (j > 0)
						--j;
					continue;
				}
				else if (dirs[i] == "." || dirs[i] == "")
					continue;

				parsed[j++] = dirs[i];
			}
			return "/" + string.Join("/", parsed, 0, j);
		}

		public override bool IsSupportCameraRoll()
		{
			return true;
		}

		/// <summary>
		/// 获取照片列表
		/// </summary>
		protected override void GetCameraRoll()
		{
			// The lists are built once; later calls do nothing while _cameraRoll is set. Only
			// names ending in .png, .jpg or .mov, ignoring case, are kept. Each gets a clone of
			// the default image, tagged with its full path and stored under that path as a
			// placeholder thumbnail.
			if (_cameraRoll == null)
			{
				_cameraRoll = new List<string>();
				_cameraRollSmallPhotos = new Dictionary<string, System.Drawing.Image>();
				_loadedCameraRoll = new Dictionary<string, Object>();
				if (FileExists(DcimPath))
				{
					foreach (string subDir in GetDirectories(DcimPath))
					{
						// .MISC is skipped. An exception inside one subfolder is logged, and only
						// that subfolder's remaining files are lost.
						if (subDir == ".MISC")
							continue;
						try
						{
							string dir = string.Format("{0}{1}{2}", DcimPath, DirectorySeparatorChar, subDir);
							foreach (string file in GetFiles(dir))
							{
								if (file.EndsWith(".png", StringComparison.CurrentCultureIgnoreCase) || file.EndsWith(".jpg", StringComparison.CurrentCultureIgnoreCase) || file.EndsWith(".mov", StringComparison.CurrentCultureIgnoreCase))
								{
									string f = string.Format("{0}{1}{2}", dir, DirectorySeparatorChar, file);
									_cameraRoll.Add(f);
									System.Drawing.Image img = PhotoBase.DefImage.Clone() as System.Drawing.Image;
									img.Tag = f;
									_cameraRollSmallPhotos.Add(f, img);
								}
							}
						}
						catch (Exception ex)
						{
							JcControl.JcUtility.LogException(ex);
						}
					}
				}
			}
		}

		public override string GetRootPath(DiskMode mode, string dir)
		{
			// Advanced mode exposes the whole file system. Otherwise dir goes under the mount
			// point and is created if missing, so "Books" gives "/Books" without JailBreak and
			// "/private/var/mobile/Media/Books" with it.
			if (mode == DiskMode.Advanced)
				return "/";

			string path = this.FullPath(this._mountPoint, dir);
			if (!FileExists(path))
				CreateDirectory(path);
			return path;
		}

		public void GetDeviceInfo()
		{
			// Either connection can answer the device-info query, so the second is used only when
			// the first did not start.
			nint afc = this._afc;
			if (afc == IntPtr.Zero)
				afc = this._afc2;

			Dictionary<string, string> dic = new Dictionary<string, string>();
			nint info = IntPtr.Zero;
			if (MobileDevice.AFCDeviceInfoOpen(afc, out info) == 0 && info != IntPtr.Zero)
			{
				nint key = IntPtr.Zero;
				nint val = IntPtr.Zero;
				// Pairs are read until a read fails or returns a null key or value, and each is
				// decoded as ANSI text. Keys that are absent leave _model, _totalFreeSpace and
				// _totalSize unchanged.
				while (MobileDevice.AFCKeyValueRead(info, out key, out val) == 0 && key != IntPtr.Zero && val != IntPtr.Zero)
				{
					string k = Marshal.PtrToStringAnsi(key);
					string v = Marshal.PtrToStringAnsi(val);
					dic.Add(k, v);
				}
				MobileDevice.AFCKeyValueClose(info);
			}
			if (dic.ContainsKey("Model"))
				_model = dic["Model"];
			if (dic.ContainsKey("FSFreeBytes"))
				_totalFreeSpace = long.Parse(dic["FSFreeBytes"]);
			if (dic.ContainsKey("FSTotalBytes"))
				_totalSize = long.Parse(dic["FSTotalBytes"]);
		}

		private bool _backedUp;
		/// <summary>
		/// 调用AppleMobileBackup.exe做备份
		/// </summary>
		public bool Backup()
		{
			// The flag is set before the process starts. Any later call on this instance therefore
			// returns true without running another backup, including one made from an event
			// handled by DoEvents while waiting.
			if (!this._backedUp)
			{
				this._backedUp = true;
				System.Diagnostics.Process p = new System.Diagnostics.Process();
				p.StartInfo.FileName = "AppleMobileBackup.exe";
				// Double quotes are stripped from the serial so it cannot close the quoted
				// argument early. A null serial becomes an empty target.
				p.StartInfo.Arguments = string.Format("--backup --target \"{0}\"", (this._serialNumber ?? string.Empty).Replace("\"", string.Empty));
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.WorkingDirectory = MobileDevice.AppleMobileDeviceSupportDir;
				p.StartInfo.EnvironmentVariables["Path"] = MobileDevice.AppleApplicationSupportDir;
				p.Start();
				// The wait polls once a second and pumps UI messages, so the UI stays live while
				// this call blocks until the process exits.
				while (!p.HasExited)
				{
					System.Windows.Forms.Application.DoEvents();
					System.Threading.Thread.Sleep(1000);
				}
			}
			return true;
		}

		public override void TakeSnapshot(string parentDir, string snapshotName, bool includeContacts, bool includeMessages)
		{
			// Layout on disk: parentDir\serial holds Info.xml, and each snapshot is a subfolder
			// holding SnapshotInfo.xml plus the copied files.
			string dir = Path.Combine(parentDir, this.SerialNumber);
			Directory.CreateDirectory(dir);
			this.SaveInfo(dir);
			dir = Path.Combine(dir, snapshotName);
			Directory.CreateDirectory(dir);
			try
			{
				this.SaveSnapshotInfo(dir);
				if (includeContacts && this.IsSupportAddressBook())
				{
					// With JailBreak the sources are paths on the phone, copied out from it.
					// Otherwise they are local backup files copied with File.Copy. Every file
					// except the images database is copied whenever its path is non-empty, so a
					// missing one throws.
					if (this.JailBreak)
					{
						if (!string.IsNullOrEmpty(this.PhoneNumberTemplatesPListPath))
							this.CopyOut(this.PhoneNumberTemplatesPListPath, Path.Combine(dir, IPhoneDevice.PhoneNumberTemplatesPListFile), false);
						if (!string.IsNullOrEmpty(this.AddressBookDatabase.PeoplePickerPListPath))
							this.CopyOut(this.AddressBookDatabase.PeoplePickerPListPath, Path.Combine(dir, IPhoneDevice.PeoplePickerPListFile), false);
						if (!string.IsNullOrEmpty(this.AddressBookDatabase.AddressBookDbPath))
							this.CopyOutSqlite(this.AddressBookDatabase.AddressBookDbPath, Path.Combine(dir, IPhoneDevice.AddressBookDbFile), false);
						if (!string.IsNullOrEmpty(this.AddressBookDatabase.AddressBookImagesDbPath) && this.FileExists(this.AddressBookDatabase.AddressBookImagesDbPath))
							this.CopyOutSqlite(this.AddressBookDatabase.AddressBookImagesDbPath, Path.Combine(dir, IPhoneDevice.AddressBookImagesDbFile), false);
					}
					else
					{
						if (!string.IsNullOrEmpty(this.PhoneNumberTemplatesPListPath))
							File.Copy(this.PhoneNumberTemplatesPListPath, Path.Combine(dir, IPhoneDevice.PhoneNumberTemplatesPListFile), false);
						if (!string.IsNullOrEmpty(this.AddressBookDatabase.PeoplePickerPListPath))
							File.Copy(this.AddressBookDatabase.PeoplePickerPListPath, Path.Combine(dir, IPhoneDevice.PeoplePickerPListFile), false);
						if (!string.IsNullOrEmpty(this.AddressBookDatabase.AddressBookDbPath))
							File.Copy(this.AddressBookDatabase.AddressBookDbPath, Path.Combine(dir, IPhoneDevice.AddressBookDbFile), false);
						if (!string.IsNullOrEmpty(this.AddressBookDatabase.AddressBookImagesDbPath) && File.Exists(this.AddressBookDatabase.AddressBookImagesDbPath))
							File.Copy(this.AddressBookDatabase.AddressBookImagesDbPath, Path.Combine(dir, IPhoneDevice.AddressBookImagesDbFile), false);
					}
				}
				if (includeMessages && this.IsSupportMessage())
				{
					if (this.JailBreak)
					{
						if (!string.IsNullOrEmpty(this.MessageDatabase.SmsDbPath))
							this.CopyOutSqlite(this.MessageDatabase.SmsDbPath, Path.Combine(dir, IPhoneDevice.SmsDbFile), false);
					}
					else
					{
						if (!string.IsNullOrEmpty(this.MessageDatabase.SmsDbPath))
							File.Copy(this.MessageDatabase.SmsDbPath, Path.Combine(dir, IPhoneDevice.SmsDbFile), false);
					}
				}
			}
			catch
			{
				// Any failure deletes the whole snapshot folder and rethrows, so no half-made
				// snapshot is left. The serial folder and its Info.xml stay.
				Directory.Delete(dir, true);
				throw;
			}
		}

		private void SaveSnapshotInfo(string parentDir)
		{
			System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
			xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", "utf-8", null));
			System.Xml.XmlElement root = xmldoc.CreateElement("SnapshotInfo");
			root.SetAttribute("ContactCount", this.AddressBookDatabase == null ? "0" : this.AddressBookDatabase.Persons.Count.ToString());
			// MessageCount counts message groups, not single messages. Either count is "0" when
			// its database is null.
			root.SetAttribute("MessageCount", this.MessageDatabase == null ? "0" : this.MessageDatabase.Groups.Count.ToString());
			xmldoc.AppendChild(root);
			xmldoc.Save(System.IO.Path.Combine(parentDir, "SnapshotInfo.xml"));
		}
		public override bool IsSnapshotExists(string parentDir, string snapshotName)
		{
			return Directory.Exists(Path.Combine(Path.Combine(parentDir, this.SerialNumber), snapshotName));
		}
		
		private void SaveInfo(string parentDir)
		{
			string file = Path.Combine(parentDir, "Info.xml");
			// Info.xml is written only when absent, so the device name it records is the one from
			// the first snapshot.
			if (!File.Exists(file))
			{
				System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
				xmldoc.AppendChild(xmldoc.CreateXmlDeclaration("1.0", "utf-8", null));
				System.Xml.XmlElement root = xmldoc.CreateElement("Info");
				root.SetAttribute("DeviceName", Name);
				xmldoc.AppendChild(root);
				xmldoc.Save(file);
			}
		}

		public override bool HasSnapshot(string parentDir)
		{
			string dir = Path.Combine(parentDir, this.SerialNumber);
			// Any subfolder under the serial folder counts as a snapshot.
			return Directory.Exists(dir) && Directory.GetDirectories(dir).Length > 0;
		}
	}
}
