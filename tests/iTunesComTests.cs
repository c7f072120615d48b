/*
 * Tests of the iTunes wrapper against a library file written by each test and pointed to by
 * ITUNESLIB_LIBRARY_XML. Helpers build that XML from track and playlist elements, after which a
 * new iTunes instance is created and its tracks, playlists, groupings and view modes are compared
 * with expected names. Changes made through one instance are checked by opening a second one,
 * which must read them back from the same file. Other tests cover conversion, waiting while COM
 * calls are disabled, the rewrite of the preferences data by DisableAutoSync, and dumping the
 * library into the log folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using iTunesCom;
using iTunesLib;
using JcControl;
using Xunit;

namespace Tests
{
    // Every test gets its own player library file (ITUNESLIB_LIBRARY_XML) in its own folder; the
    // setting is put back after it.
    public class iTunesComTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and library
        /// file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "itunescom-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The previous value is kept for Dispose; if it was null, setting null removes the
        /// variable again.
        /// </summary>
        private readonly string _library = Environment.GetEnvironmentVariable("ITUNESLIB_LIBRARY_XML");

        public iTunesComTests()
        {
            Directory.CreateDirectory(_dir);
            // Set before any iTunes is created; the file need not exist yet, as the tests that
            // never call WriteLibrary start from an empty library.
            Environment.SetEnvironmentVariable("ITUNESLIB_LIBRARY_XML", LibraryXml);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ITUNESLIB_LIBRARY_XML", _library);
            Directory.Delete(_dir, true);
        }

        private string LibraryXml => Path.Combine(_dir, "Library.xml");

        private static string PrefsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Apple Computer", "iTunes", "iTunesPrefs.xml");

        /// <summary>
        /// The file holds its own name, so it exists and is non-empty wherever a track must have a
        /// real file.
        /// </summary>
        private string NewFile(string name)
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, name);
            return path;
        }

        /// <summary>
        /// Tracks are named "t" plus the id, so TrackXml(10, ...) gives name='t10' and kind
        /// defaults to a file track.
        /// </summary>
        private static string TrackXml(int id, string location, string album, string artist, string genre, string kind = "ITTrackKindFile")
        {
            return string.Format("<track id='{0}' kind='{5}' name='t{0}' location='{1}' album='{2}' artist='{3}' genre='{4}'/>", id, location, album, artist, genre, kind);
        }

        private void WriteLibrary(params string[] items)
        {
            File.WriteAllText(LibraryXml, "<library>" + string.Concat(items) + "</library>");
        }

        /// <summary>
        /// Tracks and playlists both map to their names; any other item fails the cast to Playlist.
        /// </summary>
        private static string[] Names(IEnumerable items)
        {
            return items.Cast<object>().Select(o => o is Track ? ((Track)o).Name : ((Playlist)o).Name).ToArray();
        }

        // Writes the player's preferences where DisableAutoSync looks (in the test's own
        // application data), runs it and gives back the text it leaves.
        private static string DisableAutoSync(string contents)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
            File.WriteAllText(PrefsPath, contents);
            iTunes.DisableAutoSync();
            return File.ReadAllText(PrefsPath);
        }

        private static string Prefs(byte[] data, string key = "Preferences:130")
        {
            return "<plist>\n\t<key>" + key + "</key>\n\t<data>" + Convert.ToBase64String(data) + "</data>\n</plist>\n";
        }

        /// <summary>
        /// 14500 bytes following i*7+1 wrapped to a byte, with byte 14479 replaced by the flag, so
        /// only that byte differs between 0 and 1.
        /// </summary>
        private static byte[] PrefsData(byte flag)
        {
            var data = Enumerable.Range(0, 14500).Select(i => (byte)(i * 7 + 1)).ToArray();
            data[14479] = flag;
            return data;
        }

        [Fact]
        public void DetectsThePlayerAndItsVersion()
        {
            Assert.True(iTunes.Detect());
            Assert.True(iTunes.CheckVersion());
        }

        [Fact]
        public void BrowsesTracksPlaylistsAndGroupings()
        {
            WriteLibrary(
                TrackXml(10, NewFile("a.mp3"), "Alpha", "Ann", "Rock"),
                TrackXml(11, NewFile("b.mp3"), "Alpha", "Bob", "Pop"),
                TrackXml(12, NewFile("c.m4a"), "Beta", "Ann", "Rock"),
                TrackXml(13, NewFile("v.m4v"), "Gamma", "Cy", "Film"),
                TrackXml(14, "http://127.0.0.1/radio", "", "", "", "ITTrackKindURL"),
                "<playlist id='20' name='Mix' tracks='12 10'/>");
            var it = new iTunes();

            // The library playlist holds all five tracks, the URL track included.
            Assert.Equal(5, it.LibraryPlaylist.Tracks.Count);
            Assert.Equal(new[] { "t10", "t11", "t12", "t13", "t14" }, Names(it.Tracks));
            Assert.IsType<UrlTrack>(it.Tracks.ItemByName("t14"));
            // Library, Music and Movies come first, then the user playlist.
            Assert.Equal(new[] { "Library", "Music", "Movies", "Mix" }, Names(it.Playlists));
            Assert.IsType<LibraryPlaylist>(it.Playlists[0]);
            var mix = it.Playlists.ItemByName("Mix").Tracks;
            // Order follows the tracks attribute '12 10', not the ids.
            Assert.Equal(new[] { "t12", "t10" }, Names(mix));
            // Play order is the place within the collection asked.
            Assert.Equal("t10", mix.ItemByPlayOrder(2)?.Name);
            // Play order is 1-based: the first item has index 1, and 3 is past the two items, so
            // it gives null.
            Assert.Equal(1, mix[0].PlayOrderIndex);
            Assert.Null(mix.ItemByPlayOrder(3));
            // Music gets t10 to t12, Movies only t13, and the URL track t14 lands in neither.
            Assert.Equal(new[] { "t10", "t11", "t12" }, Names(it.MusicPlaylist.Tracks));
            Assert.Equal(new[] { "t13" }, Names(it.MoviesPlaylist.Tracks));

            // Groupings come from the music playlist only.
            Assert.Equal(new[] { "Alpha", "Beta" }, it.Albums.Keys.ToArray());
            Assert.Equal(new[] { "t10", "t11" }, Names(it.Albums["Alpha"]));
            Assert.Equal(new[] { "t10", "t12" }, Names(it.Artists["Ann"]));
            // Keys keep first-seen order, Rock from t10 before Pop from t11; Film is absent
            // because t13 is not in Music.
            Assert.Equal(new[] { "Rock", "Pop" }, it.Genres.Keys.ToArray());
        }

        [Fact]
        public void TracksWithoutFileAreFileTracksWhoseFileIsMissing()
        {
            WriteLibrary(
                TrackXml(10, NewFile("here.mp3"), "Alpha", "Ann", "Rock"),
                TrackXml(11, Path.Combine(_dir, "gone.mp3"), "Alpha", "Ann", "Rock"),
                TrackXml(12, Path.Combine(_dir, "gone2.mp3"), "Beta", "Bob", "Pop"),
                TrackXml(13, "http://127.0.0.1/radio", "", "", "", "ITTrackKindURL"));
            var it = new iTunes();

            // AllTracks counts the URL track too (4), while TracksWithoutFile counts only file
            // tracks whose file is gone, t11 and t12.
            Assert.Equal(4, it.Tracks.GetCountByViewMode(ViewMode.AllTracks));
            Assert.Equal(2, it.Tracks.GetCountByViewMode(ViewMode.TracksWithoutFile));
            Assert.Equal(new[] { "t11", "t12" }, Names(it.Tracks.GetListByViewMode(ViewMode.TracksWithoutFile)));
            // Grouping counts follow the same view modes: Alpha has t10 with a file and t11
            // without, so 2 and 1.
            Assert.Equal(2, it.GetAlbumTrackCount("Alpha", ViewMode.AllTracks));
            Assert.Equal(1, it.GetAlbumTrackCount("Alpha", ViewMode.TracksWithoutFile));
            Assert.Equal(new[] { "t11" }, Names(it.GetAlbumTracks("Alpha", ViewMode.TracksWithoutFile)));
            Assert.Equal(1, it.GetArtistTrackCount("Bob", ViewMode.TracksWithoutFile));
            Assert.Equal(new[] { "t10", "t11" }, Names(it.GetArtistTracks("Ann", ViewMode.AllTracks)));
            Assert.Equal(2, it.GetGenreTrackCount("Rock", ViewMode.AllTracks));
            Assert.Equal(new[] { "t12" }, Names(it.GetGenreTracks("Pop", ViewMode.TracksWithoutFile)));
        }

        [Fact]
        public void UserPlaylistTreeKeepsPlainPlaylistsAndFoldersOnly()
        {
            WriteLibrary(
                "<playlist id='20' name='Plain'/>",
                "<playlist id='21' name='Smart' smart='true'/>",
                "<playlist id='22' name='Folder' special='ITUserPlaylistSpecialKindFolder'/>",
                "<playlist id='23' name='SmartInFolder' smart='true' parent='22'/>",
                "<playlist id='24' name='PlainInFolder' parent='22'/>",
                "<playlist id='25' name='SubFolder' special='ITUserPlaylistSpecialKindFolder' parent='22'/>");
            var it = new iTunes();

            // Smart playlists are dropped at any level; only top-level items are listed, with
            // folder contents under Children.
            Assert.Equal(new[] { "Plain", "Folder" }, Names(it.UserPlaylists));
            Assert.True(it.UserPlaylists[1].IsFolder);
            Assert.Equal(new[] { "PlainInFolder", "SubFolder" }, Names(it.UserPlaylists[1].Children));
            // A plain playlist gives an empty Children, not null.
            Assert.Empty(it.UserPlaylists[0].Children);
        }

        [Fact]
        public void ChangesTheLibraryForTheNextApplication()
        {
            var it = new iTunes();
            // The added track is named after its file without the extension.
            Assert.Equal("a", it.LibraryPlaylist.AddFile(NewFile("a.mp3")).Tracks[0].Name);
            var mix = it.CreatePlaylist("Mix");
            var b = mix.AddFile(NewFile("b.m4v")).Tracks[0];
            var folder = it.CreateFolder("Folder");
            // Adding b to Inner does not make a new library track: the reopened library holds only
            // a and b.
            folder.CreatePlaylist("Inner").AddTrack(b);
            folder.CreateFolder("Sub");
            it.CreatePlaylist("Gone").Delete();
            var old = it.CreateFolder("Old");
            old.CreateFolder("OldSub").CreatePlaylist("InOld");
            // Deleting a folder also removes the playlists inside it, so InOld is gone.
            old.Delete();
            it.LibraryPlaylist.AddFile(NewFile("c.mp3")).Tracks[0].Delete();

            // A new instance rereads the library file, so every change above must already be
            // written there.
            var again = new iTunes();
            Assert.Equal(new[] { "a", "b" }, Names(again.Tracks));
            Assert.Equal(new[] { "b" }, Names(again.Playlists.ItemByName("Mix").Tracks));
            Assert.Null(again.Playlists.ItemByName("Gone"));
            Assert.Null(again.Playlists.ItemByName("InOld"));
            Assert.Equal(new[] { "Mix", "Folder" }, Names(again.UserPlaylists));
            var children = again.UserPlaylists[1].Children;
            Assert.Equal(new[] { "Inner", "Sub" }, Names(children));
            Assert.Equal(new[] { "b" }, Names(children[0].Tracks));
            Assert.True(children[1].IsFolder);
        }

        [Fact]
        public void ConvertsMinimizesAndQuits()
        {
            var it = new iTunes();
            // Conversion is already done when ConvertFile returns: not in progress, progress equal
            // to max, named after the file, with a converted file at the track's Location.
            var status = it.ConvertFile(NewFile("song.wav"));
            string name;
            int progress, max;
            status.GetConversionStatus(out name, out progress, out max);
            Assert.False(status.InProgress);
            Assert.Equal("song", name);
            Assert.Equal(max, progress);
            Assert.True(File.Exists(((FileOrCdTrack)status.Tracks[0]).Location));

            it.Minimized = true;
            Assert.True(it.Minimized);
            it.Quit();
            // The converted track is still in the library read by a new instance after Quit.
            Assert.Equal(new[] { "song" }, Names(new iTunes().Tracks));
        }

        [Fact]
        public void CallsWaitWhileThePlayerHasThemDisabled()
        {
            var it = new iTunes();
            // Disabling is static and affects every instance; the finally re-enables calls so a
            // failed assert does not leave them off for later tests.
            iTunesAppClass.DisableCOMCalls(ITCOMDisabledReason.ITCOMDisabledReasonOther);
            try
            {
                Assert.True(it.Suspended);
                var call = Task.Run(() => it.Minimized = true);
                // Setting Minimized on another task must still be waiting after 800 ms, then
                // finish within 3 s once calls are enabled.
                Assert.False(call.Wait(800));
                iTunesAppClass.EnableCOMCalls();
                Assert.True(call.Wait(3000));
                Assert.False(it.Suspended);
            }
            finally
            {
                iTunesAppClass.EnableCOMCalls();
            }
        }

        [Fact]
        public void DisableAutoSyncSetsTheFlagAndBreaksTheDataIntoLines()
        {
            var after = DisableAutoSync(Prefs(PrefsData(0)));

            // The Base64 text is cut into pieces of at most 60 characters, each after a newline
            // and two tabs, with one more newline and two tabs before the closing tag: 14500 bytes
            // give 19336 characters, so 322 full lines and one of 16.
            var lines = Regex.Replace(Convert.ToBase64String(PrefsData(1)), ".{1,60}", "\n\t\t$0") + "\n\t\t";
            Assert.Equal("<plist>\n\t<key>Preferences:130</key>\n\t<data>" + lines + "</data>\n</plist>\n", after);

            // Text outside ASCII is kept, and a file that gets shorter keeps nothing of its old end.
            var named = "<plist>\n\t<key>Name</key>\n\t<string>Café Müller</string>\n\t<key>Preferences:130</key>\n\t<data>";
            // The input uses four tabs, the output two, so the rewritten file is shorter than the
            // old one.
            var indented = Regex.Replace(Convert.ToBase64String(PrefsData(0)), ".{1,60}", "\n\t\t\t\t$0");
            Assert.Equal(named + lines + "</data>\n</plist>\n", DisableAutoSync(named + indented + "</data>\n</plist>\n"));
        }

        [Fact]
        public void DisableAutoSyncLeavesTheFileAloneWhenSetMissingOrShort()
        {
            // Left unchanged: a flag already set, another key, data of 100 bytes that cannot reach
            // offset 14479, and a string value instead of data.
            foreach (var prefs in new[]
            {
                Prefs(PrefsData(1)),
                Prefs(PrefsData(0), "Preferences:131"),
                Prefs(new byte[100]),
                "<plist>\n\t<key>Preferences:130</key>\n\t<string>x</string>\n</plist>\n"
            })
            {
                Assert.Equal(prefs, DisableAutoSync(prefs));
            }
        }

        [Fact]
        public void DumpsTheLibraryIntoTheLogFolder()
        {
            var it = new iTunes();
            it.LibraryPlaylist.AddFile(NewFile("a.mp3"));
            var dump = Path.Combine(JcUtility.GetLogDir(), "Library.xml");

            it.DumpDbFile();
            // The dump is the library file's text unchanged, including the track just added.
            Assert.Equal(File.ReadAllText(LibraryXml), File.ReadAllText(dump));
        }
    }
}
