using System;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using IPod;
using IPod.iPodSupport;

namespace Tests
{
    /// <summary>
    /// A folder on this machine that stands in for a device's disk, and the files tests put on it.
    /// </summary>
    public class PlayerFolder : IDisposable
    {
        public readonly string Root;

        public PlayerFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "player-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Root);
        }

        public IPodDevice Player(string controlDir)
        {
            Directory.CreateDirectory(Root + controlDir + "/iTunes");
            return new IPodDevice(new FlashDiskInfo { Root = Root, Size = 1000, FreeSpace = 500 }, controlDir);
        }

        public string File(string path, string text)
        {
            string full = Root + path;
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }

        public string Jpeg(string path, Color color, int width = 40, int height = 30)
        {
            string full = Root + path;
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            using (Bitmap bmp = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
                bmp.Save(full, ImageFormat.Jpeg);
            }
            return full;
        }

        /// <summary>
        /// Runs SQL statements on a SQLite file; @p0, @p1... take the values in order.
        /// </summary>
        public static void Sql(string dbPath, string sql, params object[] values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", dbPath)))
            {
                conn.Open();
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Seconds since 2001-01-01 UTC, as the device databases count.
        /// </summary>
        public static double Timestamp(DateTime utc)
        {
            return (utc - new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// One RGB555 thumbnail of a single colour, as 166x166.ithmb stores it (rows of 168
        /// pixels, then a 28-byte footer), written at the given index.
        /// </summary>
        public void Ithmb166(string path, long index, Color color)
        {
            string full = Root + path;
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            ushort pixel = (ushort)(((color.R >> 3) << 10) | ((color.G >> 3) << 5) | (color.B >> 3));
            byte[] thumb = new byte[168 * 166 * 2 + 28];
            for (int i = 0; i < 168 * 166; i++)
            {
                thumb[i * 2] = (byte)pixel;
                thumb[i * 2 + 1] = (byte)(pixel >> 8);
            }
            using (FileStream fs = new FileStream(full, FileMode.OpenOrCreate))
            {
                fs.Seek(index * thumb.Length, SeekOrigin.Begin);
                fs.Write(thumb, 0, thumb.Length);
            }
        }

        public static bool Near(Color a, Color b)
        {
            return Math.Abs(a.R - b.R) < 40 && Math.Abs(a.G - b.G) < 40 && Math.Abs(a.B - b.B) < 40;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
