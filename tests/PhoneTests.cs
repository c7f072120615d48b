/*
 * Exercises IPhoneDevice against a phone whose files live in a local folder. Each test first
 * writes that folder's contents with Put, Jpeg, MediaLibrary or PlayerFolder.Sql, then calls
 * Connect, which sets the environment settings, starts the device systems once per instance and
 * returns the device from the next DeviceConnected event. Phone paths such as "/Notes/a.txt" are
 * checked against the host files under Root plus MediaDir, or under Root itself when the phone is
 * jailbroken. The two event lists are the state shared between the handlers, Connect, the tests
 * and Dispose, and Dispose uses them to wait until every connected phone has reported a
 * disconnect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using IPod;
using IPod.IPhoneSupport;
using Xunit;

namespace Tests
{
    // A phone through the mobile-device stand-in: each test builds the phone's folder, points
    // IPOD_PHONE_ROOT at it and waits for Device.DeviceConnected. Dispose removes the folder (the
    // phone disconnects), calls Device.Uninit and clears the settings, so nothing leaks out.
    public class PhoneTests : IDisposable
    {
        /// <summary>
        /// Every environment variable a test may set, so Dispose can clear them all; PATH is not
        /// here because its test restores it itself.
        /// </summary>
        private static readonly string[] Settings = { "IPOD_PHONE_ROOT", "IPOD_PHONE_JAILBREAK", "IPOD_PHONE_SERIAL", "IPOD_PHONE_MODEL", "IPOD_PHONE_VERSION", "IPOD_PHONE_ACTIVATION" };
        /// <summary>
        /// Host folder, under Root, that a phone which is not jailbroken shows as "/": Root plus
        /// this plus "/Notes/a.txt" is the file read as "/Notes/a.txt".
        /// </summary>
        private const string MediaDir = "private/var/mobile/Media";
        private readonly PlayerFolder _phone = new PlayerFolder();
        /// <summary>
        /// A GUID gives each test instance its own host folder for exported and copied-out files.
        /// </summary>
        private readonly string _out = Path.Combine(Path.GetTempPath(), "phone-out-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both handlers lock on _connected, so the two lists share one lock; Connect indexes
        /// _connected by the count it saw before connecting.
        /// </summary>
        private readonly List<Device> _connected = new List<Device>(), _disconnected = new List<Device>();
        /// <summary>
        /// Lets Connect call Device.Init only once per instance, even when a test connects twice.
        /// </summary>
        private bool _started;

        /// <summary>
        /// Subscribing here, before any Device.Init, means no connection event raised during Init
        /// can be missed.
        /// </summary>
        public PhoneTests()
        {
            Directory.CreateDirectory(_out);
            Device.DeviceConnected += OnConnected;
            Device.DeviceDisconnected += OnDisconnected;
        }

        public void Dispose()
        {
            _phone.Dispose();
            // Compares counts, not devices: a test that connected nothing passes at once (0 >= 0),
            // and one that connected twice needs two disconnects.
            Wait(() => _disconnected.Count >= _connected.Count);
            Device.Uninit();
            Device.DeviceConnected -= OnConnected;
            Device.DeviceDisconnected -= OnDisconnected;
            foreach (string setting in Settings)
                Environment.SetEnvironmentVariable(setting, null);
            Directory.Delete(_out, true);
        }

        private string Root => _phone.Root;

        /// <summary>
        /// POSIX symlink returns 0 on success; used only to put a symbolic link inside a phone
        /// folder before a recursive delete.
        /// </summary>
        [DllImport("libc")]
        private static extern int symlink(string target, string path);

        private void OnConnected(object sender, DeviceEventArgs e) { lock (_connected) _connected.Add(e.Device); }
        private void OnDisconnected(object sender, DeviceEventArgs e) { lock (_connected) _disconnected.Add(e.Device); }

        private static void Wait(Func<bool> condition)
        {
            // SpinUntil polls the condition and returns false after 10000 ms, which turns a
            // missing event into a failed assertion instead of a hung test.
            Assert.True(SpinWait.SpinUntil(condition, 10000), "timed out waiting for the phone");
        }

        // A file in the phone's folder (path under the folder), its folders created.
        private void Put(string path, byte[] data = null)
        {
            string file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Without data the file holds three bytes, which are no image; the camera-roll test
            // relies on this for a preview that cannot be read.
            File.WriteAllBytes(file, data ?? new byte[] { 1, 2, 3 });
        }

        private string Jpeg(string path, int width, int height)
        {
            // Returns the written file's path, which a test uses to compare an exported copy byte
            // for byte.
            return _phone.Jpeg(path, Color.SteelBlue, width, height);
        }

        // Sets the phone up through the settings, starts the device systems and waits for it.
        private IPhoneDevice Connect(bool jailbreak = false)
        {
            // Taken before the settings change, so the wait below only ends on a connection newer
            // than any already seen, and _connected[count] is that new device.
            int count = _connected.Count;
            Environment.SetEnvironmentVariable("IPOD_PHONE_JAILBREAK", jailbreak ? "1" : "0");
            Environment.SetEnvironmentVariable("IPOD_PHONE_ROOT", Root);
            // On a second Connect the running device systems are not restarted; setting
            // IPOD_PHONE_ROOT again is what brings the phone back.
            if (!_started)
            {
                Device.Init();
                _started = true;
            }
            Wait(() => _connected.Count > count);
            // Fails unless the new device is an IPhoneDevice, and returns it typed.
            return Assert.IsType<IPhoneDevice>(_connected[count]);
        }

        // MediaLibrary.sqlitedb with the library's name and one track per (title, location, kind).
        private void MediaLibrary(string name, params object[][] tracks)
        {
            // Joined by plain concatenation, so this relies on Root ending with a directory
            // separator.
            string db = Root + MediaDir + "/iTunes_Control/iTunes/MediaLibrary.sqlitedb";
            // db_info points at container 1, whose name is the library's name and is read back as
            // phone.Name; every track shares album 1, artist 1 and genre 1 inserted here.
            PlayerFolder.Sql(db, @"create table db_info (primary_container_pid integer);
                create table base_location (base_location_id integer, path text);
                create table item (item_pid integer, base_location_id integer, genre_id integer, album_pid integer, item_artist_pid integer);
                create table genre (genre_id integer, genre text);
                create table item_extra (item_pid integer, title text, location text, media_kind integer, total_time_ms real, is_podcast integer);
                create table album (album_pid integer, album text);
                create table item_artist (item_artist_pid integer, item_artist text);
                create table container (container_pid integer, name text);
                create table container_items (container_pid integer, item_pid_data blob);
                insert into db_info values (1); insert into container values (1, @p0);
                insert into album values (1, 'Album'); insert into item_artist values (1, 'Artist'); insert into genre values (1, 'Genre');", name);
            // Track i gets id i + 1 in base_location, item and item_extra; its location is split
            // so that "iTunes_Control/Music/F00/ABCD.mp3" stores path "iTunes_Control/Music/F00"
            // and location "ABCD.mp3". Parameters run @p0 = id, @p1 = folder, @p2 = title, @p3 =
            // file name, @p4 = kind.
            for (int i = 0; i < tracks.Length; i++)
            {
                PlayerFolder.Sql(db, @"insert into base_location values (@p0, @p1);
                    insert into item values (@p0, @p0, 1, 1, 1);
                    insert into item_extra values (@p0, @p2, @p3, @p4, 215500, 0);",
                    i + 1, Path.GetDirectoryName((string)tracks[i][1]), tracks[i][0], Path.GetFileName((string)tracks[i][1]), tracks[i][2]);
            }
        }

        [Fact]
        public void InitWithoutPhoneFolderSucceedsConnectsNothingAndUninits()
        {
            Device.Init();
            // No phone root is set, so there is no event to wait for; a fixed pause gives
            // detection time before Uninit.
            Thread.Sleep(1500);
            Device.Uninit();

            Assert.Empty(_connected);
            Assert.DoesNotContain(Device.Devices, d => d is IPhoneDevice);
        }

        [Fact]
        public void PhoneConnectsWithItsValuesAndDisconnectsWhenTheFolderGoes()
        {
            // The container name written here is what phone.Name must return.
            MediaLibrary("Jo's phone");
            Environment.SetEnvironmentVariable("IPOD_PHONE_SERIAL", "f00df00df00df00df00df00df00df00df00df00d");
            Environment.SetEnvironmentVariable("IPOD_PHONE_MODEL", "iPhone2,1");
            Environment.SetEnvironmentVariable("IPOD_PHONE_VERSION", "3.1.3");
            Environment.SetEnvironmentVariable("IPOD_PHONE_ACTIVATION", "Unactivated");

            IPhoneDevice phone = Connect();

            // Sizes are checked against the host drive that holds the phone's folder.
            DriveInfo drive = new DriveInfo(Root);
            Assert.Equal("f00df00df00df00df00df00df00df00df00df00d", phone.SerialNumber);
            Assert.Equal("Jo's phone", phone.Name);
            Assert.Equal("iPhone2,1", phone.Model);
            Assert.Equal(drive.TotalSize, phone.TotalSize);
            Assert.InRange(phone.TotalFreeSpace, 1, phone.TotalSize);
            Assert.False(phone.JailBreak);
            Assert.Equal("3.1.3", phone.ProductVersion);
            Assert.Equal("Unactivated", phone.ActivationState);
            Assert.Contains(phone, Device.Devices);

            // Removing the folder, not clearing the setting, is what makes the phone disconnect
            // here.
            Directory.Delete(Root, true);
            Wait(() => _disconnected.Count > 0);
            // The disconnect event must carry the very object the connect event delivered.
            Assert.Same(phone, _disconnected[0]);
            Assert.DoesNotContain(phone, Device.Devices);
        }

        [Fact]
        public void FilesOfThePhone()
        {
            string media = Path.Combine(Root, MediaDir);
            Put(MediaDir + "/Notes/a.txt", new byte[] { 65, 66, 67 });
            Put(MediaDir + "/Notes/Old/b.txt");
            Put(MediaDir + "/Notes/db.sqlite");
            Put(MediaDir + "/Notes/db.sqlite-wal");
            // 1.5 MiB of seeded random bytes, large enough that export and import report progress
            // more than once.
            byte[] big = new byte[1536 * 1024];
            new Random(1).NextBytes(big);
            Put(MediaDir + "/Big.bin", big);
            IPhoneDevice phone = Connect();

            Assert.True(phone.FileExists("/Notes/a.txt"));
            Assert.False(phone.FileExists("/Notes/none.txt"));
            // Only file names come back, never "Old", in no fixed order, so they are sorted before
            // comparing.
            Assert.Equal(new[] { "a.txt", "db.sqlite", "db.sqlite-wal" }, phone.GetFiles("/Notes").OrderBy(f => f));
            Assert.Equal(new[] { "Old" }, phone.GetDirectories("/Notes"));
            Assert.Equal(3ul, phone.GetFileInfo("/Notes/a.txt").Size);
            Assert.Equal(FileType.Folder, phone.GetFileInfo("/Notes/Old").Type);
            // A missing path gives null rather than an exception.
            Assert.Null(phone.GetFileInfo("/Notes/none.txt"));
            IPod.FileInfo old = phone.GetFileInfos("/Notes").Single(f => f.Name == "Old");
            Assert.Equal("/Notes/Old", old.FullPath);
            Assert.Equal(FileType.Folder, old.Type);

            using (Stream s = phone.OpenWrite("/Notes/new.txt"))
                s.Write(new byte[] { 0, 7, 8, 9 }, 1, 3);
            using (Stream s = phone.OpenRead("/Notes/new.txt"))
            {
                byte[] buf = new byte[8];
                Assert.Equal(3, s.Length);
                s.Seek(1, SeekOrigin.Begin);
                // From position 1 only 8 and 9 remain, so Read returns 2 into buf[1] and buf[2],
                // while buf[0] stays 0.
                Assert.Equal(2, s.Read(buf, 1, 7));
                Assert.Equal(new byte[] { 0, 8, 9 }, buf.Take(3));
            }

            phone.CopyOut("/Notes/a.txt", Path.Combine(_out, "a.txt"), false);
            Assert.Equal("ABC", File.ReadAllText(Path.Combine(_out, "a.txt")));
            // With overwrite false an existing target makes CopyOut, and CopyIn below, throw
            // IOException.
            Assert.Throws<IOException>(() => phone.CopyOut("/Notes/a.txt", Path.Combine(_out, "a.txt"), false));
            phone.CopyIn(Path.Combine(_out, "a.txt"), "/Notes/in.txt", false);
            Assert.Throws<IOException>(() => phone.CopyIn(Path.Combine(_out, "a.txt"), "/Notes/in.txt", false));
            phone.CopyInner("/Notes/in.txt", "/Notes/inner.txt", false);
            Assert.Equal("ABC", File.ReadAllText(Path.Combine(media, "Notes/inner.txt")));
            // The SQLite copy also brings the -wal file next to the database, outward and within
            // the phone alike.
            phone.CopyOutSqlite("/Notes/db.sqlite", Path.Combine(_out, "db.sqlite"), false);
            Assert.True(File.Exists(Path.Combine(_out, "db.sqlite-wal")));
            phone.CopyInSqlite(Path.Combine(_out, "db.sqlite"), "/db2.sqlite", false);
            phone.CopyInnerSqlite("/db2.sqlite", "/db3.sqlite", false);
            Assert.True(File.Exists(Path.Combine(media, "db3.sqlite-wal")));

            List<double> exported = new List<double>(), imported = new List<double>();
            // Percent runs from the from value to the to value as the export proceeds; the handler
            // cancels on its third report.
            phone.ExportProgress += (s, e) => { exported.Add(e.Percent); e.Continue = exported.Count < 3; };
            phone.ImportProgress += (s, e) => imported.Add(e.Percent);
            Assert.True(phone.Export("/Big.bin", Path.Combine(_out, "Big.bin"), true, 10, 50, null));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(_out, "Big.bin")));
            Assert.True(phone.Import(Path.Combine(_out, "Big.bin"), "/Big2.bin", true, 0, 100, null));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(media, "Big2.bin")));
            Assert.False(phone.Export("/Big.bin", Path.Combine(_out, "Big3.bin"), true, 0, 100, null));
            // First export (10 to 50): 10 + 40 × 1/1.5 = 36.67 after the first MiB, then 50 at the
            // end; the third export (0 to 100) reports 66.67, which is the third report, so it is
            // cancelled and returns false.
            Assert.Equal(new[] { 36.666667, 50, 66.666667 }, exported.Select(p => Math.Round(p, 6)));
            // The import (0 to 100) reports at 1 MiB of 1.5 (66.67) and at the end (100), and
            // never cancels.
            Assert.Equal(new[] { 66.666667, 100 }, imported.Select(p => Math.Round(p, 6)));
            // without overwrite an existing file is kept
            Assert.Throws<IOException>(() => phone.Export("/Big.bin", Path.Combine(_out, "a.txt"), false, 0, 100, null));
            Assert.Equal("ABC", File.ReadAllText(Path.Combine(_out, "a.txt")));
            // Big.bin would replace in.txt, so without overwrite the call throws and the old
            // content stays.
            Assert.Throws<IOException>(() => phone.Import(Path.Combine(_out, "Big.bin"), "/Notes/in.txt", false, 0, 100, null));
            Assert.Equal("ABC", File.ReadAllText(Path.Combine(media, "Notes/in.txt")));

            // Record.Exception captures what opening a missing file throws; IgnoreException
            // accepts that one but not a plain Exception.
            Exception missing = Record.Exception(() => phone.OpenRead("/Notes/none.txt"));
            Assert.True(phone.IgnoreException(missing));
            Assert.False(phone.IgnoreException(new Exception("other")));

            phone.DeleteFile("/Notes/new.txt");
            Assert.False(File.Exists(Path.Combine(media, "Notes/new.txt")));
            // a path of 16 bytes: under Mono only the zero the caller adds tells the library where it ends
            phone.RenameFile("/Notes/inner.txt", "/Notes/c.txt");
            phone.RenameDirectory("/Notes/Old", "/Notes/Older");
            Assert.True(File.Exists(Path.Combine(media, "Notes/c.txt")) && File.Exists(Path.Combine(media, "Notes/Older/b.txt")));
            phone.CreateDirectory("/Made");
            Assert.True(Directory.Exists(Path.Combine(media, "Made")));
            phone.DeleteDirectory("/Made");
            Assert.False(Directory.Exists(Path.Combine(media, "Made")));
            // Without the recursive flag, Notes, which still holds files, is left in place and no
            // exception is raised.
            phone.DeleteDirectory("/Notes");
            Assert.True(Directory.Exists(Path.Combine(media, "Notes")));
            // a link in the folder goes with it, the folder it points to stays
            Put(MediaDir + "/Keep/k.txt");
            // "../Keep" is relative to Notes, so the link points at Media/Keep.
            Assert.Equal(0, symlink("../Keep", Path.Combine(media, "Notes/link")));
            phone.DeleteDirectory("/Notes", true);
            Assert.False(Directory.Exists(Path.Combine(media, "Notes")));
            Assert.True(File.Exists(Path.Combine(media, "Keep/k.txt")));

            // Advanced mode gives the phone's root; Normal mode gives a folder named after the
            // argument, which the call also creates.
            Assert.Equal("/", phone.GetRootPath(DiskMode.Advanced, "Export"));
            Assert.Equal("/Export", phone.GetRootPath(DiskMode.Normal, "Export"));
            Assert.True(Directory.Exists(Path.Combine(media, "Export")));
        }

        [Fact]
        public void CameraRollListsPreviewsAndExports()
        {
            // Listed in the camera roll: the files in 100APPLE with picture or video names;
            // notes.txt and anything in a .MISC folder are not listed.
            Jpeg(MediaDir + "/DCIM/100APPLE/IMG_0001.JPG", 400, 300);
            Jpeg(MediaDir + "/DCIM/100APPLE/IMG_0002.PNG", 100, 200);
            Put(MediaDir + "/DCIM/100APPLE/IMG_0003.MOV");
            // Preview for IMG_0003.MOV, kept in its folder's .MISC; IMG_0004.MOV's preview comes
            // from PhotoData instead.
            Jpeg(MediaDir + "/DCIM/100APPLE/.MISC/IMG_0003.JPG", 200, 100);
            Put(MediaDir + "/DCIM/100APPLE/IMG_0004.MOV");
            Jpeg(MediaDir + "/PhotoData/100APPLE/IMG_0004.JPG", 150, 100);
            Put(MediaDir + "/DCIM/100APPLE/notes.txt");
            Jpeg(MediaDir + "/DCIM/.MISC/IMG_0009.JPG", 10, 10);
            // a video whose preview frame is no image gets no preview
            Put(MediaDir + "/DCIM/100APPLE/IMG_0005.MOV");
            Put(MediaDir + "/DCIM/100APPLE/.MISC/IMG_0005.JPG");
            IPhoneDevice phone = Connect();

            Assert.True(phone.IsSupportCameraRoll());
            string[] files = phone.CameraRoll.OrderBy(f => f).ToArray();
            // Sorted, because the camera roll returns paths in no fixed order.
            Assert.Equal(new[] { "/DCIM/100APPLE/IMG_0001.JPG", "/DCIM/100APPLE/IMG_0002.PNG", "/DCIM/100APPLE/IMG_0003.MOV", "/DCIM/100APPLE/IMG_0004.MOV", "/DCIM/100APPLE/IMG_0005.MOV" }, files);

            List<double> loaded = new List<double>();
            phone.LoadCameraRollProgress += (s, e) => loaded.Add(e.Percent);
            Assert.True(phone.LoadCameraRollSmallPhotos());
            // One report after each of the five files, as a fraction from 0.2 to 1, not a percent.
            Assert.Equal(new[] { 0.2, 0.4, 0.6, 0.8, 1 }, loaded);
            // IMG_0005.MOV has no usable preview, so even asking for it again leaves four loaded.
            phone.LoadCameraRollSmallPhotos(files[4]);
            Assert.Equal(4, phone.LoadedCameraRoll.Count);
            // Small photos are scaled so the longer side is 320: 400x300 gives 320x240, 100x200 is
            // enlarged to 160x320, and 150x100 gives 320x213.
            Assert.Equal(new Size(320, 240), phone.CameraRollSmallPhotos[files[0]].Size);
            Assert.Equal(new Size(160, 320), phone.CameraRollSmallPhotos[files[1]].Size);
            Assert.Equal(new Size(320, 160), phone.CameraRollSmallPhotos[files[2]].Size);
            Assert.Equal(new Size(320, 213), phone.CameraRollSmallPhotos[files[3]].Size);

            List<string> progress = new List<string>();
            phone.ExportCameraRollProgress += (s, e) => progress.Add(e.Path);
            // Clearing the path skips that file without writing or counting it.
            phone.CameraRollCheckFilePath += (s, e) => { if (e.FilePath.EndsWith("IMG_0002.PNG")) e.FilePath = ""; };
            ExportResult result = new ExportResult();
            // With 3 the export handles only the first three files and returns false; of those,
            // the cleared PNG is skipped, leaving 2 photos.
            Assert.False(phone.ExportCameraRoll(_out, files.ToList(), 3, result));
            Assert.Equal(files.Take(3), progress);
            Assert.Equal(2, result.Photos);
            // Exported files keep their own names and land directly in the output folder.
            Assert.Equal(new[] { "IMG_0001.JPG", "IMG_0003.MOV" }, Directory.GetFiles(_out).Select(Path.GetFileName).OrderBy(f => f));

            bool stop = false;
            // This second handler runs alongside the first, and with stop true it cancels the
            // first file, so the export returns false.
            phone.CameraRollCheckFilePath += (s, e) => e.Continue = !stop;
            stop = true;
            Assert.False(phone.ExportCameraRoll(_out, files.ToList(), -1, new ExportResult()));
        }

        [Fact]
        public void TracksAndPhotosOfThePhoneExport()
        {
            // The track with kind 0x00400000 is the one read back as MediaType.Book.
            MediaLibrary("Library",
                new object[] { "Song", "iTunes_Control/Music/F00/ABCD.mp3", 1 },
                new object[] { "Story", "Books/Story.epub", 0x00400000 });
            Put(MediaDir + "/iTunes_Control/Music/F00/ABCD.mp3", new byte[] { 9, 9, 9 });
            // The book is a folder of files on the phone; the export zips it into one .epub file.
            Put(MediaDir + "/Books/Story.epub/mimetype", new byte[] { 1 });
            Put(MediaDir + "/Books/Story.epub/OPS/page.xhtml", new byte[] { 2, 2 });
            // Album 5 "Holiday" holds asset 1 through Z_8ASSETS; album 6 holds nothing and is not
            // listed in Albums. The asset's directory and file name give its FullSizeFile.
            PlayerFolder.Sql(Root + MediaDir + "/PhotoData/Photos.sqlite", @"create table ZGENERICALBUM (Z_PK integer, ZTITLE text);
                create table ZGENERICASSET (Z_PK integer, ZDIRECTORY text, ZFILENAME text, ZTHUMBNAILINDEX integer);
                create table Z_8ASSETS (Z_8ALBUMS integer, Z_14ASSETS integer);
                insert into ZGENERICALBUM values (5, @p0); insert into ZGENERICALBUM values (6, 'Photos');
                insert into ZGENERICASSET values (1, 'DCIM/100APPLE', @p1, 0);
                insert into Z_8ASSETS values (5, 1);", "Holiday", "IMG_0001.JPG");
            string jpeg = Jpeg(MediaDir + "/DCIM/100APPLE/IMG_0001.JPG", 40, 30);
            IPhoneDevice phone = Connect();

            TrackDatabaseBase tracks = phone.TrackDatabase;
            Assert.Equal(new[] { "Song", "Story" }, tracks.Tracks.Select(t => t.Title).OrderBy(t => t));
            Assert.Equal("/Books/Story.epub", tracks.Tracks.Single(t => t.Type == MediaType.Book).FilePath);
            ExportResult result = new ExportResult();
            string music = Path.Combine(_out, "Music"), books = Path.Combine(_out, "Books");
            // SubFolderRule.Album puts each track into a folder named after its album ("Album"),
            // under the music or books folder by its kind, named after its title with the source's
            // extension.
            Assert.True(tracks.ExportTracks(music, null, null, null, null, books, null, tracks.Tracks, SubFolderRule.Album, -1, null, result));
            Assert.Equal(new byte[] { 9, 9, 9 }, File.ReadAllBytes(Path.Combine(music, "Album", "Song.mp3")));
            // Ordinal order puts "OPS/page.xhtml" before "mimetype" because upper-case letters
            // sort before lower-case ones.
            using (ZipFile zip = new ZipFile(Path.Combine(books, "Album", "Story.epub")))
                Assert.Equal(new[] { "OPS/page.xhtml", "mimetype" }, zip.Cast<ZipEntry>().Where(e => e.IsFile).Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(1, result.Music);
            Assert.Equal(1, result.Books);

            PhotoDatabaseBase db = phone.PhotoDatabase;
            Assert.Equal("/DCIM/100APPLE/IMG_0001.JPG", db.Photos.Single().FullSizeFile);
            Assert.Equal(new[] { "Holiday" }, db.Albums.Select(a => a.Name));
            result = new ExportResult();
            Assert.True(db.ExportAlbums(_out, db.Albums, -1, result));
            // The album exports to a folder named after it, and the photo is copied byte for byte
            // under its own name.
            Assert.Equal(File.ReadAllBytes(jpeg), File.ReadAllBytes(Path.Combine(_out, "Holiday", "IMG_0001.JPG")));
            Assert.Equal(1, result.Photos);
        }

        [Fact]
        public void BackupOfAPhoneThatIsNotJailbroken()
        {
            Environment.SetEnvironmentVariable("IPOD_PHONE_SERIAL", "5ee5ee5ee5ee5ee5ee5ee5ee5ee5ee5ee5ee5ee5");
            // The three databases sit under Library, outside the Media folder that is the phone's
            // "/"; Backup must still fetch them.
            Put("private/var/mobile/Library/SMS/sms.db", new byte[] { 1 });
            Put("private/var/mobile/Library/AddressBook/AddressBook.sqlitedb", new byte[] { 2 });
            Put("private/var/mobile/Library/CallHistory/call_history.db", new byte[] { 3 });
            // The Media folder has to exist even though this test puts no media in it.
            Directory.CreateDirectory(Path.Combine(Root, MediaDir));
            string path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                // Backup starts the program by its bare name: it is found on PATH
                Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + path);
                IPhoneDevice phone = Connect();

                Assert.True(phone.Backup());
                Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(phone.SmsDbPath));
                Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(phone.AddressBookDbPath));
                Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(phone.CallDbPath));
            }
            finally
            {
                // PATH is not in Settings, so it is restored here even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void PathsResolveDotsAndAbsolutePathsAgainstTheCurrentDirectory()
        {
            Put(MediaDir + "/DCIM/100APPLE/IMG_0001.JPG");
            Put(MediaDir + "/DCIM/101APPLE/IMG_0002.JPG", new byte[5]);
            IPhoneDevice phone = Connect();
            // Relative paths from here on resolve against /DCIM/100APPLE.
            phone.CurrentDirectory = "/DCIM/100APPLE";

            Assert.Equal(new[] { "IMG_0001.JPG" }, phone.GetFiles("."));
            Assert.Equal(new[] { "IMG_0002.JPG" }, phone.GetFiles("../101APPLE/"));
            // An absolute path starts from the root, and ".." at the root stays at the root, so
            // this is /DCIM/101APPLE.
            Assert.Equal(new[] { "IMG_0002.JPG" }, phone.GetFiles("/../../DCIM/./101APPLE"));
            // An empty path lists the root, not the current directory.
            Assert.Equal(new[] { "DCIM" }, phone.GetDirectories(""));
            using (Stream s = phone.OpenRead("../101APPLE/IMG_0002.JPG"))
                Assert.Equal(5, s.Length);
            // The relative value "DCIM" ends up as /DCIM, as the listing of "." shows.
            phone.CurrentDirectory = "DCIM";
            Assert.Equal(new[] { "100APPLE", "101APPLE" }, phone.GetDirectories(".").OrderBy(d => d));
        }

        [Fact]
        public void Afc2MakesTheWholeFolderTheJailbrokenPhonesRoot()
        {
            Put(MediaDir + "/DCIM/100APPLE/IMG_0001.JPG");
            Put("private/var/mobile/Library/SMS/sms.db");
            IPhoneDevice phone = Connect(true);

            Assert.True(phone.JailBreak);
            // Jailbroken, the whole folder is the phone's root, so media paths carry the full
            // /private/var/mobile/Media prefix.
            Assert.Equal("/private/var/mobile/Media/", phone.MountPoint);
            Assert.Equal("/private/var/mobile/Media/DCIM", phone.DcimPath);
            Assert.Equal("/private/var/mobile/Media/iTunes_Control/", phone.ControlPath);
            Assert.Equal(new[] { "private" }, phone.GetDirectories("/"));
            Assert.True(phone.FileExists(phone.SmsDbPath));
            Assert.Equal(new[] { "/private/var/mobile/Media/DCIM/100APPLE/IMG_0001.JPG" }, phone.CameraRoll);

            // Clearing the setting, with the folder still present, disconnects the phone.
            Environment.SetEnvironmentVariable("IPOD_PHONE_ROOT", null);
            Wait(() => _disconnected.Count > 0);
            // Init is not called again; setting IPOD_PHONE_ROOT once more connects a second, not
            // jailbroken phone.
            phone = Connect(false);

            Assert.False(phone.JailBreak);
            Assert.Equal("/", phone.MountPoint);
            Assert.Equal("/DCIM", phone.DcimPath);
            Assert.Equal(new[] { "DCIM" }, phone.GetDirectories("/"));
            // Not jailbroken, only the Media folder can be reached, so the SMS database is out of
            // sight.
            Assert.False(phone.FileExists("/private/var/mobile/Library/SMS/sms.db"));
            Assert.Equal(new[] { "/DCIM/100APPLE/IMG_0001.JPG" }, phone.CameraRoll);
        }
    }
}
