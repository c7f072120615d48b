/*
 * Builds fake players in temporary folders and checks the disk-mode readers against them. The
 * helpers write SQLite files with PlayerFolder.Sql and plain files with PlayerFolder.File. The
 * tests then read TrackDatabase, PhotoDatabase or VoiceMemoDatabase from the player and check what
 * they list, or export them into a second PlayerFolder. The export tests compare the files written
 * there using the Files helper, and compare the counts in an ExportResult. MediaLibraryPlayer and
 * PhotoPlayer build the data; each test uses its own folders, so no state carries from one test to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using IPod;
using IPod.iPodSupport;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A player in disk mode: its SQLite libraries, voice memos and photos, and their exports.
    /// </summary>
    public class DiskModeTests
    {
        /// <summary>
        /// These schema pieces are shared by both MediaLibrary schemas. An item row points at
        /// genre, album and artist rows by id, and MediaLibraryPlayer gives all four rows the
        /// item's own pid, so one parameter fills every link.
        /// </summary>
        const string Item = "create table item (item_pid integer, base_location_id integer, genre_id integer, album_pid integer, item_artist_pid integer);";
        const string Lookups = "create table genre (genre_id integer, genre text); create table album (album_pid integer, album text); create table item_artist (item_artist_pid integer, item_artist text);";

        /// <summary>
        /// MediaLibrary.sqlitedb with five tracks in F00: a song, a video, a TV show, a
        /// podcast-flagged song and an audiobook; the library container and one playlist holding
        /// the song and the video; a ringtone in Ringtones.plist. Without isPodcast the item_extra
        /// table is the older one.
        /// </summary>
        static IPodDevice MediaLibraryPlayer(PlayerFolder folder, bool isPodcast)
        {
            IPodDevice player = folder.Player("iPod_Control");
            string db = folder.Root + "iPod_Control/iTunes/MediaLibrary.sqlitedb";
            // The values after the script fill @p0, @p1 and @p2 in order. Primary container 100
            // becomes the player's name rather than a playlist. The base location uses colon
            // separators, which the readers turn into a path under the root. Road's blob is two
            // 64-bit item ids, 1 and 2, packed back to back, and it reads back as Song then Clip.
            PlayerFolder.Sql(db, "create table db_info (primary_container_pid integer); insert into db_info values (@p0);" +
                "create table base_location (base_location_id integer, path text); insert into base_location values (1, @p1);" +
                Item + Lookups + "create table container (container_pid integer, name text); create table container_items (container_pid integer, item_pid_data blob);" +
                "create table item_extra (item_pid integer, title text, location text, media_kind integer, total_time_ms real" + (isPodcast ? ", is_podcast integer" : "") + ");" +
                "insert into container values (100, 'My Player'); insert into container values (101, 'Road');" +
                "insert into container_items values (101, @p2);", 100, "iPod_Control:Music:F00", BitConverter.GetBytes(1L).Concat(BitConverter.GetBytes(2L)).ToArray());
            // The columns are pid, title, file, media kind, total milliseconds, podcast flag,
            // genre, artist and album.
            object[][] rows =
            {
                new object[] { 1, "Song", "a.mp3", 1, 215500, 0, "Rock", "Band", "First" },
                new object[] { 2, "Clip", "b.m4v", 2, 800, 0, "Film", "Studio", "Reel" },
                new object[] { 3, "Episode", "c.m4v", 0x40, 60000, 0, "Drama", "Net", "Season" },
                new object[] { 4, "Talk", "d.mp3", 1, 1000, 1, "Speech", "Host", "Show" },
                new object[] { 5, "Chapter", "e.m4b", 8, 5000, 0, "Story", "Reader", "Tales" },
            };
            foreach (object[] r in rows)
            {
                // The arguments reorder the row so that @p1 is genre, @p2 album, @p3 artist and
                // @p4 onward the item_extra values. Without isPodcast, @p8 is passed but the
                // shorter insert never uses it.
                PlayerFolder.Sql(db, "insert into item values (@p0, 1, @p0, @p0, @p0); insert into genre values (@p0, @p1); insert into album values (@p0, @p2); insert into item_artist values (@p0, @p3);" +
                    (isPodcast ? "insert into item_extra values (@p0, @p4, @p5, @p6, @p7, @p8);" : "insert into item_extra values (@p0, @p4, @p5, @p6, @p7);"),
                    r[0], r[6], r[8], r[7], r[1], r[2], r[3], r[4], r[5]);
                // Each file holds "data of" plus the title, so export tests can check that a copy
                // has the right source.
                folder.File("iPod_Control/Music/F00/" + r[2], "data of " + r[1]);
            }
            // The Total Time of 30250 ms reads back as a 30.25 second ringtone.
            folder.File("iPod_Control/iTunes/Ringtones.plist", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>Ringtones</key><dict>" +
                "<key>RING.m4r</key><dict><key>Name</key><string>Bell</string><key>Total Time</key><integer>30250</integer></dict></dict></dict></plist>");
            folder.File("iPod_Control/Ringtones/RING.m4r", "data of Bell");
            return player;
        }

        [Fact]
        public void MediaLibraryIsReadByTheNewReaderAndTheOlderSchemaByTheSecond()
        {
            // The same player is built and checked under both schemas; only the podcast assertions
            // differ by schema.
            foreach (bool newer in new[] { true, false })
            {
                using (PlayerFolder folder = new PlayerFolder())
                {
                    IPodDevice player = MediaLibraryPlayer(folder, newer);
                    // an item without its item_extra row is left out by both readers
                    PlayerFolder.Sql(folder.Root + "iPod_Control/iTunes/MediaLibrary.sqlitedb", "insert into item values (6, 1, 6, 6, 6)");
                    TrackDatabaseBase db = player.TrackDatabase;
                    // The newer schema (with is_podcast) is read by Sqlite5TrackDatabase and the
                    // older one by Sqlite7TrackDatabase.
                    Assert.IsType(newer ? typeof(Sqlite5TrackDatabase) : typeof(Sqlite7TrackDatabase), db);
                    // Six is the five items that have item_extra rows plus the ringtone from
                    // Ringtones.plist; item 6 is not counted.
                    Assert.Equal(6, db.Tracks.Count);
                    Assert.Equal("My Player", player.Name);
                    // ToString appends the folder root in parentheses to the name.
                    Assert.Equal("My Player(" + folder.Root + ")", player.ToString());

                    TrackBase song = db.Tracks.Single(t => t.Title == "Song");
                    // total_time_ms 215500 becomes 215 seconds and 500 milliseconds.
                    Assert.Equal(new TimeSpan(0, 0, 0, 215, 500), song.Duration);
                    Assert.Equal(MediaType.Audio, song.Type);
                    Assert.Equal(("Rock", "Band", "First"), (song.Genre, song.Artist, song.Album));
                    // The base location 'iPod_Control:Music:F00' and the location 'a.mp3' join
                    // into a slash path under the folder root.
                    Assert.Equal(folder.Root + "iPod_Control/Music/F00/a.mp3", song.FilePath);
                    Assert.Equal(new TimeSpan(0, 0, 0, 0, 800), db.Tracks.Single(t => t.Title == "Clip").Duration);

                    // Container 100 is the primary one, so Road is the only playlist and the
                    // song's only playlist.
                    PlaylistBase road = Assert.Single(db.Playlists);
                    Assert.Equal("Road", road.Name);
                    // The order follows the ids in the blob, not the titles.
                    Assert.Equal(new[] { "Song", "Clip" }, road.Tracks.Select(t => t.Title));
                    Assert.Same(road, Assert.Single(song.Playlists));

                    // Only the newer schema knows the podcast flag.
                    Assert.Equal(newer, db.Podcasts["*|*|*"].Any(t => t.Title == "Talk"));
                    // Without the flag, Talk is filed as music under its genre|artist|album key.
                    Assert.Equal(!newer, db.Music.ContainsKey("Speech|Host|Show"));
                }
            }
        }

        [Fact]
        public void CategoriesFileEachTrackOnceInTheFirstMatchingCategory()
        {
            using (PlayerFolder folder = new PlayerFolder())
            {
                IPodDevice player = MediaLibraryPlayer(folder, true);
                TrackDatabaseBase db = player.TrackDatabase;
                // Every mix of genre, artist, album and "*" holds the song.
                foreach (string key in new[] { "*|*|*", "*|*|First", "*|Band|*", "*|Band|First", "Rock|*|*", "Rock|*|First", "Rock|Band|*", "Rock|Band|First" })
                {
                    // Category keys are genre|artist|album, and any part may be "*".
                    Assert.Equal("Song", Assert.Single(db.Music[key]).Title);
                }
                // Album maps nest genre, then artist, then album.
                Assert.True(db.MusicAlbums["Rock"]["Band"].ContainsKey("First"));
                Assert.Equal("Clip", Assert.Single(db.Movies["*|*|*"]).Title);
                Assert.Equal("Episode", Assert.Single(db.TVShows["*|*|*"]).Title);
                // The TV show is reached through "*" at the genre level.
                Assert.True(db.TVShowAlbums["*"]["Net"].ContainsKey("Season"));
                Assert.Equal("Talk", Assert.Single(db.Podcasts["*|*|*"]).Title);
                Assert.Equal("Chapter", Assert.Single(db.Audiobooks["*|*|*"]).Title);
                TrackBase ring = Assert.Single(db.Ringtones["*|*|*"]);
                // The ringtone comes from the plist, not from the item table.
                Assert.Equal(("Bell", new TimeSpan(0, 0, 0, 30, 250), MediaType.Ringtone), (ring.Title, ring.Duration, ring.Type));
                // The "*|*|*" key exists even when no book is present.
                Assert.Empty(db.Books["*|*|*"]);
            }
        }

        [Fact]
        public void ItlpLibraryWithItsLocations()
        {
            using (PlayerFolder folder = new PlayerFolder())
            {
                IPodDevice player = folder.Player("iTunes_Control");
                string dir = folder.Root + "iTunes_Control/iTunes/iTunes Library.itlp/";
                // In this layout, Library.itdb holds the items, the genres through genre_map and
                // the playlist links through item_to_container. Primary container 7 gives the name
                // 'Pocket'.
                PlayerFolder.Sql(dir + "Library.itdb", "create table db_info (primary_container_pid integer); insert into db_info values (7);" +
                    "create table item (pid integer, title text, is_podcast integer, media_kind integer, album text, artist text, total_time_ms real, genre_id integer);" +
                    "create table genre_map (id integer, genre text); insert into genre_map values (1, 'Jazz');" +
                    "insert into item values (1, 'Blue', 0, 1, 'Kind', 'Miles', 2000, 1); insert into item values (2, 'Book One', 0, 8, 'Tales', 'Reader', 5000, 1);" +
                    "create table container (pid integer, name text); insert into container values (7, 'Pocket'); insert into container values (8, 'Night');" +
                    "create table item_to_container (item_pid integer, container_pid integer);" +
                    "insert into item_to_container values (1, 7); insert into item_to_container values (2, 7); insert into item_to_container values (1, 8);");
                // Locations live in a second file. Item 2's base_location_id 9 has no
                // base_location row.
                PlayerFolder.Sql(dir + "Locations.itdb", "create table base_location (id integer, path text); insert into base_location values (3, @p0);" +
                    "create table location (item_pid integer, base_location_id integer, location text);" +
                    "insert into location values (1, 3, 'x.m4a'); insert into location values (2, 9, 'Books:y.m4b');", "iTunes_Control:Music:F01");

                TrackDatabaseBase db = player.TrackDatabase;
                Assert.IsType<SqliteTrackDatabase>(db);
                Assert.Equal("Pocket", player.Name);
                // Tracks come in pid order.
                Assert.Equal(new[] { "Blue", "Book One" }, db.Tracks.Select(t => t.Title));
                Assert.Equal(folder.Root + "iTunes_Control/Music/F01/x.m4a", db.Tracks[0].FilePath);
                // With no matching base location, the location's own colon path resolves from the
                // folder root.
                Assert.Equal(folder.Root + "Books/y.m4b", db.Tracks[1].FilePath);
                // Blue is linked to containers 7 and 8, but 7 is the primary container, so only
                // Night is listed.
                Assert.Equal("Night", Assert.Single(db.Tracks[0].Playlists).Name);
                Assert.Equal("Book One", Assert.Single(db.Audiobooks["Jazz|Reader|Tales"]).Title);
                // Here the "*" sits at the artist level of the nested map.
                Assert.True(db.AudiobookAlbums["Jazz"]["*"].ContainsKey("Tales"));
                Assert.Equal("Blue", Assert.Single(db.Music["Jazz|Miles|Kind"]).Title);
            }
        }

        /// <summary>
        /// Returns paths relative to dir, so dir must end with a separator. Backslashes become
        /// slashes and the list is sorted, so it compares equal to literal arrays.
        /// </summary>
        static List<string> Files(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length).Replace('\\', '/')).OrderBy(f => f).ToList();
        }

        [Fact]
        public void ExportTracksFilesEachCategoryUnderItsRule()
        {
            using (PlayerFolder folder = new PlayerFolder())
            using (PlayerFolder pc = new PlayerFolder())
            {
                TrackDatabaseBase db = MediaLibraryPlayer(folder, true).TrackDatabase;
                // Under every rule the ringtone lands flat in its folder; only the other kinds get
                // subfolders.
                var rules = new Dictionary<SubFolderRule, string[]>
                {
                    { SubFolderRule.Album, new[] { "books/Tales/Chapter.m4b", "movies/Reel/Clip.m4v", "music/First/Song.mp3", "podcasts/Show/Talk.mp3", "rings/Bell.m4r", "tv/Season/Episode.m4v" } },
                    { SubFolderRule.Artist, new[] { "books/Reader/Chapter.m4b", "movies/Studio/Clip.m4v", "music/Band/Song.mp3", "podcasts/Host/Talk.mp3", "rings/Bell.m4r", "tv/Net/Episode.m4v" } },
                    { SubFolderRule.Genre, new[] { "books/Story/Chapter.m4b", "movies/Film/Clip.m4v", "music/Rock/Song.mp3", "podcasts/Speech/Talk.mp3", "rings/Bell.m4r", "tv/Drama/Episode.m4v" } },
                    { SubFolderRule.ArtistAlbum, new[] { "books/Reader/Tales/Chapter.m4b", "movies/Studio/Reel/Clip.m4v", "music/Band/First/Song.mp3", "podcasts/Host/Show/Talk.mp3", "rings/Bell.m4r", "tv/Net/Season/Episode.m4v" } },
                };
                foreach (var rule in rules)
                {
                    // Each rule writes into its own tree named after the rule, so the file lists
                    // don't mix.
                    string dir = pc.Root + rule.Key + "/";
                    ExportResult result = new ExportResult();
                    // A limit of -1 lets every track be copied, and export returns true.
                    Assert.True(db.ExportTracks(dir + "music", dir + "movies", dir + "tv", dir + "podcasts", dir + "books", dir + "rings", db.Tracks, rule.Key, -1, null, result));
                    Assert.Equal(rule.Value, Files(dir));
                    // Each kind is counted once, matching the one track of each kind.
                    Assert.Equal((1, 1, 1, 1, 1, 1), (result.Music, result.Movies, result.TVShows, result.Podcasts, result.Audiobooks, result.Ringtones));
                }
                // The copy holds the source file's content.
                Assert.Equal("data of Song", File.ReadAllText(pc.Root + "Album/music/First/Song.mp3"));
            }
        }

        [Fact]
        public void ExportStopsAtTheLimitOnCancelAndAsTheCheckFilePathHandlerSays()
        {
            using (PlayerFolder folder = new PlayerFolder())
            using (PlayerFolder pc = new PlayerFolder())
            {
                TrackDatabaseBase db = MediaLibraryPlayer(folder, true).TrackDatabase;
                // These are Song then Talk: Talk is audio by type even though its podcast flag
                // files it under podcasts.
                List<TrackBase> songs = db.Tracks.Where(t => t.Type == MediaType.Audio).ToList();

                // A limit of one copies one track and then returns false, as a cancel does.
                ExportResult result = new ExportResult();
                // The podcast folder is the music folder, so both kinds land in one tree. The
                // other folders are null because no such tracks are passed.
                Assert.False(db.ExportTracks(pc.Root + "limit", null, null, pc.Root + "limit", null, null, songs, SubFolderRule.Album, 1, null, result));
                Assert.Single(Files(pc.Root + "limit/"));

                // Continue stays true for Song and turns false at Talk, so Talk is never written.
                TrackProgressEventHandler cancel = (s, e) => e.Continue = e.Track.Title != "Talk";
                db.ExportProgress += cancel;
                result = new ExportResult();
                Assert.False(db.ExportTracks(pc.Root + "cancel", null, null, pc.Root + "cancel", null, null, songs, SubFolderRule.Album, -1, null, result));
                Assert.Equal(new[] { "First/Song.mp3" }, Files(pc.Root + "cancel/"));
                // Removing the handler keeps it from cancelling the next export.
                db.ExportProgress -= cancel;

                // Rename the first, skip the second: both go on; the third cancels.
                int calls = 0;
                // The list is Song, Talk, Song, so the three calls rename, skip and cancel in that
                // order.
                db.CheckFilePath += (s, e) =>
                {
                    calls++;
                    // The rename keeps Song's album folder "First".
                    if (calls == 1) e.FilePath = Path.Combine(Path.GetDirectoryName(e.FilePath), "renamed.mp3");
                    else if (calls == 2) e.FilePath = "";
                    else e.Continue = false;
                };
                result = new ExportResult();
                // Song is added a second time to cause a third call.
                songs.Add(songs[0]);
                Assert.False(db.ExportTracks(pc.Root + "check", null, null, pc.Root + "check", null, null, songs, SubFolderRule.Album, -1, null, result));
                Assert.Equal(new[] { "First/renamed.mp3" }, Files(pc.Root + "check/"));
                // The renamed Song counts as music. The skipped Talk adds nothing to Podcasts.
                Assert.Equal((1, 0), (result.Music, result.Podcasts));
            }
        }

        [Fact]
        public void ExportPlaylistsCopiesEachPlaylistIntoItsFolder()
        {
            using (PlayerFolder folder = new PlayerFolder())
            using (PlayerFolder pc = new PlayerFolder())
            {
                TrackDatabaseBase db = MediaLibraryPlayer(folder, true).TrackDatabase;
                ExportResult result = new ExportResult();
                Assert.True(db.ExportPlaylists(pc.Root, db.Playlists, -1, null, result));
                // Each playlist gets a folder named after it, with its tracks flat inside.
                Assert.Equal(new[] { "Road/Clip.m4v", "Road/Song.mp3" }, Files(pc.Root));
                Assert.Equal((1, 1), (result.Music, result.Movies));
            }
        }

        [Fact]
        public void ExportedFilesJoinTheDesktopLibraryAndItsPlaylists()
        {
            // The old value is kept so that the finally block can restore it.
            string library = Environment.GetEnvironmentVariable("ITUNESLIB_LIBRARY_XML");
            using (PlayerFolder folder = new PlayerFolder())
            using (PlayerFolder pc = new PlayerFolder())
            {
                // Points the desktop library file into the temporary pc folder.
                Environment.SetEnvironmentVariable("ITUNESLIB_LIBRARY_XML", pc.Root + "Library.xml");
                try
                {
                    TrackDatabaseBase db = MediaLibraryPlayer(folder, true).TrackDatabase;
                    ExportResult result = new ExportResult();
                    // Passing an iTunes instance makes the export add the copied files to that
                    // library and to a matching playlist.
                    Assert.True(db.ExportPlaylists(pc.Root + "out", db.Playlists, -1, new iTunesCom.iTunes(), result));

                    iTunesCom.iTunes desktop = new iTunesCom.iTunes();
                    // A fresh instance sees both files, so the additions outlast the instance that
                    // made them.
                    Assert.Equal(new[] { "Clip", "Song" }, desktop.Tracks.Cast<iTunesCom.Track>().Select(t => t.Name).OrderBy(n => n));
                    iTunesCom.Playlist road = desktop.Playlists.ItemByName("Road");
                    Assert.Equal(2, road.Tracks.Count);
                }
                finally
                {
                    // Restored even when an assertion fails, so later tests see the old setting.
                    Environment.SetEnvironmentVariable("ITUNESLIB_LIBRARY_XML", library);
                }
            }
        }

        [Fact]
        public void DirectoryTrackIsExportedAsZipAndRootPathsFollowTheMode()
        {
            using (PlayerFolder folder = new PlayerFolder())
            using (PlayerFolder pc = new PlayerFolder())
            {
                IPodDevice player = MediaLibraryPlayer(folder, true);
                folder.File("Books/Story.epub/content.xhtml", "<p>once</p>");
                // A hand-built track whose FilePath is a directory, not a file.
                TrackBase book = new TrackBase { Title = "Story", Type = MediaType.Book, FilePath = folder.Root + "Books/Story.epub" };
                ExportResult result = new ExportResult();
                // With one root folder and no album set, the Album rule files the track under
                // "Unknown Album".
                Assert.True(player.TrackDatabase.ExportTracks(pc.Root, new List<TrackBase> { book }, SubFolderRule.Album, -1, null, result));
                string zip = pc.Root + "Unknown Album/Story.epub";
                // The directory is written as a single zip file that keeps the directory's name.
                Assert.True(File.Exists(zip));
                Assert.Equal(1, result.Books);
                // without overwrite the device's copies keep an existing file
                string content = folder.Root + "Books/Story.epub/content.xhtml";
                // Both directions throw because the target exists and overwrite is false; the next
                // assertion shows the content was not changed.
                Assert.Throws<IOException>(() => player.Export(content, zip, false, 0, 100, null));
                Assert.Throws<IOException>(() => player.Import(zip, content, false, 0, 100, null));
                Assert.Equal("<p>once</p>", File.ReadAllText(content));
                // Entries are named relative to the zipped directory.
                using (var z = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip))
                {
                    Assert.NotNull(z.GetEntry("content.xhtml"));
                }

                // Advanced mode uses the root itself; Normal mode uses a named subfolder and
                // creates it.
                Assert.Equal(folder.Root, player.GetRootPath(DiskMode.Advanced, "Export"));
                Assert.Equal(folder.Root + "Export", player.GetRootPath(DiskMode.Normal, "Export"));
                Assert.True(Directory.Exists(folder.Root + "Export"));
                player.Save();
            }
        }

        [Fact]
        public void VoiceMemosGiveDateTitleDurationAndPath()
        {
            using (PlayerFolder folder = new PlayerFolder())
            {
                IPodDevice player = folder.Player("iPod_Control");
                // This is checked before Recordings.db exists and again after, so the answer
                // follows the file, not the player's creation.
                Assert.False(player.IsSupportVoiceMemo());
                DateTime when = new DateTime(2010, 5, 6, 7, 8, 0, DateTimeKind.Utc);
                // The second row's null duration is read back as zero at the end of the test.
                PlayerFolder.Sql(folder.Root + "Recordings/Recordings.db", "create table ZRECORDING (ZDATE timestamp, ZDURATION real, ZPATH text);" +
                    "insert into ZRECORDING values (@p0, 12.345, '/var/mobile/Media/Recordings/20100506 070800.m4a'); insert into ZRECORDING values (@p0, null, 'x.m4a');", PlayerFolder.Timestamp(when));
                Assert.True(player.IsSupportVoiceMemo());
                TrackBase memo = player.VoiceMemoDatabase.Memos[0];
                // The title is the recording date in local time, in the "g" format.
                Assert.Equal(when.ToLocalTime().ToString("g"), memo.Title);
                // ZDURATION is in seconds: 12.345 becomes 12345 milliseconds.
                Assert.Equal(12345, memo.Duration.TotalMilliseconds);
                // The device path's prefix is dropped and the rest is placed under the folder
                // root.
                Assert.Equal(folder.Root + "Recordings/20100506 070800.m4a", memo.FilePath);
                Assert.Equal(TimeSpan.Zero, player.VoiceMemoDatabase.Memos[1].Duration);
            }
        }

        /// <summary>
        /// Photos.sqlite with three photos: 1 and 2 in album "Trip", 3 in none; album "Photos" is
        /// empty and filtered out, "Empty" is empty and kept. Only photo 1's full-size file exists.
        /// </summary>
        static IPodDevice PhotoPlayer(PlayerFolder folder)
        {
            // z_6assets links album 5 to assets 1 and 2. Asset 4 has no directory and its
            // thumbnail index 3 is never written. Album 8 has no title.
            IPodDevice player = folder.Player("iTunes_Control");
            PlayerFolder.Sql(folder.Root + "PhotoData/Photos.sqlite", "create table ZGENERICALBUM (Z_PK integer, ZTITLE text);" +
                "insert into ZGENERICALBUM values (5, 'Trip'); insert into ZGENERICALBUM values (6, 'Photos'); insert into ZGENERICALBUM values (7, 'Empty'); insert into ZGENERICALBUM values (8, null);" +
                "create table ZGENERICASSET (Z_PK integer, ZTHUMBNAILINDEX integer, ZDIRECTORY text, ZFILENAME text);" +
                "insert into ZGENERICASSET values (1, 0, 'DCIM/100APPLE', 'IMG_0001.JPG'); insert into ZGENERICASSET values (2, 1, 'DCIM/100APPLE', 'IMG_0002.JPG');" +
                "insert into ZGENERICASSET values (3, 2, 'DCIM/100APPLE', 'IMG_0003.JPG'); insert into ZGENERICASSET values (4, 3, null, 'lost.JPG');" +
                "create table z_6assets (z_6albums integer, z_11assets integer); insert into z_6assets values (5, 1); insert into z_6assets values (5, 2);");
            folder.Jpeg("DCIM/100APPLE/IMG_0001.JPG", Color.Green);
            // Thumbnails 0, 1 and 2 are written into one ithmb file by index, in green, red and
            // blue.
            folder.Ithmb166("PhotoData/Thumbnails/166x166.ithmb", 0, Color.Green);
            folder.Ithmb166("PhotoData/Thumbnails/166x166.ithmb", 1, Color.Red);
            folder.Ithmb166("PhotoData/Thumbnails/166x166.ithmb", 2, Color.Blue);
            return player;
        }

        [Fact]
        public void PhotoLibraryListsPhotosAndAlbumsAndLoadsSmallPhotos()
        {
            using (PlayerFolder folder = new PlayerFolder())
            {
                PhotoDatabaseBase db = PhotoPlayer(folder).PhotoDatabase;
                Assert.IsType<Sqlite5PhotoDatabase>(db);
                // Asset 4 is not listed.
                Assert.Equal(new long[] { 1, 2, 3 }, db.Photos.Select(p => p.Id).OrderBy(i => i));
                // Album order follows Z_PK; the "Photos" album and the untitled album 8 are both
                // left out.
                Assert.Equal(new[] { "Trip", "Empty" }, db.Albums.Select(a => a.Name));
                Assert.Equal(3, db.MasterAlbum.Photos.Count);
                PhotoBase second = db.Photos.Single(p => p.Id == 2);
                Assert.Equal("Trip", second.Album.Name);
                // FullSizeFile joins ZDIRECTORY and ZFILENAME even though that file doesn't exist.
                Assert.Equal(folder.Root + "DCIM/100APPLE/IMG_0002.JPG", second.FullSizeFile.Replace('\\', '/'));

                // Photo 2 has thumbnail index 1, so its small photo is the red one.
                db.LoadSmallPhotos(second);
                Assert.True(second.Loaded);
                Assert.True(PlayerFolder.Near(Color.Red, ((Bitmap)second.SmallPhoto).GetPixel(80, 80)));
            }
        }

        [Fact]
        public void PhotoExportCopiesFullSizeFilesAndFallsBackToThumbnails()
        {
            using (PlayerFolder folder = new PlayerFolder())
            using (PlayerFolder pc = new PlayerFolder())
            {
                PhotoDatabaseBase db = PhotoPlayer(folder).PhotoDatabase;
                ExportResult result = new ExportResult();
                // The empty album writes no files.
                Assert.True(db.ExportAlbums(pc.Root + "albums", db.Albums, -1, result));
                // Photo 1 is copied under its own name. Photo 2 has no full-size file, so its
                // thumbnail is saved as its id plus ".jpg".
                Assert.Equal(new[] { "Trip/2.jpg", "Trip/IMG_0001.JPG" }, Files(pc.Root + "albums/"));
                Assert.Equal(2, result.Photos);
                using (Bitmap thumb = new Bitmap(pc.Root + "albums/Trip/2.jpg"))
                {
                    Assert.True(PlayerFolder.Near(Color.Red, thumb.GetPixel(80, 80)));
                }

                // Photos without an album go straight into the folder; a skipped one is not counted.
                db.CheckFilePath += (s, e) => { if (e.FilePath.EndsWith("2.jpg")) e.FilePath = null; };
                result = new ExportResult();
                // Sorted by id, so the handler meets 1, 2, 3 in order.
                Assert.True(db.ExportPhotos(pc.Root + "photos", db.Photos.OrderBy(p => p.Id).ToList(), -1, result));
                // Photo 1 still goes into its album's folder, and photo 3 into the root; photo 2's
                // path was nulled, so it is skipped.
                Assert.Equal(new[] { "3.jpg", "Trip/IMG_0001.JPG" }, Files(pc.Root + "photos/"));
                Assert.Equal(2, result.Photos);

                // Continue holds only while Percent is 0, so the export stops after its first
                // report and returns false.
                db.ExportProgress += (s, e) => e.Continue = e.Percent == 0;
                Assert.False(db.ExportPhotos(pc.Root + "cancel", db.Photos, -1, new ExportResult()));
                // A limit of 0 also ends the export with false.
                Assert.False(db.ExportPhotos(pc.Root + "limit", db.Photos, 0, new ExportResult()));
            }
        }
    }
}
