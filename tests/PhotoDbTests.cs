using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using IPod;
using IPod.iPodSupport;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A player folder holding Photos/Photo Database written byte by byte, two .ithmb files and
    /// one full-size file. Photo 100 (album Holiday): a 16x16 green BGR32 thumbnail (1064, listed
    /// first) and an 8x8 red JPEG one (1081). Photo 101 (no album): an 8x8 blue BGR32 thumbnail
    /// and a 16x16 yellow JPEG one. Photo 102 (album Holiday): a full-size file and a 16x16 red
    /// BGR32 thumbnail. The master album Library lists all three. (Mono's libgdiplus cannot lock
    /// or save 16-bit bitmaps, so IThmb's RGB565/RGB555 formats do not decode there.)
    /// </summary>
    public class PhotoDbTests : IDisposable
    {
        private static readonly byte[] FullSize = Encoding.ASCII.GetBytes("full size picture");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "photodb-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        private readonly string _out;

        public PhotoDbTests()
        {
            _out = Path.Combine(_root, "out");
            Directory.CreateDirectory(Path.Combine(_root, "Photos", "Thumbs"));
            Directory.CreateDirectory(Path.Combine(_root, "Photos", "Full Resolution"));
            Directory.CreateDirectory(_out);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private Device NewDevice(bool withDatabase)
        {
            if (withDatabase)
            {
                byte[] red = Jpeg(8, Color.Red), yellow = Jpeg(16, Color.Yellow);
                byte[] images = List("mhli",
                    Rec("mhii", 0x98, Cat(Thumb(1064, 0, 1024, 16), Thumb(1081, 0, red.Length, 8)), 2, 100),
                    Rec("mhii", 0x98, Cat(Thumb(1064, 2048, 256, 8), Thumb(1081, red.Length, yellow.Length, 16)), 2, 101),
                    Rec("mhii", 0x98, Cat(Thumb(1064, 1024, 1024, 16),
                        Rec("mhod", 24, Rec("mhni", 0x4c, Str(3, ":Full Resolution:IMG_0001.jpg"), 1, 1), 5)), 2, 102));
                byte[] albums = List("mhla", Album(1, "Library", 100, 101, 102), Album(2, "Holiday", 100, 102));
                Write("Photo Database", Rec("mhfd", 0x84, Cat(Rec("mhsd", 0x60, images, 1), Rec("mhsd", 0x60, albums, 2),
                    Rec("mhsd", 0x60, List("mhlf"), 3)), 0, 2, 3));
                Write("Thumbs/F1064_1.ithmb", Cat(Pixels(256, 0x00FF00), Pixels(256, 0xFF0000), Pixels(64, 0x0000FF)));
                Write("Thumbs/F1081_1.ithmb", Cat(red, yellow));
                Write("Full Resolution/IMG_0001.jpg", FullSize);
            }
            return new IPodDevice(new FlashDiskInfo { Root = _root }, "iPod_Control");
        }

        private void Write(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(_root, "Photos", name), data);
        }

        // A record: its name, header size, total size at 8, then the values from offset 12.
        private static byte[] Rec(string name, int header, byte[] body, params int[] values)
        {
            byte[] b = new byte[header + body.Length];
            Encoding.ASCII.GetBytes(name).CopyTo(b, 0);
            BitConverter.GetBytes(header).CopyTo(b, 4);
            BitConverter.GetBytes(b.Length).CopyTo(b, 8);
            for (int i = 0; i < values.Length; i++)
            {
                BitConverter.GetBytes(values[i]).CopyTo(b, 12 + 4 * i);
            }
            body.CopyTo(b, header);
            return b;
        }

        // A list record counts its children at 8.
        private static byte[] List(string name, params byte[][] items)
        {
            byte[] b = Rec(name, 0x5c, Cat(items));
            BitConverter.GetBytes(items.Length).CopyTo(b, 8);
            return b;
        }

        private static byte[] Cat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        // A UTF-16 string mhod: byte length, encoding 2, a spare int, the text.
        private static byte[] Str(int type, string s)
        {
            byte[] text = Encoding.Unicode.GetBytes(s);
            return Rec("mhod", 24, Cat(BitConverter.GetBytes(text.Length), BitConverter.GetBytes(2), new byte[4], text), type);
        }

        // A thumbnail mhod around an mhni: correlation id, offset, size, then height and width.
        private static byte[] Thumb(int correlationId, int offset, int size, int side)
        {
            return Rec("mhod", 24, Rec("mhni", 0x4c, Str(3, ":Thumbs:F" + correlationId + "_1.ithmb"),
                1, correlationId, offset, size, 0, side | (side << 16)), 2);
        }

        private static byte[] Album(int id, string name, params int[] photos)
        {
            return Rec("mhba", 0x94, Cat(Str(1, name), Cat(photos.Select(p => Rec("mhia", 0x28, new byte[0], 0, p)).ToArray())),
                1, photos.Length, id);
        }

        // BGR32 pixels, as IThmb reads format 1064.
        private static byte[] Pixels(int count, int rgb)
        {
            return Cat(Enumerable.Repeat(BitConverter.GetBytes(rgb), count).ToArray());
        }

        private static byte[] Jpeg(int side, Color color)
        {
            using (Bitmap bmp = new Bitmap(side, side))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(color);
                }
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private static PhotoBase Photo(PhotoDatabaseBase db, long id)
        {
            return db.Photos.Single(p => p.Id == id);
        }

        private static void AssertColor(Image image, int side, int r, int g, int b)
        {
            using (Bitmap bmp = new Bitmap(image))
            {
                Assert.Equal(new Size(side, side), bmp.Size);
                Color c = bmp.GetPixel(side / 2, side / 2);
                Assert.True(Math.Abs(c.R - r) < 24 && Math.Abs(c.G - g) < 24 && Math.Abs(c.B - b) < 24, c.ToString());
            }
        }

        private static void AssertJpeg(string path, int r, int g, int b)
        {
            using (Image image = Image.FromFile(path))
            {
                AssertColor(image, 16, r, g, b);
            }
        }

        [Fact]
        public void PhotoDatabaseReadsPhotosAlbumsAndMasterAlbum()
        {
            PhotoDatabaseBase db = NewDevice(true).PhotoDatabase;

            Assert.Equal(new long[] { 100, 101, 102 }, db.Photos.Select(p => p.Id).OrderBy(id => id));
            // The master album holds every photo and is kept out of Albums.
            Assert.Equal("Library", db.MasterAlbum.Name);
            Assert.Equal(new long[] { 100, 101, 102 }, db.MasterAlbum.Photos.Select(p => p.Id));
            AlbumBase holiday = Assert.Single(db.Albums);
            Assert.Equal("Holiday", holiday.Name);
            Assert.Equal(new long[] { 100, 102 }, holiday.Photos.Select(p => p.Id));
            Assert.Same(holiday, Photo(db, 100).Album);
            Assert.Null(Photo(db, 101).Album);
            Assert.Equal(Path.Combine(_root, "Photos", "Full Resolution", "IMG_0001.jpg"), Photo(db, 102).FullSizeFile);
            Assert.Null(Photo(db, 100).FullSizeFile);
        }

        [Fact]
        public void ExportAlbumsCopiesFullSizeFileOrWritesLargestThumbnail()
        {
            PhotoDatabaseBase db = NewDevice(true).PhotoDatabase;
            List<double> percents = new List<double>();
            db.ExportProgress += (s, e) => percents.Add(e.Percent);
            ExportResult result = new ExportResult();

            Assert.True(db.ExportAlbums(_out, db.Albums, -1, result));

            Assert.Equal(2, result.Photos);
            Assert.Equal(new double[] { 0, 0.5 }, percents);
            // The largest thumbnail, although listed first: 16x16 green.
            AssertJpeg(Path.Combine(_out, "Holiday", "100.jpg"), 0, 255, 0);
            // With the full-size file present the thumbnail is not used.
            Assert.Equal(FullSize, File.ReadAllBytes(Path.Combine(_out, "Holiday", "IMG_0001.jpg")));
            Assert.False(File.Exists(Path.Combine(_out, "Holiday", "102.jpg")));
        }

        [Fact]
        public void ExportPhotosPutsAlbumPhotosInTheirAlbumFolder()
        {
            PhotoDatabaseBase db = NewDevice(true).PhotoDatabase;
            List<string> proposed = new List<string>();
            db.CheckFilePath += (s, e) =>
            {
                proposed.Add(e.FilePath);
                e.FilePath = e.FilePath.Replace("101.jpg", "yellow.jpg");
            };
            ExportResult result = new ExportResult();

            Assert.True(db.ExportPhotos(_out, db.Photos, -1, result));

            Assert.Equal(3, result.Photos);
            Assert.Equal(new[] { Path.Combine(_out, "Holiday", "100.jpg"), Path.Combine(_out, "101.jpg"),
                Path.Combine(_out, "Holiday", "IMG_0001.jpg") }, proposed);
            AssertJpeg(Path.Combine(_out, "Holiday", "100.jpg"), 0, 255, 0);
            // A JPEG thumbnail after another one in its file.
            AssertJpeg(Path.Combine(_out, "yellow.jpg"), 255, 255, 0);
            Assert.Equal(FullSize, File.ReadAllBytes(Path.Combine(_out, "Holiday", "IMG_0001.jpg")));
        }

        [Fact]
        public void LoadSmallPhotosUsesTheSmallestThumbnail()
        {
            PhotoDatabaseBase db = NewDevice(true).PhotoDatabase;
            PhotoBase p100 = Photo(db, 100);
            PhotoBase p101 = Photo(db, 101);

            db.LoadSmallPhotos(p100);
            db.LoadSmallPhotos(p101);

            Assert.True(p100.Loaded && p101.Loaded);
            AssertColor(p100.SmallPhoto, 8, 255, 0, 0);
            AssertColor(p101.SmallPhoto, 8, 0, 0, 255);
        }

        [Fact]
        public void ThumbnailExportSkipsAClearedPathAndStopsWhenCancelled()
        {
            PhotoDatabaseBase db = NewDevice(true).PhotoDatabase;
            db.CheckFilePath += (s, e) =>
            {
                if (e.FilePath.EndsWith("100.jpg")) e.FilePath = "";
                if (e.FilePath.EndsWith("101.jpg")) e.Continue = false;
            };
            ExportResult result = new ExportResult();

            // A cleared path skips photo 100 uncounted; the export goes on to photo 102.
            Assert.True(db.ExportAlbums(_out, db.Albums, -1, result));
            Assert.Equal(1, result.Photos);
            Assert.False(File.Exists(Path.Combine(_out, "Holiday", "100.jpg")));

            // Cancelling at photo 101 stops the export before photo 102.
            result = new ExportResult();
            Assert.False(db.ExportPhotos(_out, new List<PhotoBase> { Photo(db, 101), Photo(db, 102) }, -1, result));
            Assert.Equal(0, result.Photos);
            Assert.False(File.Exists(Path.Combine(_out, "101.jpg")));
        }

        [Fact]
        public void NoFileOrCreateFreshGivesAnEmptyDatabase()
        {
            Device fresh = NewDevice(true);
            fresh.LoadPhotoDatabase(true);
            foreach (PhotoDatabaseBase db in new[] { fresh.PhotoDatabase, new IPodDevice(new FlashDiskInfo { Root = _out + Path.DirectorySeparatorChar }, "iPod_Control").PhotoDatabase })
            {
                Assert.Empty(db.Photos);
                Assert.Empty(db.Albums);
                Assert.Null(db.MasterAlbum);
            }
        }
    }
}
