using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using IPod.IThmbSupport;

namespace IPod
{
    /// <summary>
    /// Library read from the binary Photos/Photo Database of players with a screen. Each image
    /// lists its thumbnails in the .ithmb files under Photos/Thumbs and may name its full-size
    /// file under Photos/Full Resolution. The database is only read.
    /// </summary>
    public class PhotoDatabase : PhotoDatabaseBase
    {
        /// <summary>
        /// One stored picture of an image: where it lies in which .ithmb file, and how IThmb
        /// decodes it.
        /// </summary>
        private class Thumbnail
        {
            public int CorrelationId;
            public string File;
            public int Offset;
            public int Size;
            public int Width;
            public int Height;
        }

        /// <summary>
        /// A photo with its thumbnails, ordered from the smallest to the largest picture.
        /// </summary>
        private class Photo : PhotoBase
        {
            public List<Thumbnail> Thumbnails = new List<Thumbnail>();
        }

        private string LibraryPath
        {
            get
            {
                // The mount point must already end with a separator, for example "E:\" gives
                // "E:\Photos\Photo Database".
                return string.Format("{0}Photos{1}Photo Database", _device.MountPoint, _device.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// The file is never written back, so readOnly changes nothing. createFresh, or a device
        /// without the file, gives an empty database with no master album.
        /// </summary>
        internal PhotoDatabase(Device device, bool readOnly, bool createFresh)
        {
            _device = device;
            if (!createFresh)
            {
                Reload();
            }
        }

        /// <summary>
        /// The file is a tree of records, each starting with a four-letter name and its header
        /// size. The mhfd header counts its mhsd data sets: type 1 holds the image list, type 2
        /// the album list, and the file list (type 3) is not needed here.
        /// </summary>
        private void Reload()
        {
            //skip if library file doesn't exist or file is empty
            if (!_device.FileExists(LibraryPath) || _device.GetFileSize(LibraryPath) == 0)
            {
                return;
            }

            byte[] data;
            using (BinaryReader reader = new BinaryReader(_device.OpenRead(LibraryPath)))
            {
                data = reader.ReadBytes((int)reader.BaseStream.Length);
            }

            int count = BitConverter.ToInt32(data, 20);
            int pos = BitConverter.ToInt32(data, 4);
            for (int i = 0; i < count; i++)
            {
                int type = BitConverter.ToInt16(data, pos + 12);
                int list = pos + BitConverter.ToInt32(data, pos + 4);
                if (type == 1)
                {
                    ReadImages(data, list);
                }
                else if (type == 2)
                {
                    ReadAlbums(data, list);
                }
                pos += BitConverter.ToInt32(data, pos + 8);
            }
        }

        /// <summary>
        /// mhli counts its mhii images. An mhii holds the image id and mhod children: type 2
        /// wraps an mhni thumbnail, type 5 an mhni naming the full-resolution file.
        /// </summary>
        private void ReadImages(byte[] data, int pos)
        {
            int count = BitConverter.ToInt32(data, pos + 8);
            pos += BitConverter.ToInt32(data, pos + 4);
            for (int i = 0; i < count; i++)
            {
                Photo p = new Photo();
                p.Id = BitConverter.ToInt32(data, pos + 16);

                int children = BitConverter.ToInt32(data, pos + 12);
                int child = pos + BitConverter.ToInt32(data, pos + 4);
                for (int j = 0; j < children; j++)
                {
                    int type = BitConverter.ToInt16(data, child + 12);
                    if (type == 2 || type == 5)
                    {
                        Thumbnail t = ReadThumbnail(data, child + BitConverter.ToInt32(data, child + 4));
                        if (type == 2)
                        {
                            p.Thumbnails.Add(t);
                        }
                        else
                        {
                            p.FullSizeFile = t.File;
                            p.Title = Path.GetFileNameWithoutExtension(t.File);
                        }
                    }
                    child += BitConverter.ToInt32(data, child + 8);
                }

                p.Thumbnails.Sort(delegate(Thumbnail a, Thumbnail b) { return (a.Width * a.Height).CompareTo(b.Width * b.Height); });
                _photos.Add(p.Id, p);
                pos += BitConverter.ToInt32(data, pos + 8);
            }
        }

        /// <summary>
        /// mhni: correlation id, offset in the .ithmb file, byte size, then height and width as
        /// 16-bit values; its mhod child of type 3 names the file, for example
        /// ":Thumbs:F1019_1.ithmb".
        /// </summary>
        private Thumbnail ReadThumbnail(byte[] data, int pos)
        {
            Thumbnail t = new Thumbnail();
            t.CorrelationId = BitConverter.ToInt32(data, pos + 16);
            t.Offset = BitConverter.ToInt32(data, pos + 20);
            t.Size = BitConverter.ToInt32(data, pos + 24);
            t.Height = BitConverter.ToInt16(data, pos + 32);
            t.Width = BitConverter.ToInt16(data, pos + 34);

            int child = pos + BitConverter.ToInt32(data, pos + 4);
            if (BitConverter.ToInt32(data, pos + 12) > 0 && BitConverter.ToInt16(data, child + 12) == 3)
            {
                t.File = GetFileSystemPath(ReadString(data, child));
            }
            return t;
        }

        /// <summary>
        /// A string mhod: byte length at 24, encoding at 28 (2 is UTF-16, otherwise UTF-8) and
        /// the text at 36.
        /// </summary>
        private string ReadString(byte[] data, int pos)
        {
            int length = BitConverter.ToInt32(data, pos + 24);
            Encoding encoding = data[pos + 28] == 2 ? Encoding.Unicode : Encoding.UTF8;
            return encoding.GetString(data, pos + 36, length);
        }

        /// <summary>
        /// mhla counts its mhba albums. An mhba holds its id, a count of mhod children (type 1 is
        /// the name) and a count of mhia items that follow them, each naming an image id. The
        /// first album is the master album: it lists every photo, is kept out of Albums and does
        /// not set the photos' Album.
        /// </summary>
        private void ReadAlbums(byte[] data, int pos)
        {
            int count = BitConverter.ToInt32(data, pos + 8);
            pos += BitConverter.ToInt32(data, pos + 4);
            for (int i = 0; i < count; i++)
            {
                AlbumBase album = new AlbumBase();
                album.Id = BitConverter.ToInt32(data, pos + 20);

                int mhods = BitConverter.ToInt32(data, pos + 12);
                int items = BitConverter.ToInt32(data, pos + 16);
                int child = pos + BitConverter.ToInt32(data, pos + 4);
                for (int j = 0; j < mhods; j++)
                {
                    if (BitConverter.ToInt16(data, child + 12) == 1)
                    {
                        album.Name = ReadString(data, child);
                    }
                    child += BitConverter.ToInt32(data, child + 8);
                }

                if (_masterAlbum == null)
                {
                    _masterAlbum = album;
                }
                else
                {
                    _albums.Add(album);
                }

                for (int j = 0; j < items; j++)
                {
                    Int64 id = BitConverter.ToInt32(data, child + 16);
                    if (_photos.ContainsKey(id))
                    {
                        PhotoBase p = _photos[id];
                        // As in the SQLite library, a photo in several albums keeps only the
                        // last one read.
                        if (album != _masterAlbum)
                        {
                            p.Album = album;
                        }
                        album.Photos.Add(p);
                    }
                    child += BitConverter.ToInt32(data, child + 8);
                }
                pos += BitConverter.ToInt32(data, pos + 8);
            }
        }

        /// <summary>
        /// Writes the largest thumbnail as a JPEG named by image id, for example id 42 gives
        /// "42.jpg". A photo without thumbnails exports nothing and the export goes on.
        /// </summary>
        protected override bool ExportIthmb(PhotoBase p, IThmb ithmb, string dir, ExportResult result)
        {
            Photo photo = p as Photo;
            if (photo != null && photo.Thumbnails.Count > 0)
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

                Thumbnail t = photo.Thumbnails[photo.Thumbnails.Count - 1];
                Bitmap bmp = ithmb.Convert(t.CorrelationId, t.File, t.Offset, t.Size, t.Width, t.Height);
                bmp.Save(filePath, ImageFormat.Jpeg);
                bmp.Dispose();
                result.Photos++;
            }
            return true;
        }

        internal override string GetFileSystemPath(string path)
        {
            // The database names files relative to the Photos folder with ':' between the parts,
            // so ":Thumbs:F1019_1.ithmb" gives "E:\Photos\Thumbs\F1019_1.ithmb".
            return string.Format("{0}Photos{1}", _device.MountPoint, path.Replace(':', _device.DirectorySeparatorChar));
        }

        public override void LoadSmallPhotos(PhotoBase p)
        {
            using (IThmb ithmb = new IThmb(_device))
            {
                Photo photo = p as Photo;
                if (photo != null && photo.Thumbnails.Count > 0)
                {
                    Thumbnail t = photo.Thumbnails[0];
                    p.SmallPhoto = ithmb.Convert(t.CorrelationId, t.File, t.Offset, t.Size, t.Width, t.Height);
                    // Loaded is set only for a photo that has a thumbnail.
                    p.Loaded = true;
                }
            }
        }
    }
}
