using System;
using System.IO;
using IPod;
using IPod.iPodSupport;

namespace Example
{
    /// <summary>
    /// Lists what a player folder holds and exports its tracks and photos.
    /// Usage: Example.exe PLAYER_FOLDER EXPORT_FOLDER
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Example.exe PLAYER_FOLDER EXPORT_FOLDER");
                return 1;
            }
            string root = Path.GetFullPath(args[0]).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string controlDir = Directory.Exists(Path.Combine(root, "iPod_Control", "iTunes")) ? "iPod_Control" : "iTunes_Control";
            DriveInfo drive = new DriveInfo(root);
            IPodDevice player = new IPodDevice(new FlashDiskInfo { Root = root, Size = (ulong)drive.TotalSize, FreeSpace = (ulong)drive.AvailableFreeSpace }, controlDir);

            Console.WriteLine("Player: " + player.Name);
            TrackDatabaseBase tracks = player.TrackDatabase;
            foreach (TrackBase track in tracks.Tracks)
            {
                Console.WriteLine("Track: {0} - {1} ({2}, {3})", track.Artist, track.Title, track.Type, track.Duration);
            }
            foreach (PlaylistBase playlist in tracks.Playlists)
            {
                Console.WriteLine("Playlist: {0} ({1} tracks)", playlist.Name, playlist.Tracks.Count);
            }
            if (player.IsSupportVoiceMemo())
            {
                foreach (TrackBase memo in player.VoiceMemoDatabase.Memos)
                {
                    Console.WriteLine("Voice memo: {0} ({1})", memo.Title, memo.Duration);
                }
            }
            foreach (PhotoBase photo in player.PhotoDatabase.Photos)
            {
                Console.WriteLine("Photo: {0} ({1})", photo.Title, photo.Album == null ? "no album" : photo.Album.Name);
            }

            string dir = args[1];
            ExportResult result = new ExportResult();
            tracks.ExportTracks(Path.Combine(dir, "Music"), Path.Combine(dir, "Movies"), Path.Combine(dir, "TV Shows"), Path.Combine(dir, "Podcasts"),
                Path.Combine(dir, "Audiobooks"), Path.Combine(dir, "Books"), Path.Combine(dir, "Ringtones"), tracks.Tracks, SubFolderRule.ArtistAlbum, -1, null, result);
            Directory.CreateDirectory(Path.Combine(dir, "Photos"));
            player.PhotoDatabase.ExportPhotos(Path.Combine(dir, "Photos"), player.PhotoDatabase.Photos, -1, result);
            Console.WriteLine("Exported: {0} music, {1} movies, {2} TV shows, {3} podcasts, {4} audiobooks, {5} books, {6} ringtones, {7} photos",
                result.Music, result.Movies, result.TVShows, result.Podcasts, result.Audiobooks, result.Books, result.Ringtones, result.Photos);
            return 0;
        }
    }
}
