/*
 * Writes an iPod photo database byte by byte out of nested records, together with raw-pixel .ithmb
 * files and one full-size file, in a PlayerFolder, and reads it back through Device.PhotoDatabase.
 * NewDevice writes everything on each call and returns the device; the record builders nest, so a
 * record's body is the concatenation of its children built first. The tests then check which
 * photos and albums are read, which thumbnail each export or small-photo load picks, how
 * CheckFilePath renames, skips or cancels, and that a missing or freshly created database comes
 * out empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using IPod;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A player folder holding Photos/Photo Database written byte by byte, four .ithmb files and
    /// one full-size file. Photo 100 (album Holiday): RGB565 thumbnails, 16x16 green (1024,
    /// listed first) and 8x8 red (1023). Photo 101 (no album): RGB555 thumbnails, 8x8 blue
    /// (3008) and 16x16 yellow (3009, at offset 64). Photo 102 (album Holiday): a full-size file
    /// and a 16x16 red thumbnail (1024, offset 512). The master album Library lists all three.
    /// </summary>
    public class PhotoDbTests : IDisposable
    {
        /// <summary>
        /// Exports of photo 102 are compared against these exact bytes, which shows the file was
        /// copied and not re-encoded.
        /// </summary>
        private static readonly byte[] FullSize = Encoding.ASCII.GetBytes("full size picture");
        private readonly PlayerFolder _folder = new PlayerFolder();
        private readonly string _out;

        public PhotoDbTests()
        {
            // Plain concatenation: relies on Root ending with a separator, and puts the output
            // folder inside the player folder next to Photos.
            _out = _folder.Root + "out";
            Directory.CreateDirectory(_out);
        }

        public void Dispose()
        {
            _folder.Dispose();
        }

        private Device NewDevice()
        {
            // The last value of each mhii is the photo id read back as Id; photo 102's second
            // child is an mhod of type 5 whose colon-separated path names the full-size file under
            // Photos.
            byte[] images = List("mhli",
                Rec("mhii", 0x98, Cat(Thumb(1024, 0, 16), Thumb(1023, 0, 8)), 2, 100),
                Rec("mhii", 0x98, Cat(Thumb(3008, 0, 8), Thumb(3009, 64, 16)), 2, 101),
                Rec("mhii", 0x98, Cat(Thumb(1024, 512, 16),
                    Rec("mhod", 24, Rec("mhni", 0x4c, Str(3, ":Full Resolution:IMG_0001.jpg"), 1, 1), 5)), 2, 102));
            // The first album lists all three photos and is read as MasterAlbum; only the second
            // appears in Albums.
            byte[] albums = List("mhla", Album(1, "Library", 100, 101, 102), Album(2, "Holiday", 100, 102));
            // The three mhsd sections, numbered 1 to 3, hold the image list, the album list and an
            // empty mhlf list.
            Write("Photo Database", Rec("mhfd", 0x84, Cat(Rec("mhsd", 0x60, images, 1), Rec("mhsd", 0x60, albums, 2),
                Rec("mhsd", 0x60, List("mhlf"), 3)), 0, 2, 3));
            // Each 16x16 RGB565 image is 256 pixels × 2 bytes = 512 bytes, so the second, red
            // image starts at offset 512, where photo 102's thumbnail points.
            Write("Thumbs/F1024_1.ithmb", Cat(Pixels(256, 0x07E0), Pixels(256, 0xF800)));
            Write("Thumbs/F1023_1.ithmb", Pixels(64, 0xF800));
            Write("Thumbs/F3008_1.ithmb", Pixels(64, 0x001F));
            // 64 zero bytes come first, matching the offset given for thumbnail 3009.
            Write("Thumbs/F3009_1.ithmb", Cat(new byte[64], Pixels(256, 0x7FE0)));
            Write("Full Resolution/IMG_0001.jpg", FullSize);
            return _folder.Player("iPod_Control");
        }

        private void Write(string name, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_folder.Root + "Photos/" + name));
            File.WriteAllBytes(_folder.Root + "Photos/" + name, data);
        }

        // A record: its name, header size, total size at 8, then the values from offset 12.
        private static byte[] Rec(string name, int header, byte[] body, params int[] values)
        {
            byte[] b = new byte[header + body.Length];
            Encoding.ASCII.GetBytes(name).CopyTo(b, 0);
            BitConverter.GetBytes(header).CopyTo(b, 4);
            // The total size at 8 covers header and body; values are 4 bytes each from 12 in
            // BitConverter's machine order and must fit inside the header.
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
            // Overwriting offset 8 means a list record holds its child count there instead of its
            // total size.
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
            // Encoding.Unicode is UTF-16 little-endian, so the byte length is twice the character
            // count.
            byte[] text = Encoding.Unicode.GetBytes(s);
            return Rec("mhod", 24, Cat(BitConverter.GetBytes(text.Length), BitConverter.GetBytes(2), new byte[4], text), type);
        }

        // A thumbnail mhod around an mhni: correlation id, offset, size, then height and width.
        private static byte[] Thumb(int correlationId, int offset, int side)
        {
            // The ithmb path names the file NewDevice writes. Thumb(3009, 64, 16) stores offset
            // 64, size 16 × 16 × 2 = 512, and 16 | 16 << 16, the two sides packed into the low and
            // high 16 bits.
            return Rec("mhod", 24, Rec("mhni", 0x4c, Str(3, ":Thumbs:F" + correlationId + "_1.ithmb"),
                1, correlationId, offset, side * side * 2, 0, side | (side << 16)), 2);
        }

        private static byte[] Album(int id, string name, params int[] photos)
        {
            // One mhia per photo, with the photo id as its second value at offset 16; the album
            // record also carries the photo count and the album id.
            return Rec("mhba", 0x94, Cat(Str(1, name), Cat(photos.Select(p => Rec("mhia", 0x28, new byte[0], 0, p)).ToArray())),
                1, photos.Length, id);
        }

        private static byte[] Pixels(int count, ushort pixel)
        {
            return Cat(Enumerable.Repeat(BitConverter.GetBytes(pixel), count).ToArray());
        }

        private static PhotoBase Photo(PhotoDatabaseBase db, long id)
        {
            return db.Photos.Single(p => p.Id == id);
        }

        private static void AssertColor(Image image, int side, Color color)
        {
            using (Bitmap bmp = new Bitmap(image))
            {
                Assert.Equal(new Size(side, side), bmp.Size);
                // Only the size and the centre pixel are checked, and Near allows some difference
                // in colour, which the lossy JPEG exports need.
                Assert.True(PlayerFolder.Near(color, bmp.GetPixel(side / 2, side / 2)), bmp.GetPixel(side / 2, side / 2).ToString());
            }
        }

        private static void AssertJpeg(string path, Color color)
        {
            using (Image image = Image.FromFile(path))
            {
                // Exported thumbnails are expected at 16x16, the larger size on hand.
                AssertColor(image, 16, color);
            }
        }

        [Fact]
        public void PhotoDatabaseReadsPhotosAlbumsAndMasterAlbum()
        {
            PhotoDatabaseBase db = NewDevice().PhotoDatabase;

            // Sorted, because the test does not depend on the order Photos returns.
            Assert.Equal(new long[] { 100, 101, 102 }, db.Photos.Select(p => p.Id).OrderBy(id => id));
            // The master album holds every photo and is kept out of Albums.
            Assert.Equal("Library", db.MasterAlbum.Name);
            Assert.Equal(new long[] { 100, 101, 102 }, db.MasterAlbum.Photos.Select(p => p.Id));
            AlbumBase holiday = Assert.Single(db.Albums);
            Assert.Equal("Holiday", holiday.Name);
            Assert.Equal(new long[] { 100, 102 }, holiday.Photos.Select(p => p.Id));
            Assert.Same(holiday, Photo(db, 100).Album);
            // Photo 101 is only in the master album, which does not count as its Album.
            Assert.Null(Photo(db, 101).Album);
            Assert.Equal(Path.Combine(_folder.Root + "Photos", "Full Resolution", "IMG_0001.jpg"), Photo(db, 102).FullSizeFile);
            // A photo without a full-size file has a null FullSizeFile.
            Assert.Null(Photo(db, 100).FullSizeFile);
        }

        [Fact]
        public void ExportAlbumsCopiesFullSizeFileOrWritesLargestThumbnail()
        {
            PhotoDatabaseBase db = NewDevice().PhotoDatabase;
            List<double> percents = new List<double>();
            db.ExportProgress += (s, e) => percents.Add(e.Percent);
            ExportResult result = new ExportResult();

            Assert.True(db.ExportAlbums(_out, db.Albums, -1, result));

            Assert.Equal(2, result.Photos);
            // Holiday has two photos, and each is reported before it is exported, as 0/2 and 1/2.
            Assert.Equal(new double[] { 0, 0.5 }, percents);
            // The largest thumbnail, although listed first: 16x16 green.
            AssertJpeg(Path.Combine(_out, "Holiday", "100.jpg"), Color.Lime);
            // With the full-size file present the thumbnail is not used.
            Assert.Equal(FullSize, File.ReadAllBytes(Path.Combine(_out, "Holiday", "IMG_0001.jpg")));
            // Photo 102 has a full-size file, so no thumbnail named after its id is written.
            Assert.False(File.Exists(Path.Combine(_out, "Holiday", "102.jpg")));
        }

        [Fact]
        public void ExportPhotosPutsAlbumPhotosInTheirAlbumFolder()
        {
            PhotoDatabaseBase db = NewDevice().PhotoDatabase;
            List<string> proposed = new List<string>();
            db.CheckFilePath += (s, e) =>
            {
                proposed.Add(e.FilePath);
                // The handler sees each proposed path and may replace it; the export writes to the
                // path it leaves.
                e.FilePath = e.FilePath.Replace("101.jpg", "yellow.jpg");
            };
            ExportResult result = new ExportResult();

            Assert.True(db.ExportPhotos(_out, db.Photos, -1, result));

            Assert.Equal(3, result.Photos);
            Assert.Equal(new[] { Path.Combine(_out, "Holiday", "100.jpg"), Path.Combine(_out, "101.jpg"),
                Path.Combine(_out, "Holiday", "IMG_0001.jpg") }, proposed);
            AssertJpeg(Path.Combine(_out, "Holiday", "100.jpg"), Color.Lime);
            // RGB555 at offset 64 of its file.
            AssertJpeg(Path.Combine(_out, "yellow.jpg"), Color.Yellow);
            Assert.Equal(FullSize, File.ReadAllBytes(Path.Combine(_out, "Holiday", "IMG_0001.jpg")));
        }

        [Fact]
        public void LoadSmallPhotosUsesTheSmallestThumbnail()
        {
            PhotoDatabaseBase db = NewDevice().PhotoDatabase;
            PhotoBase p100 = Photo(db, 100);
            PhotoBase p101 = Photo(db, 101);

            // Loading picks the smallest thumbnail, 8x8 for both photos, even though photo 100's
            // 16x16 one comes first.
            db.LoadSmallPhotos(p100);
            db.LoadSmallPhotos(p101);

            Assert.True(p100.Loaded && p101.Loaded);
            AssertColor(p100.SmallPhoto, 8, Color.Red);
            AssertColor(p101.SmallPhoto, 8, Color.Blue);
        }

        [Fact]
        public void ThumbnailExportSkipsAClearedPathAndStopsWhenCancelled()
        {
            PhotoDatabaseBase db = NewDevice().PhotoDatabase;
            db.CheckFilePath += (s, e) =>
            {
                if (e.FilePath.EndsWith("100.jpg")) e.FilePath = "";
                // Setting Continue to false cancels the export at this photo.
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
            // The export stops at photo 101, so nothing is written or counted, and 102 is never
            // reached.
            Assert.Equal(0, result.Photos);
            Assert.False(File.Exists(Path.Combine(_out, "101.jpg")));
        }

        [Fact]
        public void NoFileOrCreateFreshGivesAnEmptyDatabase()
        {
            Device fresh = NewDevice();
            // Creating a fresh database ignores the Photo Database already written in the folder.
            fresh.LoadPhotoDatabase(true);
            using (PlayerFolder empty = new PlayerFolder())
            {
                // The second database comes from a player folder that has no Photos folder at all.
                foreach (PhotoDatabaseBase db in new[] { fresh.PhotoDatabase, empty.Player("iPod_Control").PhotoDatabase })
                {
                    Assert.Empty(db.Photos);
                    Assert.Empty(db.Albums);
                    Assert.Null(db.MasterAlbum);
                }
            }
        }
    }
}
