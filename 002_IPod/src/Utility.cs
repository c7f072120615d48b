using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IPod
{
    public static class Utility
    {
        /// <summary>
        /// The removable drives that are ready.
        /// </summary>
        public static List<FlashDiskInfo> GetFlashDisks()
        {
            List<FlashDiskInfo> list = new List<FlashDiskInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable && drive.IsReady)
                {
                    FlashDiskInfo info = new FlashDiskInfo();
                    info.Root = drive.RootDirectory.FullName;
                    info.Size = (ulong)drive.TotalSize;
                    info.FreeSpace = (ulong)drive.AvailableFreeSpace;
                    list.Add(info);
                }
            }
            return list;
        }

        /// <summary>
        /// The device databases count seconds since 2001-01-01 UTC; the result is local time.
        /// </summary>
        public static DateTime SqliteTimestampToDateTime(double timestamp)
        {
            return new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timestamp).ToLocalTime();
        }

        /// <summary>
        /// Copies a local SQLite file with its -shm and -wal companions when they exist.
        /// </summary>
        public static void CopySqlite(string src, string dest, bool overwrite)
        {
            File.Copy(src, dest, overwrite);
            if (File.Exists(src + "-shm"))
            {
                File.Copy(src + "-shm", dest + "-shm", overwrite);
            }
            if (File.Exists(src + "-wal"))
            {
                File.Copy(src + "-wal", dest + "-wal", overwrite);
            }
        }

        public static Bitmap GetBitmap(byte[] data)
        {
            // The stream stays open: a bitmap reads from it for as long as it lives.
            return new Bitmap(new MemoryStream(data));
        }

        /// <summary>
        /// The image as JPEG bytes.
        /// </summary>
        public static byte[] GetData(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A new folder name for a backup of the device, unique by its time.
        /// </summary>
        public static string GetBackupName(Device device)
        {
            return DateTime.Now.ToString("yyyyMMddHHmmssfff");
        }
    }
}
