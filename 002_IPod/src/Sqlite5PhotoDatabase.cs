/*
 * Reads a device's Photos.sqlite into the base class's photo, album and master-album collections,
 * and uses the ithmb thumbnail files for previews and for exports where no full-size file is
 * copied. The constructor copies the database to the log folder, loads it through Reload and then
 * picks a thumbnail file, which LoadSmallPhotos and ExportIthmb both depend on. Reload works on a
 * temporary copy and reads albums first, then assets, then the album-asset join table, so each
 * join row can be resolved by id against both lookups. Empty system albums are dropped at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data.SQLite;
using JcControl;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using IPod.IThmbSupport;

namespace IPod
{
    public class Sqlite5PhotoDatabase : PhotoDatabaseBase
    {
        public const string LibraryFile = "Photos.sqlite";
        private string _smallFile;
        private string _largeFile;

        /// <summary>
        /// Built from the mount point and the device separator, e.g. mount point "E:\" and '\' give
        /// "E:\PhotoData\Thumbnails\". Each thumbnail path below is this prefix plus a file name.
        /// </summary>
        private string ThumbnailsDir
        {
            get
            {
                return string.Format("{0}PhotoData{1}Thumbnails{1}", _device.MountPoint, _device.DirectorySeparatorChar);
            }
        }

        private string Thumbnail120Path
        {
            get
            {
                return ThumbnailsDir + "120x120.ithmb";
            }
        }

        private string Thumbnail158Path
        {
            get
            {
                return ThumbnailsDir + "158x158.ithmb";
            }
        }

        private string Thumbnail166Path
        {
            get
            {
                return ThumbnailsDir + "166x166.ithmb";
            }
        }

        private string Thumbnail3319Path
        {
            get
            {
                return ThumbnailsDir + "3319.ithmb";
            }
        }

        private string LibraryPath
        {
            get
            {
                return string.Format("{0}PhotoData{1}{2}", _device.MountPoint, _device.DirectorySeparatorChar, LibraryFile);
            }
        }

        /// <summary>
        /// Reload fills the collections first, and the thumbnail choice does not affect them. Files
        /// are tried from 166x166 down to 3319, and the first one that exists serves both small
        /// previews and exports. If none exists both fields stay null, so LoadSmallPhotos loads
        /// nothing and ExportIthmb writes nothing while still reporting success.
        /// </summary>
        internal Sqlite5PhotoDatabase(Device device)
        {
            _device = device;
            DumpDbFile();
            Reload();

            //prefer 166x166
            if (_device.FileExists(Thumbnail166Path))
            {
                _smallFile = Thumbnail166Path;
                _largeFile = Thumbnail166Path;
            }
            else if (_device.FileExists(Thumbnail158Path))
            {
                _smallFile = Thumbnail158Path;
                _largeFile = Thumbnail158Path;
            }
            else if (_device.FileExists(Thumbnail120Path))
            {
                _smallFile = Thumbnail120Path;
                _largeFile = Thumbnail120Path;
            }
            else if (_device.FileExists(Thumbnail3319Path))
            {
                _smallFile = Thumbnail3319Path;
                _largeFile = Thumbnail3319Path;
            }
        }

        /// <summary>
        /// Keeps a copy of the database in the log folder. Any failure is swallowed, so a failed
        /// copy never stops the library from loading.
        /// </summary>
        private void DumpDbFile()
        {
            try
            {
                if (_device.FileExists(LibraryPath))
                {
                    _device.CopyOutSqlite(LibraryPath, Path.Combine(JcUtility.GetLogDir(), LibraryFile), true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when the database is missing or zero bytes, which leaves the collections
        /// empty and MasterAlbum null.
        /// </summary>
        private void Reload()
        {
            //skip if library file doesn't exist or file is empty
            if (!_device.FileExists(LibraryPath) || _device.GetFileSize(LibraryPath) == 0)
            {
                return;
            }

            //copy photos.sqlite to temp folder
            string tmpFile = Path.GetTempFileName();
            // All queries run against this local temporary copy rather than the file on the
            // device.
            _device.CopyOutSqlite(LibraryPath, tmpFile, true);

            // Maps album id to album for resolving the join table. It holds the master album under
            // id 0 and every titled album, while _albums receives only the titled ones.
            Dictionary<Int64, AlbumBase> albums = new Dictionary<long, AlbumBase>();
            AlbumBase master = new AlbumBase();
            master.Id = 0;
            master.Name = "Photo Library";
            albums.Add(master.Id, master);

            _masterAlbum = master;

            //open Photos.sqlite
            using (SQLiteConnection con = new SQLiteConnection(string.Format("data source=\"{0}\"", tmpFile)))
            {
                con.Open();

                //check if zgenericalbum exist
                SQLiteCommand cmd = new SQLiteCommand("select count(*) from sqlite_master where type='table' and name='ZGENERICALBUM'", con);
                // Without the album table nothing else is read, so the master album exists but has
                // no photos.
                if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                {
                    return;
                }

                //##get album list
                cmd = new SQLiteCommand("select * from zgenericalbum", con);

                using (IDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        Int64 id = Convert.ToInt64(r["z_pk"]);
                        string title = Convert.ToString(r["ztitle"]);

                        //skip if title is empty
                        if (!string.IsNullOrEmpty(title))
                        {
                            // Untitled albums are never registered, so join rows that point at
                            // them are ignored later.
                            AlbumBase album = new AlbumBase();
                            album.Id = id;
                            album.Name = title;

                            // An album row whose z_pk is 0, or repeats an earlier one, makes this
                            // Add throw.
                            albums.Add(id, album);
                            _albums.Add(album);
                        }
                    }
                }

                //##get photo list

                cmd = new SQLiteCommand("select * from zgenericasset", con);

                using (IDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string directory = Convert.ToString(r["zdirectory"]);
                        string filename = Convert.ToString(r["zfilename"]);

                        // Rows without a directory or file name are skipped and so can't join any
                        // album. Every photo kept here also goes into the master album.
                        if (!string.IsNullOrEmpty(directory) && !string.IsNullOrEmpty(filename))
                        {
                            PhotoBase p = new PhotoBase();
                            p.Id = Convert.ToInt64(r["z_pk"]);
                            p.ThumbnailIndex = Convert.ToInt64(r["zthumbnailindex"]);
                            // For example, mount point "E:\", directory "DCIM\100APPLE" and file
                            // "IMG_0001.JPG" give "E:\DCIM\100APPLE\IMG_0001.JPG", and the title
                            // becomes "IMG_0001".
                            p.FullSizeFile = string.Format("{0}{1}{2}{3}", _device.MountPoint, directory, _device.DirectorySeparatorChar, filename);
                            p.Title = Path.GetFileNameWithoutExtension(filename);

                            _photos.Add(p.Id, p);
                            _masterAlbum.Photos.Add(p);
                        }
                    }
                }
                //##end get photo list

                //##get album photo relations

                cmd = new SQLiteCommand("select count(*) from sqlite_master where type='table' and name='z_6assets'", con);
                // The join table's name and columns differ by schema. The three layouts z_6assets,
                // Z_8ASSETS and Z_11ASSETS are checked in that order, and only the first one
                // present is read.
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                {
                    cmd = new SQLiteCommand("select * from z_6assets", con);

                    using (IDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Rows naming an unknown album or a photo that wasn't loaded are
                            // skipped. A photo in several albums is added to each album's list,
                            // but its Album property keeps only the last one read.
                            Int64 albumId = Convert.ToInt64(r["z_6albums"]);
                            Int64 id = Convert.ToInt64(r["z_11assets"]);

                            if (albums.ContainsKey(albumId))
                            {
                                AlbumBase al = albums[albumId];

                                //add to album list
                                if (_photos.ContainsKey(id))
                                {
                                    PhotoBase p = _photos[id];
                                    p.Album = al;
                                    al.Photos.Add(p);
                                }
                            }
                        }
                    }
                }
                else
                {
                    cmd = new SQLiteCommand("select count(*) from sqlite_master where type='table' and name='Z_8ASSETS'", con);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        cmd = new SQLiteCommand("select * from z_8assets", con);

                        using (IDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                Int64 albumId = Convert.ToInt64(r["z_8albums"]);
                                Int64 id = Convert.ToInt64(r["z_14assets"]);

                                if (albums.ContainsKey(albumId))
                                {
                                    AlbumBase al = albums[albumId];

                                    //add to album list
                                    if (_photos.ContainsKey(id))
                                    {
                                        PhotoBase p = _photos[id];
                                        p.Album = al;
                                        al.Photos.Add(p);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        cmd = new SQLiteCommand("select count(*) from sqlite_master where type='table' and name='Z_11ASSETS'", con);
                        if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                        {
                            cmd = new SQLiteCommand("select * from z_11assets", con);

                            using (IDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    Int64 albumId = Convert.ToInt64(r["z_11albums"]);
                                    Int64 id = Convert.ToInt64(r["z_17assets"]);

                                    if (albums.ContainsKey(albumId))
                                    {
                                        AlbumBase al = albums[albumId];

                                        //add to album list
                                        if (_photos.ContainsKey(id))
                                        {
                                            PhotoBase p = _photos[id];
                                            p.Album = al;
                                            al.Photos.Add(p);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                //##end get album photo relations

                // filter album
                for (int i = _albums.Count - 1; i >= 0; i--)
                {
                    // Walks backwards so that RemoveAt does not shift the items still to be
                    // checked.
                    if (FilterAlbum(_albums[i]))
                    {
                        _albums.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// True only for an album with no photos whose name is one of these fixed names. A
        /// non-empty album with such a name is kept, and so is an empty album with any other name.
        /// </summary>
        private bool FilterAlbum(AlbumBase album)
        {
            if (album.Photos.Count == 0)
            {
                if (album.Name == "progress-sync" ||
                    album.Name == "progress-fs-import" ||
                    album.Name == "progress-ota-restore" ||
                    album.Name == "Photos" ||
                    album.Name == "Photo Stream" ||
                    album.Name == "Photo Library" ||
                    album.Name == "My Photo Stream")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the photo's thumbnail as a JPEG named by its id, e.g. id 42 gives "42.jpg" in
        /// dir. It follows the same CheckFilePath rules as full-size copies: false stops the export
        /// and an empty path skips the photo.
        /// </summary>
        protected override bool ExportIthmb(PhotoBase p, IThmb ithmb, string dir, ExportResult result)
        {
            if (!string.IsNullOrEmpty(_largeFile))
            {
                string filePath = Path.Combine(dir, p.Id + ".jpg");
                if (!OnCheckFilePath(ref filePath))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(filePath))
                {
                    return true;
                }

                Bitmap bmp = ithmb.Convert(_largeFile, p.ThumbnailIndex);
                bmp.Save(filePath, ImageFormat.Jpeg);
                // Releases the bitmap's GDI+ resources straight after saving rather than holding
                // one per exported photo.
                bmp.Dispose();
                result.Photos++;
            }
            return true;
        }

        /// <summary>
        /// Prefixes the mount point to the given path as it is, with no separator added.
        /// </summary>
        internal override string GetFileSystemPath(string path)
        {
            return _device.MountPoint + path;
        }

        /// <summary>
        /// Opens its own IThmb on each call. Loaded is set only when p is not null and a thumbnail
        /// file was chosen, so a photo that could not be loaded keeps Loaded unchanged.
        /// </summary>
        public override void LoadSmallPhotos(PhotoBase p)
        {
            using (IThmb ithmb = new IThmb(_device))
            {
                if (p != null && !string.IsNullOrEmpty(_smallFile))
                {
                    p.SmallPhoto = ithmb.Convert(_smallFile, p.ThumbnailIndex);
                    p.Loaded = true;
                }
            }
        }
    }
}
