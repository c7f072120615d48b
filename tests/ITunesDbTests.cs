/*
 * Builds iTunesDB files in memory from nested records and writes them to the player folder that
 * each test instance sets up. Rec writes one record header with its children, and Str, Track,
 * Playlist and Database stack those records into a whole database. Each test writes the bytes,
 * opens a new device on the folder and checks it with Describe or raw byte searches. The tests
 * cover reading, categories and export, save round trips, records kept unchanged across a save,
 * and rejection of lengths that run past the record or the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IPod;
using IPod.iPodSupport;
using Xunit;

namespace Tests
{
    // A player folder whose iPod_Control/iTunes/iTunesDB the tests write byte by byte (little-endian).
    public class ITunesDbTests : IDisposable
    {
        /// <summary>
        /// The é makes the UTF-8 form of this URL differ from its Latin-1 form, and the UTF-16 form
        /// differs from both.
        /// </summary>
        const string Url = "http://example.org/épisode.mp3";
        /// <summary>
        /// Type 32 with eight payload bytes; after a save the test looks for these exact bytes.
        /// </summary>
        static readonly byte[] UnknownMhod = Rec("mhod", 24, null, new[] { 12, 32 }, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
        static readonly byte[] SmartMhod = Rec("mhod", 24, null, new[] { 12, 50 }, new byte[] { 9, 8, 7, 6 });
        /// <summary>
        /// A type-4 dataset holding an album list with a count of 1 and one item; after a save it
        /// must appear byte for byte.
        /// </summary>
        static readonly byte[] AlbumList = Rec("mhsd", 96, null, new[] { 12, 4 }, Rec("mhla", 92, 1, new int[0], Rec("mhia", 88, null, new[] { 16, 7 })));

        readonly PlayerFolder _folder = new PlayerFolder();

        string DbPath { get { return _folder.Root + "iPod_Control/iTunes/iTunesDB"; } }

        /// <summary>
        /// Each music file holds "data of" plus its name, and Describe reads that back to prove a
        /// track's path resolves.
        /// </summary>
        public ITunesDbTests()
        {
            foreach (string f in new[] { "a.mp3", "b.mp3", "c.m4v", "d.mp3" })
                _folder.File("iPod_Control/Music/F00/" + f, "data of " + f);
            _folder.Player("iPod_Control");
        }

        public void Dispose()
        {
            _folder.Dispose();
        }

        static byte[] Cat(IEnumerable<byte[]> parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        /// <summary>
        /// Writes the four bytes of value at offset, in BitConverter's byte order.
        /// </summary>
        static void Put(byte[] data, int offset, int value)
        {
            BitConverter.GetBytes(value).CopyTo(data, offset);
        }

        // name, header size, total size (or child count), then (offset, value) pairs in the header
        static byte[] Rec(string name, int headerSize, int? count, int[] fields, params byte[][] children)
        {
            // For example, Rec("mhip", 40, null, {12, 1, 24, id}, mhod) with a 44-byte mhod writes
            // 84 at offset 8, because header and body add up. A given count is written instead of
            // the total, and the children still follow.
            byte[] body = Cat(children);
            byte[] header = new byte[headerSize];
            Encoding.ASCII.GetBytes(name).CopyTo(header, 0);
            Put(header, 4, headerSize);
            Put(header, 8, count ?? headerSize + body.Length);
            for (int i = 0; i < fields.Length; i += 2)
                Put(header, fields[i], fields[i + 1]);
            return Cat(new[] { header, body });
        }

        static byte[] Str(int type, string value, int lengthExcess = 0)
        {
            byte[] s = Encoding.Unicode.GetBytes(value);
            // The body has a 16-byte prefix: 1 at offset 0 and the byte length at offset 4, then
            // UTF-16 text. "Café" gives 8 text bytes, a 24-byte body and a 48-byte mhod.
            byte[] body = new byte[16 + s.Length];
            Put(body, 0, 1);
            // lengthExcess makes the stated length longer than the bytes present; the invalid-data
            // test relies on this.
            Put(body, 4, s.Length + lengthExcess);
            s.CopyTo(body, 16);
            return Rec("mhod", 24, null, new[] { 12, type }, body);
        }

        static byte[] Track(int id, int ms, int mediaType, string title, string artist, string album, string genre, string file, params byte[][] more)
        {
            // String types 1, 4, 3, 5 and 2 carry title, artist, album, genre and path, in that
            // order. Any extra mhods follow them.
            byte[][] mhods = new[] { Str(1, title), Str(4, artist), Str(3, album), Str(5, genre), Str(2, ":iPod_Control:Music:F00:" + file) }.Concat(more).ToArray();
            // The header holds the mhod count at 12, the id at 16, milliseconds at 40 and the
            // media type at 208; the count includes the extras.
            return Rec("mhit", 244, null, new[] { 12, mhods.Length, 16, id, 40, ms, 208, mediaType }, mhods);
        }

        static byte[] Playlist(bool master, string name, int[] trackIds, params byte[][] more)
        {
            byte[][] mhods = new[] { Str(1, name) }.Concat(more).ToArray();
            IEnumerable<byte[]> items = trackIds.Select((id, i) =>
                Rec("mhip", 40, null, new[] { 12, 1, 24, id }, Rec("mhod", 24, null, new[] { 12, 100 }, new byte[20])));
            // The count at 12 covers only the name and extra mhods. The item count at 16 and the
            // master flag at 20 are separate.
            return Rec("mhyp", 108, null, new[] { 12, mhods.Length, 16, trackIds.Length, 20, master ? 1 : 0 }, mhods.Concat(items).ToArray());
        }

        /// <summary>
        /// firstTitle, when given, replaces the first track, so a test can plant a malformed
        /// record.
        /// </summary>
        static byte[] Database(byte[] firstTitle = null)
        {
            byte[][] tracks = {
                firstTitle ?? Track(10, 215500, 1, "Café", "Artist A", "Album X", "Rock", "a.mp3"),
                Track(11, 60000, 1, "Song B", "Artist A", "Album X", "Rock", "b.mp3", UnknownMhod),
                Track(12, 5000, 2, "Clip", "Artist C", "Film", "Drama", "c.m4v"),
                Track(13, 900, 4, "Episode", "Host", "Show", "Talk", "d.mp3", Rec("mhod", 24, null, new[] { 12, 15 }, Encoding.UTF8.GetBytes(Url))),
            };
            byte[] playlists = Rec("mhlp", 92, 2, new int[0],
                Playlist(true, "My iPod", new[] { 10, 11, 12, 13 }),
                Playlist(false, "Favourites", new[] { 12, 10 }, SmartMhod));
            // The three datasets are written in the order tracks, album list, playlists.
            return Rec("mhbd", 104, null, new[] { 12, 1, 16, 0x13, 20, 3 },
                Rec("mhsd", 96, null, new[] { 12, 1 }, Rec("mhlt", 92, tracks.Length, new int[0], tracks)),
                AlbumList,
                Rec("mhsd", 96, null, new[] { 12, 2 }, playlists));
        }

        Device NewDevice()
        {
            return _folder.Player("iPod_Control");
        }

        static string Describe(Device device)
        {
            TrackDatabaseBase db = device.TrackDatabase;
            // The result lists the name, one line per track (with file content, duration, type and
            // its playlists), then one line per playlist.
            return device.Name + "\n"
                + string.Join("\n", db.Tracks.Select(t => string.Join("|", t.Title, t.Artist, t.Album, t.Genre,
                    t.FilePath.Substring(t.FilePath.IndexOf("iPod_Control")), File.ReadAllText(t.FilePath),
                    t.Duration.TotalMilliseconds, t.Type, string.Join(",", t.Playlists.Select(p => p.Name)))))
                + "\n" + string.Join("\n", db.Playlists.Select(p => p.Name + ": " + string.Join(",", p.Tracks.Select(t => t.Title))));
        }

        static bool Contains(byte[] data, byte[] part)
        {
            // A plain subsequence scan: every offset is tried until part matches.
            for (int i = 0; i + part.Length <= data.Length; i++)
                if (data.Skip(i).Take(part.Length).SequenceEqual(part))
                    return true;
            return false;
        }

        [Fact]
        public void TrackDatabaseReadsTracksPlaylistsAndName()
        {
            File.WriteAllBytes(DbPath, Database());
            Device device = NewDevice();

            Assert.IsType<TrackDatabase>(device.TrackDatabase);
            // Media types 1, 2 and 4 read as Audio, Video and Podcast. The master playlist appears
            // in neither list, and Favourites keeps the item order 12 then 10.
            Assert.Equal("My iPod\n"
                + "Café|Artist A|Album X|Rock|iPod_Control/Music/F00/a.mp3|data of a.mp3|215500|Audio|Favourites\n"
                + "Song B|Artist A|Album X|Rock|iPod_Control/Music/F00/b.mp3|data of b.mp3|60000|Audio|\n"
                + "Clip|Artist C|Film|Drama|iPod_Control/Music/F00/c.m4v|data of c.m4v|5000|Video|Favourites\n"
                + "Episode|Host|Show|Talk|iPod_Control/Music/F00/d.mp3|data of d.mp3|900|Podcast|\n"
                + "Favourites: Clip,Café", Describe(device));
        }

        [Fact]
        public void CategoriesAndExportWorkOnTheTracks()
        {
            File.WriteAllBytes(DbPath, Database());
            TrackDatabaseBase db = NewDevice().TrackDatabase;

            // Tracks under one key keep file order.
            Assert.Equal(new[] { "Café", "Song B" }, db.Music["Rock|Artist A|Album X"].Select(t => t.Title));
            Assert.True(db.MusicAlbums["*"]["Artist A"].ContainsKey("Album X"));
            Assert.Equal("Clip", db.Movies["Drama|*|*"].Single().Title);
            Assert.Equal("Episode", db.Podcasts["*|Host|Show"].Single().Title);

            string outDir = _folder.Root + "out";
            Func<string, string> dir = name => Path.Combine(outDir, name);
            ExportResult result = new ExportResult();
            // The Album rule puts each track in a subfolder named for its album. The tv, books and
            // tones folders get nothing from this data.
            Assert.True(db.ExportTracks(dir("music"), dir("movies"), dir("tv"), dir("podcasts"), dir("books"), dir("tones"),
                db.Tracks, SubFolderRule.Album, -1, null, result));
            Assert.Equal("data of a.mp3", File.ReadAllText(Path.Combine(dir("music"), "Album X", "Café.mp3")));
            Assert.True(File.Exists(Path.Combine(dir("music"), "Album X", "Song B.mp3")));
            Assert.Equal("data of c.m4v", File.ReadAllText(Path.Combine(dir("movies"), "Film", "Clip.m4v")));
            Assert.True(File.Exists(Path.Combine(dir("podcasts"), "Show", "Episode.mp3")));
            Assert.Equal(new[] { 2, 1, 1 }, new[] { result.Music, result.Movies, result.Podcasts });

            Assert.True(db.ExportPlaylists(dir("lists"), db.Playlists, -1, null, new ExportResult()));
            // Only Favourites is checked here; its two tracks are copied flat into it.
            Assert.Equal(new[] { "Café.mp3", "Clip.m4v" },
                Directory.GetFiles(Path.Combine(dir("lists"), "Favourites")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void SaveWritesTheDatabaseBackAndItReadsTheSame()
        {
            File.WriteAllBytes(DbPath, Database());
            Device device = NewDevice();
            string before = Describe(device);

            device.Save();
            byte[] saved = File.ReadAllBytes(DbPath);
            Device again = NewDevice();
            // Reading the saved file must give the same description as the original.
            Assert.Equal(before, Describe(again));

            // the saved file is stable: saving what was read writes the same bytes
            again.Save();
            Assert.Equal(saved, File.ReadAllBytes(DbPath));
        }

        [Fact]
        public void EmptyDatabaseSavesAndReadsBackWithTheMasterPlaylistOnly()
        {
            File.WriteAllBytes(DbPath, Database());
            Device device = NewDevice();
            // Replaces the loaded tracks before the save, so the save writes a new database over
            // the longer file.
            device.CreateEmptyTrackDatabase();
            Assert.Empty(device.TrackDatabase.Tracks);

            device.Save();
            byte[] saved = File.ReadAllBytes(DbPath);
            Assert.Equal("mhbd", Encoding.ASCII.GetString(saved, 0, 4));
            // the old, longer file is cut to the new database's total size
            Assert.Equal(saved.Length, BitConverter.ToInt32(saved, 8));
            // Exactly one playlist record is written: the master.
            Assert.Single(Enumerable.Range(0, saved.Length - 3).Where(i => Encoding.ASCII.GetString(saved, i, 4) == "mhyp"));

            Device again = NewDevice();
            Assert.Empty(again.TrackDatabase.Tracks);
            Assert.Empty(again.TrackDatabase.Playlists);
            // The new database's name comes back as "IPOD", and its master playlist stays hidden
            // from Playlists.
            Assert.Equal("IPOD", again.Name);
        }

        [Fact]
        public void StringEncodingsAndUnknownRecordsSurviveASave()
        {
            File.WriteAllBytes(DbPath, Database());
            NewDevice().Save();
            byte[] saved = File.ReadAllBytes(DbPath);

            // strings in UTF-16, podcast URLs in UTF-8, each under its own length
            Assert.True(Contains(saved, Str(1, "Café")));
            Assert.True(Contains(saved, Rec("mhod", 24, null, new[] { 12, 15 }, Encoding.UTF8.GetBytes(Url))));
            // The URL must not have been rewritten as UTF-16.
            Assert.False(Contains(saved, Encoding.Unicode.GetBytes(Url)));
            // an unknown mhod of a track, a smart playlist's mhod and an unknown dataset, as they were
            Assert.True(Contains(saved, UnknownMhod));
            Assert.True(Contains(saved, SmartMhod));
            Assert.True(Contains(saved, AlbumList));
        }

        [Fact]
        public void LengthsBeyondTheRecordOrTheFileThrowInvalidData()
        {
            // The composer string states 2 bytes more than its mhod holds.
            File.WriteAllBytes(DbPath, Database(Track(10, 1000, 1, "Café", "A", "B", "C", "a.mp3", Str(12, "Composer", 2))));
            Assert.Throws<InvalidDataException>(() => NewDevice().TrackDatabase);

            byte[] data = Database();
            // Cutting off the last 10 bytes leaves the stated sizes pointing past the end of the
            // file.
            File.WriteAllBytes(DbPath, data.Take(data.Length - 10).ToArray());
            Assert.Throws<InvalidDataException>(() => NewDevice().TrackDatabase);
        }
    }
}
