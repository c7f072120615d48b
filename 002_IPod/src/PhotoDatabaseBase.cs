/*
 * Exports photos from a device's photo library to folders on disk, and holds the loaded photos,
 * albums and master album that a subclass fills in. ExportAlbums and ExportPhotos walk their
 * photos in order and raise ExportProgress before each one so a handler can cancel. Each photo
 * then goes to ExportPhoto, which copies the full-size file off the device when it exists and
 * otherwise falls back to the overridable ExportIthmb. Both loops share one IThmb for the whole
 * run and stop early on a limit, a cancel or a reported error. CheckFilePath lets a handler
 * rename, skip or cancel each destination file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using JcControl;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using IPod.IThmbSupport;
using System.Drawing.Imaging;

namespace IPod
{
    public class PhotoDatabaseBase
    {
        public event PhotoProgressEventHandler ExportProgress;
        public event CheckFilePathEventHandler CheckFilePath;

        protected Device _device;

        public Device Device
        {
            get
            {
                return _device;
            }
        }

        /// <summary>
        /// Keyed by photo id. The Photos getter returns a fresh copy of the values, so changing
        /// that list leaves this dictionary alone, while Albums hands back the live list.
        /// </summary>
        protected Dictionary<Int64, PhotoBase> _photos = new Dictionary<Int64, PhotoBase>();

        public List<PhotoBase> Photos
        {
            get
            {
                return new List<PhotoBase>(_photos.Values);
            }
        }

        protected List<AlbumBase> _albums = new List<AlbumBase>();

        public List<AlbumBase> Albums
        {
            get
            {
                return _albums;
            }
        }

        protected AlbumBase _masterAlbum;

        public AlbumBase MasterAlbum
        {
            get
            {
                return _masterAlbum;
            }
        }

        /// <summary>
        /// Empty in this class, so Save does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void Save()
        {

        }

        /// <summary>
        /// Returns true only when every photo of every album was handled; false means the limit was
        /// hit, a progress handler cancelled, or ExportPhoto failed or was cancelled. A limit of -1
        /// means no limit; with limit 3 the fourth photo finds current 3 &gt;= 3, so the run stops
        /// after three exports. Each album gets its own subfolder from the filtered album name, so
        /// a photo in two albums is exported once per album.
        /// </summary>
        public bool ExportAlbums(string parentDir, List<AlbumBase> albums, int limit, ExportResult result)
        {
            using (IThmb ithmb = new IThmb(_device))
            {
                // Counted up front so that current / total runs from 0 towards 1 across all
                // albums, e.g. 5 done of 20 reports 0.25.
                int total = GetPhotosCount(albums);
                double current = 0;

                foreach (AlbumBase album in albums)
                {
                    string dir = Path.Combine(parentDir, JcUtility.FilterFilename(album.Name));
                    Directory.CreateDirectory(dir);
                    foreach (PhotoBase p in album.Photos)
                    {
                        if (limit != -1 && current >= limit)
                        {
                            return false;
                        }

                        if (!OnExportProgress(p, current / total))
                        {
                            return false;
                        }

                        if (!ExportPhoto(p, ithmb, dir, result))
                        {
                            return false;
                        }
                        current++;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Same flow as ExportAlbums over a flat list. A photo with an Album goes into that album's
        /// subfolder, and one without goes straight into parentDir.
        /// </summary>
        public bool ExportPhotos(string parentDir, List<PhotoBase> photos, int limit, ExportResult result)
        {
            using (IThmb ithmb = new IThmb(_device))
            {
                int total = photos.Count;
                double current = 0;
                foreach (PhotoBase p in photos)
                {
                    if (limit != -1 && current >= limit)
                    {
                        return false;
                    }

                    if (!OnExportProgress(p, current / total))
                    {
                        return false;
                    }

                    string dir = parentDir;
                    if (p.Album != null)
                    {
                        dir = Path.Combine(dir, JcUtility.FilterFilename(p.Album.Name));
                        Directory.CreateDirectory(dir);
                    }

                    if (!ExportPhoto(p, ithmb, dir, result))
                    {
                        return false;
                    }
                    current++;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true when the photo was exported or deliberately skipped, and false to stop the
        /// whole export. A blank path from the CheckFilePath handler skips the photo. An error that
        /// the device's IgnoreException accepts also returns true, but the photo is not counted in
        /// result.Photos. Any other copy error is rethrown, and an IOException is caught by the
        /// outer handler, shown to the user and stops the export.
        /// </summary>
        private bool ExportPhoto(PhotoBase p, IThmb ithmb, string dir, ExportResult result)
        {
            //if photo file exist, export full size photo
            if (!string.IsNullOrEmpty(p.FullSizeFile) && _device.FileExists(p.FullSizeFile))
            {
                try
                {
                    string filePath = Path.Combine(dir, Path.GetFileName(p.FullSizeFile));

                    if (!OnCheckFilePath(ref filePath))
                    {
                        return false;
                    }
                    if (string.IsNullOrEmpty(filePath))
                    {
                        return true;
                    }

                    try
                    {
                        _device.CopyOut(p.FullSizeFile, filePath, true);
                    }
                    catch (Exception e)
                    {
                        if (_device.IgnoreException(e))
                        {
                            return true;
                        }
                        throw;
                    }
                    result.Photos++;
                    return true;
                }
                catch (IOException e)
                {
                    MessageBox.Show(
                          string.Format(JcLang.GetString("ExportErrorText"), e.Message, Environment.NewLine),
                          JcLang.GetString("ExportErrorCaption"));
                    return false;
                }
            }
            else
            {
                //else try export from ithmb file
                try
                {
                    // GDI+ image errors surface as ExternalException, so thumbnail failures are
                    // shown to the user and stop the export instead of escaping.
                    return ExportIthmb(p, ithmb, dir, result);
                }
                catch (ExternalException e)
                {
                    MessageBox.Show(
                          string.Format(JcLang.GetString("ExportErrorText"), e.Message, Environment.NewLine),
                          JcLang.GetString("ExportErrorCaption"));
                    return false;
                }
            }
        }

        protected virtual bool ExportIthmb(PhotoBase p, IThmb ithmb, string dir, ExportResult result)
        {
            return true;
        }

        /// <summary>
        /// With no handler attached the export always continues; otherwise the handler's Continue
        /// flag decides.
        /// </summary>
        protected bool OnExportProgress(PhotoBase photo, double percent)
        {
            if (ExportProgress != null)
            {
                PhotoProgressEventArgs e = new PhotoProgressEventArgs(photo, percent);
                ExportProgress(this, e);
                return e.Continue;
            }
            return true;
        }

        /// <summary>
        /// The handler may replace the path, including with an empty one to skip the file, and says
        /// through Continue whether to go on.
        /// </summary>
        protected bool OnCheckFilePath(ref string filePath)
        {
            if (CheckFilePath != null)
            {
                CheckFilePathEventArgs e = new CheckFilePathEventArgs(filePath);
                CheckFilePath(this, e);
                filePath = e.FilePath;
                return e.Continue;
            }
            return true;
        }


        private int GetPhotosCount(List<AlbumBase> albums)
        {
            int ret = 0;
            foreach (AlbumBase album in albums)
            {
                ret += album.Photos.Count;
            }
            return ret;
        }

        /// <summary>
        /// This version maps no path and returns null.
        /// </summary>
        internal virtual string GetFileSystemPath(string path)
        {
            return null;
        }

        virtual public void LoadSmallPhotos(PhotoBase p)
        {

        }
    }
}
