namespace IPod
{
    public enum MediaType
    {
        AudioVideo,
        Audio,
        Video,
        Podcast,
        VideoPodcast,
        Audiobook,
        MusicVideo,
        TVShow,
        Ringtone,
        Book,
        Movie
    }

    /// <summary>
    /// The subfolders an exported track goes into. ArtistAlbum puts it under artist, then album.
    /// </summary>
    public enum SubFolderRule
    {
        ArtistAlbum,
        Album,
        Artist,
        Genre
    }

    /// <summary>
    /// Normal keeps exported files in a folder of their own; Advanced uses the whole disk.
    /// </summary>
    public enum DiskMode
    {
        Normal,
        Advanced
    }
}
