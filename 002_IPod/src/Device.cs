/*
 * Models a connected device in the abstract: a static registry tracks connected instances and
 * raises connect and disconnect events, while subclasses supply the file-system operations that
 * every other member uses. Database properties load on first read: the matching Load method probes
 * the device for known database files under ControlPath or MountPoint and picks a database class
 * from what it finds. Camera roll entries are exported through CopyOut, with progress and
 * path-check events that can cancel the run, and preview thumbnails are written into dictionaries
 * that this class never creates. The Sqlite copy helpers move a database file together with its
 * -shm and -wal side files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using JcControl;

namespace IPod
{
    public abstract class Device
    {
        #region Static Variables
        /// <summary>
        /// Loaded once, when the type is first used, from the embedded resource; it is drawn into
        /// the bottom-right corner of video previews. If the resource is absent, the stream is null
        /// and Image.FromStream throws, so the type initializer fails.
        /// </summary>
        public static readonly Image QuickTimeIcon = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("IPod.res.quicktime.png"));

        // List of all currently connected devices
        static List<Device> _devices = new List<Device>();
        #endregion

        #region Fields
        /// <summary>
        /// Cached database objects; null means not loaded yet, or that the last probe found
        /// nothing, so the matching property probes again on its next read.
        /// </summary>
        protected TrackDatabaseBase _trackDatabase;
        protected VoiceMemoDatabaseBase _voiceMemoDatabase;
        protected PhotoDatabaseBase _photoDatabase;
        protected AddressBookDatabase _addressBookDatabase;
        protected MessageDatabase _messageDatabase;
        protected CallDatabase _callDatabase;
        protected BookDatabase _bookDatabase;
        protected Prefs _prefs;
        /// <summary>
        /// Never assigned in this class. The thumbnail code writes into the two dictionaries using
        /// the entry path as the key; the values in _loadedCameraRoll are always null, so it serves
        /// only as a record of which paths have loaded.
        /// </summary>
        protected List<string> _cameraRoll;
        protected Dictionary<string, Image> _cameraRollSmallPhotos;
        protected Dictionary<string, object> _loadedCameraRoll;
        protected string _firewireId;
        protected string _firmwareVersion;
        /// <summary>
        /// Path builders append text such as "Recordings" or "PhotoData" straight after MountPoint,
        /// and "iTunes" straight after ControlPath, so both must end with a separator.
        /// </summary>
        protected string _mountPoint;
        protected string _controlPath;
        protected string _dcimPath;
        protected string _photoDataPath;
        protected string _bookPath;
        protected string _deviceClass;
        protected bool _photosSupported;
        protected long _totalSize;
        protected long _totalFreeSpace;
        protected string _model;
        protected string _name;
        /// <summary>
        /// Keyed by CorrelationId, so when two formats share an id only the last one assigned is
        /// kept.
        /// </summary>
        protected Dictionary<int, ArtworkFormat> _artworkFormats = new Dictionary<int, ArtworkFormat>();
        #endregion

        #region Events
        /// <summary>
        /// Raised with a null sender because they are static; the device travels in
        /// DeviceEventArgs.
        /// </summary>
        public static event DeviceEventHandler DeviceConnected;
        public static event DeviceEventHandler DeviceDisconnected;

        /// <summary>
        /// Handlers can stop the current operation by clearing Continue on the event args they
        /// receive.
        /// </summary>
        public event CameraRollProgressEventHandler ExportCameraRollProgress;
        public event CheckFilePathEventHandler CameraRollCheckFilePath;
        public event CameraRollProgressEventHandler LoadCameraRollProgress;

        public event ProgressEventHandler ExportProgress;
        public event ProgressEventHandler ImportProgress;
        #endregion

        #region Methods
        // Raises the DeviceConnected event
        protected static void OnDeviceConnected(Device device)
        {
            // A device already in the list is ignored, so a repeated connect raises no second
            // event. It is added before the event fires, so handlers already see it in Devices.
            if (!_devices.Contains(device))
            {
                _devices.Add(device);

                if (DeviceConnected != null)
                {
                    DeviceConnected(null, new DeviceEventArgs(device));
                }
            }
        }

        // Raises the DeviceDisconnected event
        protected static void OnDeviceDisconnected(Device device)
        {
            // Removal happens before the event, so handlers no longer find the device in Devices;
            // a device that is not in the list raises nothing.
            if (_devices.Contains(device))
            {
                _devices.Remove(device);

                if (DeviceDisconnected != null)
                {
                    DeviceDisconnected(null, new DeviceEventArgs(device));
                }
            }
        }
        #endregion

        #region Properties
        // List of all currently connected devices
        public static List<Device> Devices
        {
            // Returns the registry list itself rather than a copy, so callers that add or remove
            // entries bypass both events.
            get { return _devices; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Paths handed to these operations are device paths joined with DirectorySeparatorChar.
        /// The Sqlite helpers below check CopyOut and CopyInner sources with FileExists and CopyIn
        /// sources with System.IO.File.Exists, so CopyOut reads from the device, CopyIn reads from
        /// the local disk and CopyInner stays on the device.
        /// </summary>
        public abstract bool FileExists(string path);
        public abstract System.IO.Stream OpenRead(string path);
        public abstract Stream OpenWrite(string path);
        public abstract void DeleteFile(string path);
        public abstract void CreateDirectory(string path);
        public abstract void CreateFile(string path);
        public abstract void CopyOut(string src, string dest, bool overwrite);
        public abstract bool Export(string src, string dest, bool overwrite, 
        double beginPercent, double endPercent, object obj);
        public abstract void CopyIn(string src, string dest, bool overwrite);
        public abstract bool Import(string src, string dest, bool overwrite, 
        double beginPercent, double endPercent, object obj);
        public abstract void CopyInner(string src, string dest, bool overwrite);
        public abstract char DirectorySeparatorChar { get; }
        public abstract string CombinePath(string path1, string path2);
        public abstract ulong GetFileSize(string path);
        public abstract FileInfo GetFileInfo(string path);
        public abstract string[] GetDirectories(string path);
        public abstract string[] GetFiles(string path);
        public abstract System.Collections.Generic.List<FileInfo> GetFileInfos(string path);
        public abstract void DeleteDirectory(string path);
        public abstract void DeleteDirectory(string path, bool recursive);
        public abstract void RenameFile(string path1, string path2);
        public abstract void RenameDirectory(string path1, string path2);

        /// <summary>
        /// Only IPodDevice instances are matched, using exact case-sensitive string equality; an
        /// IPhoneDevice with the same mount point returns false.
        /// </summary>
        public static bool IsMountPointExists(string mountPoint)
        {
            foreach (Device device in _devices)
            {
                if ((device is global::IPod.iPodSupport.IPodDevice) && (device as global::IPod.iPodSupport.IPodDevice).MountPoint == mountPoint)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        // Initializes all the supported device systems
        public static void Init()
        {
            // IPhoneDevice is initialized before IPodDevice; Uninit keeps the same order.
            global::IPod.IPhoneSupport.IPhoneDevice.Init();
            global::IPod.iPodSupport.IPodDevice.Init();
        }

        // Uninitializes any currently connected devices across all supported device systems
        public static void Uninit()
        {
            global::IPod.IPhoneSupport.IPhoneDevice.Uninit();
            global::IPod.iPodSupport.IPodDevice.Uninit();
        }
        public abstract string GetRootPath(DiskMode mode, string dir);
         public abstract void TakeSnapshot(string parentDir, string snapshotName, bool includeContacts, bool includeMessages);
        public abstract bool IsSnapshotExists(string parentDir, string snapshotName);
        public abstract bool HasSnapshot(string parentDir);
        #region Properties
        /// <summary>
        /// LoadTrackDatabase always assigns one of its four classes, so after the first successful
        /// read this property never returns null. If a constructor throws, the exception reaches
        /// the caller and the next read tries again.
        /// </summary>
        public TrackDatabaseBase TrackDatabase
        {
            get
            {
                // implicit LoadTrackDatabase when first access this property
                if (_trackDatabase == null) LoadTrackDatabase();
                return _trackDatabase;
            }
        }
        /// <summary>
        /// Stays null when Recordings.db is missing, so each read probes the device again and
        /// IsSupportVoiceMemo returns false.
        /// </summary>
        public VoiceMemoDatabaseBase VoiceMemoDatabase
        {
            get
            {
                // implicit LoadVoiceMemoDatabase when first access this property
                if (_voiceMemoDatabase == null) LoadVoiceMemoDatabase();
                return _voiceMemoDatabase;
            }
        }
        public PhotoDatabaseBase PhotoDatabase
        {
            get
            {
                // implicit LoadPhotoDatabase when first access this property
                if (_photoDatabase == null) LoadPhotoDatabase();
                return _photoDatabase;
            }
        }
        /// <summary>
        /// Null for any device that is not an IPhoneDevice. On a device without JailBreak, every
        /// read calls Backup() again until it succeeds.
        /// </summary>
        public AddressBookDatabase AddressBookDatabase
        {
            get
            {
                // implicit LoadAddressBookDatabase when first access this property
                if (_addressBookDatabase == null) LoadAddressBookDatabase();
                return _addressBookDatabase;
            }
        }
        public MessageDatabase MessageDatabase
        {
            get
            {
                // implicit LoadMessageDatabase when first access this property
                if (_messageDatabase == null) LoadMessageDatabase();
                return _messageDatabase;
            }
        }
        public CallDatabase CallDatabase
        {
            get
            {
                // implicit LoadCallDatabase when first access this property
                if (_callDatabase == null) LoadCallDatabase();
                return _callDatabase;
            }
        }

        /// <summary>
        /// Unlike the address book, message and call databases, this one is created for any
        /// IPhoneDevice without checking JailBreak or Backup.
        /// </summary>
        public BookDatabase BookDatabase
        {
            get
            {
                // implicit LoadBookDatabase when first access this property
                if (_bookDatabase == null) LoadBookDatabase();
                return _bookDatabase;
            }
        }
        /// <summary>
        /// The getter returns a fresh snapshot in dictionary order, so later changes are not
        /// reflected in it. The setter clears the map first; a null value throws in the foreach
        /// after Clear and leaves the map empty.
        /// </summary>
        public ReadOnlyCollection<ArtworkFormat> ArtworkFormats
        {
            get
            {
                return new ReadOnlyCollection<ArtworkFormat>(new List<ArtworkFormat>(_artworkFormats.Values));
            }
            set
            {
                _artworkFormats.Clear();
                foreach (ArtworkFormat artworkFormat in value)
                {
                    _artworkFormats[artworkFormat.CorrelationId] = artworkFormat;
                }
            }
        }
        /// <summary>
        /// Created once, on the first read, and bound to this device.
        /// </summary>
        public Prefs Prefs
        {
            get
            {
                if (_prefs == null) _prefs = new Prefs(this);
                return _prefs;
            }
        }
        public string FirewireId
        {
            get { return _firewireId; }
            set { _firewireId = value; }
        }
        public string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set { _firmwareVersion = value; }
        }
        public string MountPoint
        {
            get { return _mountPoint; }
            set { _mountPoint = value; }
        }
        public string ControlPath
        {
            get { return _controlPath; }
            set { _controlPath = value; }
        }
        public string DcimPath
        {
            get { return _dcimPath; }
            set { _dcimPath = value; }
        }
        public string PhotoDataPath
        {
            get { return _photoDataPath; }
            set { _photoDataPath = value; }
        }
        public string BookPath
        {
            get { return _bookPath; }
            set { _bookPath = value; }
        }
        public string DeviceClass
        {
            get { return _deviceClass; }
            set { _deviceClass = value; }
        }
        public bool PhotosSupported
        {
            get { return _photosSupported; }
            set { _photosSupported = value; }
        }
        public long TotalSize
        {
            get { return _totalSize; }
            set { _totalSize = value; }
        }
        public long TotalFreeSpace
        {
            get { return _totalFreeSpace; }
            set { _totalFreeSpace = value; }
        }
        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }
        public string PrefsPath
        {
            get
            {
                // For ControlPath "X:\Control\" and separator '\' this gives
                // "X:\Control\iTunes\iTunesPrefs".
                return string.Format("{0}iTunes{1}iTunesPrefs",
                ControlPath, DirectorySeparatorChar);
            }
        }
        public string Name
        {
            get
            {
                // Falls back to the track database's name, so reading Name, and therefore calling
                // ToString, loads the track database when no name is set.
                if (string.IsNullOrEmpty(_name)) return TrackDatabase.Name;
                return _name;
            }
            set { _name = value; }
        }
        internal bool IsBE
        {
            // The test is on the end of the string, so "X/iTunes_Control" gives true but
            // "X/iTunes_Control/", with the trailing separator the path builders need, gives
            // false.
            get { return ControlPath.EndsWith("iTunes_Control"); }
        }
        #endregion

        #region Methods
        public override string ToString()
        {
            return Name;
        }

        internal ArtworkFormat LookupArtworkFormat(int correlationId)
        {
            // Returns null for an unknown id instead of throwing.
            if (_artworkFormats.ContainsKey(correlationId)) return _artworkFormats[correlationId];
            return null;
        }

        [Obsolete("Refactor Version Feature to Device Object")]
        public void CreateEmptyTrackDatabase()
        {
            // Clearing the cache first is what makes the load run again. createFresh only reaches
            // the TrackDatabase constructor when neither sqlite file exists, so on devices that
            // have one it has no effect.
            _trackDatabase = null;
            LoadTrackDatabase(true);
        }

        public void LoadTrackDatabase()
        {
            LoadTrackDatabase(false);
        }

        /// <summary>
        /// Probe order: MediaLibrary.sqlitedb selects Sqlite5TrackDatabase, or Sqlite7TrackDatabase
        /// if that constructor throws. Otherwise Library.itdb selects SqliteTrackDatabase, and if
        /// neither exists TrackDatabase is used. When a database is already cached, nothing happens
        /// and createFresh is ignored.
        /// </summary>
        public void LoadTrackDatabase(bool createFresh)
        {
            // check if MediaLibrary.sqlitedb exists
            if (_trackDatabase == null)
            {
                string dbFile = string.Format("{0}iTunes{1}{2}", ControlPath, DirectorySeparatorChar, "MediaLibrary.sqlitedb");
                if (FileExists(dbFile))
                {
                    try
                    {
                        _trackDatabase = new Sqlite5TrackDatabase(this);
                    }
                    catch
                    {
                        // The bare catch turns any failure of the first constructor into a try
                        // with the second; if this one also throws, the exception propagates and
                        // _trackDatabase stays null.
                        _trackDatabase = new Sqlite7TrackDatabase(this);
                    }
                }
                else
                {
                    // The {1} separator is used twice: ControlPath "X/C/" with '/' gives
                    // "X/C/iTunes/iTunes Library.itlp/Library.itdb".
                    dbFile = string.Format("{0}iTunes{1}iTunes Library.itlp{1}{2}", ControlPath, DirectorySeparatorChar, "Library.itdb");
                    if (FileExists(dbFile))
                    {
                        _trackDatabase = new SqliteTrackDatabase(this);
                    }
                    else
                    {
                        _trackDatabase = new TrackDatabase(this, createFresh);
                    }
                }
            }
        }

        public void LoadVoiceMemoDatabase()
        {
            if (_voiceMemoDatabase == null)
            {
                // Checks only MountPoint + "Recordings" + separator + "Recordings.db"; with no
                // file, no database is created and the field stays null.
                if (FileExists(string.Format("{0}Recordings{1}{2}", MountPoint, DirectorySeparatorChar, "Recordings.db")))
                {
                    _voiceMemoDatabase = new SqliteVoiceMemoDatabase(this);
                }
            }
        }

        public void LoadPhotoDatabase()
        {
            LoadPhotoDatabase(false);
        }

        public void LoadPhotoDatabase(bool createFresh)
        {
            // check if Photos.sqlite exists
            if (_photoDatabase == null)
            {
                string dbFile = string.Format("{0}PhotoData{1}{2}", MountPoint, DirectorySeparatorChar, "Photos.sqlite");
                if (FileExists(dbFile))
                {
                    // The sqlite database is kept only when it holds at least one photo; a missing
                    // file or zero photos leads to the PhotoDatabase below, which replaces it.
                    _photoDatabase = new Sqlite5PhotoDatabase(this);
                    // also try old database if Sqlite database contains no photo
                    if (_photoDatabase.Photos.Count > 0) return;
                }

                _photoDatabase = new PhotoDatabase(this, true, createFresh);
            }
        }

        public void LoadAddressBookDatabase()
        {
            if (_addressBookDatabase == null && this is global::IPod.IPhoneSupport.IPhoneDevice)
            {
                global::IPod.IPhoneSupport.IPhoneDevice device = this as global::IPod.IPhoneSupport.IPhoneDevice;
                // JailBreak short-circuits the check, so Backup() runs only on devices without it;
                // when Backup() returns false the field stays null and the next access tries
                // again. Message and call loading follow the same rule.
                if (device.JailBreak || device.Backup()) _addressBookDatabase = new AddressBookDatabase(this);
            }
        }

        public void LoadMessageDatabase()
        {
            if (_messageDatabase == null && this is global::IPod.IPhoneSupport.IPhoneDevice)
            {
			global::IPod.IPhoneSupport.IPhoneDevice device = this as global::IPod.IPhoneSupport.IPhoneDevice;
			if (device.JailBreak || device.Backup()) _messageDatabase = new MessageDatabase(this);
            }
        }
        public void LoadCallDatabase()
        {
            if (_callDatabase == null && this is global::IPod.IPhoneSupport.IPhoneDevice)
            {
			global::IPod.IPhoneSupport.IPhoneDevice device = this as global::IPod.IPhoneSupport.IPhoneDevice;
			if (device.JailBreak || device.Backup()) _callDatabase = new CallDatabase(this);
            }
        }

        public void LoadBookDatabase()
        {
            if (_bookDatabase == null && this is global::IPod.IPhoneSupport.IPhoneDevice)
            {
                _bookDatabase = new BookDatabase(this);
            }
        }

        public ReadOnlyCollection<ArtworkFormat> LookupArtworkFormats(ArtworkUsage usage)
        {
            // Entries are filtered by Usage and kept in dictionary order without sorting; no match
            // gives an empty collection rather than null.
            List<ArtworkFormat> unsortedFormats = new List<ArtworkFormat>();
            foreach (ArtworkFormat artworkFormat in _artworkFormats.Values)
            {
                if (artworkFormat.Usage == usage) unsortedFormats.Add(artworkFormat);
            }
            return new ReadOnlyCollection<ArtworkFormat>(unsortedFormats);
        }

        public void Save()
        {
            // Going through the properties means a database that was never loaded is loaded here
            // first and then saved; the track database is saved before the photo database.
            if (TrackDatabase != null) TrackDatabase.Save();
            if (PhotoDatabase != null) PhotoDatabase.Save();
            // the others may never be modified
        }

        public void RescanDisk()
        {
        }

        public virtual bool IsSupportVoiceMemo()
        {
            // These checks read the lazy properties, so asking whether a feature is supported may
            // load its database, or call Backup() on an IPhoneDevice.
            return VoiceMemoDatabase != null;
        }

        public virtual bool IsSupportCameraRoll()
        {
            // Always false here; a subclass can override it to report camera roll support.
            return false;
        }

        public virtual bool IsSupportAddressBook()
        {
            return AddressBookDatabase != null;
        }

        public virtual bool IsSupportMessage()
        {
            return MessageDatabase != null;
        }
        public virtual bool IsSupportCall()
        {
            return CallDatabase != null;
        }


        protected virtual void GetCameraRoll()
        {
        }

        protected bool OnExportCameraRollProgress(string path, double percent)
        {
            // One args object is passed to every subscribed handler, so the Continue value left by
            // the last handler decides. With no handler the work continues; the two other camera
            // roll raisers and the import and export raisers work the same way.
            if (ExportCameraRollProgress != null)
            {
                CameraRollProgressEventArgs e = new CameraRollProgressEventArgs(path, percent);
                ExportCameraRollProgress(this, e);
                return e.Continue;
            }
            return true;
        }

        protected bool OnCameraRollCheckFilePath(ref string filePath)
        {
            // A handler may rewrite filePath through the args; ExportPhoto treats a null or empty
            // result as skipping the file, and a false Continue as cancelling the export.
            if (CameraRollCheckFilePath != null)
            {
                CheckFilePathEventArgs e = new CheckFilePathEventArgs(filePath);
                CameraRollCheckFilePath(this, e);
                filePath = e.FilePath;
                return e.Continue;
            }
            return true;
        }

        protected bool OnLoadCameraRollProgress(string path, double percent)
        {
            if (LoadCameraRollProgress != null)
            {
                CameraRollProgressEventArgs e = new CameraRollProgressEventArgs(path, percent);
                LoadCameraRollProgress(this, e);
                return e.Continue;
            }
            return true;
        }

        #region Properties
        public List<string> CameraRoll
        {
            get { return _cameraRoll; }
        }

        public Dictionary<string, Image> CameraRollSmallPhotos
        {
            get { return _cameraRollSmallPhotos; }
        }

        public Dictionary<string, object> LoadedCameraRoll
        {
            get { return _loadedCameraRoll; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// A limit of -1 means no limit. Otherwise the loop returns false once that many files have
        /// passed: with 5 entries and a limit of 2, entries 0 and 1 are handled and the third pass
        /// returns false. A null list returns true without creating the directory, and an empty
        /// list creates it and returns true.
        /// </summary>
        public bool ExportCameraRoll(string parentDir, List<string> list, int limit, ExportResult result)
        {
            if (list != null)
            {
                int number = list.Count;
                double total = 0;
                // System.IO is used here, so parentDir is a local path, while the photo paths are
                // device paths.
                System.IO.Directory.CreateDirectory(parentDir);

                foreach (string photo in list)
                {
                    if (limit != -1 && total >= limit) return false;

                    // Progress is raised before each file as its index over the count: 0, 0.2,
                    // 0.4, 0.6 and 0.8 for five files, never 1.0.
                    if (!OnExportCameraRollProgress(photo, total / number)) return false;
                    if (!ExportPhoto(photo, parentDir, result)) return false;

                    total++;
                }
            }
            return true;
        }

        private bool ExportPhoto(string path, string dir, ExportResult result)
        {
            try
            {
                // The destination keeps the source file name in the local folder; the path-check
                // handler may then rename it or blank it.
                string destPath = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(path));

                if (!OnCameraRollCheckFilePath(ref destPath))
                {
                    return false;
                }
                if (string.IsNullOrEmpty(destPath))
                {
                    return true;
                }

                try
                {
                    // IO errors during the copy that IgnoreException accepts skip the file without
                    // counting it, and the export goes on; any other exception is rethrown to the
                    // caller.
                    CopyOut(path, destPath, true);
                }
                catch (Exception e)
                {
                    if (IgnoreException(e)) return true;
                    throw;
                }

                // Counts only photos that were actually copied; skipped and ignored files are not
                // counted.
                result.Photos++;
                return true;
            }
            catch (System.IO.IOException ex)
            {
                // The outer catch handles IOException raised outside the copy, such as from a
                // path-check handler. It shows a message built from text looked up by key and
                // returns false, which stops ExportCameraRoll.
                MessageBox.Show(string.Format(JcLang.GetString("ExportErrorText"), ex.Message, System.Environment.NewLine), JcLang.GetString("ExportErrorCaption"));
                return false;
            }
        }

        /// <summary>
        /// Unlike export, progress is raised after each file as the count done over the total:
        /// 0.25, 0.5, 0.75 and 1.0 for four files. Cancelling stops after the current file has
        /// loaded; a null CameraRoll returns true.
        /// </summary>
        public bool LoadCameraRollSmallPhotos()
        {
            if (CameraRoll != null)
            {
                int number = CameraRoll.Count, count = 0;
                double total = 0;
                foreach (string file in CameraRoll)
                {
                    total++;

                    LoadCameraRollSmallPhotos(file);
                    if (!OnLoadCameraRollProgress(file, total / number)) return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Builds the preview of one camera roll entry; the loop above calls it for each. It
        /// reports no progress and returns nothing. A null file does nothing.
        /// </summary>
        public void LoadCameraRollSmallPhotos(string file)
        {
                if (file != null)
                {
                    if (file.EndsWith(".mov", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // if video, we will find there is a JPG file with same base but with MISC subdir that indicates the first frame 
                        // of this video file in iPhone 4/3GS fashion
                        // <mountpoint>\DCIM\xxxAPPLE\.MISC\IMG_0375.JPG

                        string dir = System.IO.Path.GetDirectoryName(file).Replace('\\', '/');
                        string baseFile = System.IO.Path.GetFileNameWithoutExtension(file);
                        // For file "X/DCIM/100X/IMG_1.MOV" and separator '/': dir is
                        // "X/DCIM/100X", baseFile is "IMG_1", and the first candidate is
                        // "X/DCIM/100X/.MISC/IMG_1.JPG". Backslashes in dir become '/', but the
                        // inserted separator is DirectorySeparatorChar.
                        string source = string.Format("{0}{1}.MISC{1}{2}", dir, DirectorySeparatorChar, baseFile) + ".JPG";
                        if (!FileExists(source))
                        {
                            // try PhotoData\Thumbnails\DCIM\xxxAPPLE
                            string dirName = System.IO.Path.GetFileName(dir);
                            // The second candidate uses only the last folder name: PhotoDataPath
                            // "P" gives "P/100X/IMG_1.JPG".
                            source = string.Format("{0}{1}{2}{1}{3}", PhotoDataPath, DirectorySeparatorChar, dirName, baseFile) + ".JPG";
                        }
                        // The third candidate puts the whole dir right after "Metadata" with no
                        // separator between, so it relies on dir starting with one: dir
                        // "/DCIM/100X" gives "P/Metadata/DCIM/100X/IMG_1.JPG".
                        if (!FileExists(source))
                        {
                            // try PhotoData\Metadata path for Version 2.50 thumbnail
                            source = string.Format("{0}{1}{2}{3}{1}{4}", PhotoDataPath, DirectorySeparatorChar, "Metadata", dir, baseFile) + ".JPG";

                        }
                        // When none of the three candidates exists, no preview is made and nothing
                        // is recorded for the file.
                        if (FileExists(source))
                        {
                            // A preview frame that cannot be read or decoded gives no preview, as
                            // for a still.
                            try
                            {
                                using (global::System.IO.Stream stream = OpenRead(source))
                                {
                                    Image img = Image.FromStream(stream);

                                    // draw an additional icon version for movie reveal
                                    Graphics g = Graphics.FromImage(img);
                                    // The icon is drawn at full size before scaling, so it shrinks
                                    // with the thumbnail; any failure here falls into the empty
                                    // catch.
                                    g.DrawImage(QuickTimeIcon, img.Width - QuickTimeIcon.Width, img.Height - QuickTimeIcon.Height); 
                                    g.Dispose();

                                    // GetThumbnail draws into a new bitmap, which is why the
                                    // source image can be disposed at once; Tag carries the entry
                                    // path along with the thumbnail.
                                    Image thumb = GetThumbnail(img);
                                    img.Dispose();
                                    thumb.Tag = file;
                                    // The indexer overwrites an earlier preview, but Add throws
                                    // when the file is already in _loadedCameraRoll, and the empty
                                    // catch swallows it.
                                    _cameraRollSmallPhotos[file] = thumb;
                                    _loadedCameraRoll.Add(file, null);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else if (FileExists(file))
                    {
                        try
                        {
                            using (global::System.IO.Stream stream = OpenRead(file))
                            {
                                Image img = Image.FromStream(stream);
                                Image thumb = GetThumbnail(img);
                                img.Dispose();
                                thumb.Tag = file;
                                _cameraRollSmallPhotos[file] = thumb;
                                _loadedCameraRoll.Add(file, null);
                            }
                        }
                        catch
                        {
                        }
                    }
                    
                }
        }

        public bool IgnoreException(Exception ex)
        {
            // Any IOException is ignored. Otherwise only an exception whose message starts with
            // "IPhoneFile.OpenRead error:" and that wraps an IOException starting with
            // "AFCFileRefOpen failed with error" qualifies; the inner prefix is matched ignoring
            // case, the outer one is not.
            if (ex is System.IO.IOException) return true;
            if (ex.Message.StartsWith("IPhoneFile.OpenRead error:") && ex.InnerException != null &&
                ex.InnerException is System.IO.IOException && ex.InnerException.Message.StartsWith("AFCFileRefOpen failed with error", StringComparison.CurrentCultureIgnoreCase)) return true;
            return false;
        }
        #endregion

        #region Methods
        protected bool OnExportProgress(object obj, double percent)
        {
            // Same pattern as the camera roll raisers: true when no handler is attached, otherwise
            // the Continue value left on the shared args.
            if (ExportProgress != null)
            {
                ProgressEventArgs e = new ProgressEventArgs(obj, percent);
                ExportProgress(this, e);
                return e.Continue;
            }
            return true;
        }

        protected bool OnImportProgress(object obj, double percent)
        {
            if (ImportProgress != null)
            {
                ProgressEventArgs e = new ProgressEventArgs(obj, percent);
                ImportProgress(this, e);
                return e.Continue;
            }
            return true;
        }
        #endregion

        private Image GetThumbnail(Image img)
        {
            Size size = GetThumbnailSize(img);
            return new Bitmap(img, size);
        }

        private Size GetThumbnailSize(Image img)
        {
            // The longer side becomes 320 and the other is scaled, then truncated: 4000x3000 gives
            // 320x240, and 1000x3000 gives 106x320 (106.67 truncated). Squares take the else
            // branch and give 320x320, and small images are scaled up: 100x50 gives 320x160. A
            // 2000x3 image gives a height of 0, so the Bitmap constructor throws and the caller's
            // catch leaves that file without a preview.
            if (img.Width > img.Height) return new Size(320, (int)(img.Height * 320f / img.Width));
            else return new Size((int)(img.Width * 320f / img.Height), 320);
        }

        public void CopyOutSqlite(string src, string dest, bool overwrite)
        {
            // The main file is copied first, then each side file that exists on the device;
            // missing side files are skipped. The overwrite flag applies to all three copies.
            CopyOut(src, dest, overwrite);
            if (FileExists(src + "-shm"))
            {
                CopyOut(src + "-shm", dest + "-shm", overwrite);
            }
            if (FileExists(src + "-wal"))
            {
                CopyOut(src + "-wal", dest + "-wal", overwrite);
            }
        }

        public void CopyInSqlite(string src, string dest, bool overwrite)
        {
            CopyIn(src, dest, overwrite);
            // The side files are checked on the local disk here, because CopyIn reads from the
            // local source.
            if (System.IO.File.Exists(src + "-shm"))
            {
                CopyIn(src + "-shm", dest + "-shm", overwrite);
            }
            if (System.IO.File.Exists(src + "-wal"))
            {
                CopyIn(src + "-wal", dest + "-wal", overwrite);
            }
        }

        public void CopyInnerSqlite(string src, string dest, bool overwrite)
        {
            CopyInner(src, dest, overwrite);
            // Both source and destination stay on the device, so the side files are checked with
            // FileExists.
            if (FileExists(src + "-shm"))
            {
                CopyInner(src + "-shm", dest + "-shm", overwrite);
            }
            if (FileExists(src + "-wal"))
            {
                CopyInner(src + "-wal", dest + "-wal", overwrite);
            }
        }
        #endregion
        
    }
}
