/*
 * Detects iPod-style storage by polling attached flash disks once a second, and carries out the
 * device file operations with plain System.IO calls on the mounted drive. Init starts the timer,
 * and each tick runs DetectDevice unless a scan is already in progress, tracked by the static
 * _detecting flag that DetectDevice clears when it ends. A disk counts as a device when it holds
 * iPod_Control\iTunes or iTunes_Control\iTunes. Known devices whose drive has gone are reported as
 * disconnected. Each instance stores the mount point, the control directory path and the disk
 * sizes taken when it is constructed.
 */
using System;
using System.Collections.Generic;
using JcControl;
using System.IO;
using System.Windows.Forms;

namespace IPod.iPodSupport
{
	public class IPodDevice : Device
	{
		/// <summary>
		/// Static polling timer, created by Init with a 1000 ms interval and released by Uninit.
		/// </summary>
		private static System.Timers.Timer _timer;

		public static void Init()
		{
			_timer = new System.Timers.Timer(1000);
			_timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);
			_timer.Start();
		}

		static void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Skips this tick while an earlier scan is still running, so a slow scan does not get
			// a second one on top of it. The flag is checked and set under a lock, as ticks can
			// run on two pool threads at once.
			lock (typeof(IPodDevice))
			{
				if (_detecting)
				{
					return;
				}
				_detecting = true;
			}
			DetectDevice();
		}

		/// <summary>
		/// Stops, disposes and clears the timer, so calling it again, or before Init, does nothing.
		/// </summary>
		public static void Uninit()
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer.Dispose();
				_timer = null;
			}
		}

		/// <summary>
		/// Can also be called directly. It sets _detecting itself so that ticks skip while it runs,
		/// and it clears the flag in finally even when a scan throws.
		/// </summary>
		public static void DetectDevice()
		{
			_detecting = true;
			try
			{
				List<FlashDiskInfo> list = Utility.GetFlashDisks();
				foreach (FlashDiskInfo info in list)
				{
					// Mount points already known are skipped, so each drive is announced once
					// while it stays attached. iPod_Control is checked before iTunes_Control.
					if (!Device.IsMountPointExists(info.Root))
					{
						if (Directory.Exists(Path.Combine(info.Root, "iPod_Control\\iTunes")))
						{
							OnDeviceConnected(new IPodDevice(info, "iPod_Control"));
						}
						else if (Directory.Exists(Path.Combine(info.Root, "iTunes_Control\\iTunes")))
						{
							OnDeviceConnected(new IPodDevice(info, "iTunes_Control"));
						}
					}
				}
				// Walks backwards so that indexes stay valid if entries leave the list during the
				// loop. Only IPodDevice entries are checked against the current disk list.
				for (int i = Devices.Count - 1; i >= 0; i--)
				{
					if (Devices[i] is IPodDevice && !IsDriveExists(list, Devices[i].MountPoint))
					{
						OnDeviceDisconnected(Devices[i]);
					}
				}
			}
			finally
			{
				_detecting = false;
			}
		}

		/// <summary>
		/// Compares roots ignoring case in the current culture. An empty disk list gives false.
		/// </summary>
		public static bool IsDriveExists(List<FlashDiskInfo> disks, string drive)
		{
			foreach (FlashDiskInfo disk in disks)
			{
				if (disk.Root.Equals(drive, StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The control path is mount point, control directory and a separator, so E:\ and
		/// iPod_Control give E:\iPod_Control\. The sizes are taken once here and are not refreshed.
		/// </summary>
		public IPodDevice(FlashDiskInfo disk, string controlDir)
		{
			_mountPoint = disk.Root;
			_controlPath = string.Format("{0}{1}{2}", MountPoint, controlDir, DirectorySeparatorChar);
			_photosSupported = true;
			_totalSize = (long)disk.Size;
			_totalFreeSpace = (long)disk.FreeSpace;
		}

		public override string ToString()
		{
			// Drops backslashes from the mount point, so E:\ shows as E:.
			return base.ToString() + "(" + _mountPoint.Replace("\\", "") + ")";
		}

		#region Adapter APIs
		public override bool FileExists(string path)
		{
			return File.Exists(path);
		}

		public override Stream OpenRead(string path)
		{
			// Opens the file for shared reading with an 8-byte buffer and asynchronous I/O.
			return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 8, FileOptions.Asynchronous);
		}

		public override Stream OpenWrite(string path)
		{
			return File.OpenWrite(path);
		}

		public override void DeleteFile(string path)
		{
			File.Delete(path);
		}

		public override void CreateDirectory(string path)
		{
			Directory.CreateDirectory(path);
		}

		public override void CreateFile(string path)
		{
			using (File.Create(path)) { }
		}

		/// <summary>
		/// Sets the copy's attributes to Normal, which clears flags such as read-only carried over
		/// from the source.
		/// </summary>
		public override void CopyOut(string src, string dest, bool overwrite)
		{
			File.Copy(src, dest, overwrite);
			File.SetAttributes(dest, FileAttributes.Normal);
		}

		/// <summary>
		/// Copies in 1 MB chunks and reports progress scaled into the given range: begin 20, end 60
		/// and half the file copied give 20 + 0.5 × 40 = 40. An end not above begin turns reporting
		/// off. A false from the callback stops the copy at once and returns false, leaving a
		/// partial destination file. DoEvents lets the window process messages between chunks.
		/// </summary>
		public override bool Export(string src, string dest, bool overwrite, double beginPercent, double endPercent, object obj)
		{
			double percent = endPercent - beginPercent;
			// Without overwrite an existing destination is kept and the copy throws.
			using (Stream input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 8, FileOptions.Asynchronous))
			using (Stream output = new FileStream(dest, overwrite ? FileMode.Create : FileMode.CreateNew))
			{
				byte[] buffer = new byte[1024 * 1024];
				long offset = 0;
				int read = 0;
				while (offset < input.Length)
				{
					read = input.Read(buffer, 0, buffer.Length);
					if (read == 0)
					{
						break;
					}
					output.Write(buffer, 0, read);
					offset += read;
					if (percent > 0)
					{
						if (!OnExportProgress(obj, beginPercent + (double)offset / input.Length * percent))
						{
							return false;
						}
					}
					Application.DoEvents();
				}
			}
			return true;
		}

		public override void CopyIn(string src, string dest, bool overwrite)
		{
			File.Copy(src, dest, overwrite);
		}

		/// <summary>
		/// Same chunked copy and progress scaling as Export, but reported through OnImportProgress.
		/// </summary>
		public override bool Import(string src, string dest, bool overwrite, double beginPercent, double endPercent, object obj)
		{
			double percent = endPercent - beginPercent;
			using (Stream input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 8, FileOptions.Asynchronous))
			using (Stream output = new FileStream(dest, overwrite ? FileMode.Create : FileMode.CreateNew))
			{
				byte[] buffer = new byte[1024 * 1024];
				long offset = 0;
				int read = 0;
				while (offset < input.Length)
				{
					read = input.Read(buffer, 0, buffer.Length);
					if (read == 0)
					{
						break;
					}
					output.Write(buffer, 0, read);
					offset += read;
					if (percent > 0)
					{
						if (!OnImportProgress(obj, beginPercent + (double)offset / input.Length * percent))
						{
							return false;
						}						
					}
					Application.DoEvents();
				}
			}
			return true;
		}

		public override void CopyInner(string src, string dest, bool overwrite)
		{
			File.Copy(src, dest, overwrite);
		}

		public override char DirectorySeparatorChar
		{
			get { return System.IO.Path.DirectorySeparatorChar; }
		}

		public override string CombinePath(string path1, string path2)
		{
			return Path.Combine(path1, path2);			
		}

		/// <summary>
		/// Uses the fully qualified System.IO.FileInfo, because the unqualified FileInfo in this
		/// class is a different type with FullPath, Size and Type. Length throws when the file does
		/// not exist.
		/// </summary>
		public override ulong GetFileSize(string path)
		{
			System.IO.FileInfo info = new System.IO.FileInfo(path);
			return (ulong)info.Length;
		}

		/// <summary>
		/// Folders are checked first and get no size. A path that is neither a folder nor a file
		/// gives null.
		/// </summary>
		public override FileInfo GetFileInfo(string path)
		{
			if (Directory.Exists(path))
			{
				FileInfo file = new FileInfo();
				file.FullPath = path;
				file.Type = FileType.Folder;
				return file;
			}
			else if (File.Exists(path))
			{
				FileInfo file = new FileInfo();
				file.FullPath = path;
				file.Size = GetFileSize(path);
				file.Type = FileType.File;
				return file;
			}
			return null;
		}

		public override string[] GetDirectories(string path)
		{
			return Directory.GetDirectories(path);
		}

		public override string[] GetFiles(string path)
		{
			return Directory.GetFiles(path);
		}

		/// <summary>
		/// Sets each entry's Name to its last path component. Entries keep the order the file
		/// system returns them in.
		/// </summary>
		public override List<FileInfo> GetFileInfos(string path)
		{
			List<FileInfo> list = new List<FileInfo>();
			foreach (string entry in Directory.GetFileSystemEntries(path))
			{
				FileInfo fi = GetFileInfo(entry);
				fi.Name = Path.GetFileName(entry);
				list.Add(fi);
			}
			return list;
		}

		public override void DeleteDirectory(string path)
		{
			Directory.Delete(path);
		}

		public override void DeleteDirectory(string path, bool recursive)
		{
			Directory.Delete(path, recursive);
		}

		/// <summary>
		/// Does nothing, and raises no error, when the source is missing or the target already
		/// exists.
		/// </summary>
		public override void RenameFile(string path1, string path2)
		{
			if (File.Exists(path1) && !File.Exists(path2))
			{
				File.Move(path1, path2);
			}
		}

		/// <summary>
		/// Does nothing, and raises no error, when the source folder is missing or the target
		/// folder already exists.
		/// </summary>
		public override void RenameDirectory(string path1, string path2)
		{
			if (Directory.Exists(path1) && !Directory.Exists(path2))
			{
				Directory.Move(path1, path2);
			}
		}
		#endregion Adapter APIs

		#region Others

		public override bool IsSupportCameraRoll()
		{
			return false;
		}

		/// <summary>
		/// Advanced mode returns the drive root. Any other mode returns the named subfolder,
		/// creating it first if it is missing.
		/// </summary>
		public override string GetRootPath(DiskMode mode, string dir)
		{
			if (mode == DiskMode.Advanced)
				return _mountPoint;

			string path = Path.Combine(_mountPoint, dir);
			if (!Directory.Exists(path))
				CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Taking a snapshot does nothing, and both snapshot checks below always return false.
		/// </summary>
		public override void TakeSnapshot(string parentDir, string snapshotName, bool includeContacts, bool includeMessages)
		{

		}

		public override bool IsSnapshotExists(string parentDir, string snapshotName)
		{
			return false;
		}

		public override bool HasSnapshot(string parentDir)
		{
			return false;
		}
		#endregion Others

		/// <summary>
		/// Scan-in-progress flag shared by the timer tick and DetectDevice. The tick checks and
		/// sets it under a lock, and DetectDevice clears it when the scan ends.
		/// </summary>
		static bool _detecting = false;
	}
}
