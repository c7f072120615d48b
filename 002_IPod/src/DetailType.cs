/*
 * Type numbers of mhod detail records, naming what a record carries, from titles and paths to
 * album-list fields.
 */
namespace IPod {
	// The mhod types
	internal enum DetailType {
		Title = 1,
		Location = 2,
		Album = 3,
		Artist = 4,
		Genre = 5,
		Composer = 12,
		PodcastUrl = 15,
		PodcastUrl2 = 16,
		ChapterData = 17,
		LibraryIndex = 52,
		LibraryIndex2 = 53,
		Misc = 100,
		AlbumListAlbum = 200,
		AlbumListArtist = 201,
		AlbumListPodcastUrl = 203,
		AlbumListTitle = 204
	}
}
