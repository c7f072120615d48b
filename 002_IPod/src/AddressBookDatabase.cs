/*
 * Loads a device address book from SQLite databases and plist files and exports it as vCard files
 * or Outlook contacts. The source is either the device itself or a local folder of copies. Reload
 * copies each source to a temp file before parsing it. It reads phone number templates first,
 * because phone values are cleaned with them when AddressDict is filled, then the people-picker
 * name ordering, then persons, multi-values, groups and memberships, and finally photos. Exports
 * walk persons or group trees and raise ExportProgress and CheckFilePath so callers can cancel or
 * redirect output. Backup, Restore and RestoreSnapshot copy database files out and back, and the
 * restores rebuild every collection before reloading.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Text;
using System.Data.SQLite;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO.IsolatedStorage;

using Microsoft.Office.Interop.Outlook;
using Application = Microsoft.Office.Interop.Outlook.Application;

using Keys = System.Windows.Forms.Keys;

using PlistCS;

namespace IPod
{
    /// <summary>
    /// Holds the loaded address book in memory. Reload only appends to the collections below, so
    /// any second load must start from fresh collections, as Restore and RestoreSnapshot arrange.
    /// </summary>
    public class AddressBookDatabase
    {
        #region variables

        /// <summary>
        /// Folder of previously copied database and plist files. When it is non-empty, Reload reads
        /// every source from here using the device's file-name constants. When it is null or empty,
        /// Reload reads from the device paths.
        /// </summary>
        protected string _dir;
        protected Device _device;
        /// <summary>
        /// Filled from the personNameOrdering key of the people-picker plist. It keeps its previous
        /// value when the file, the key or the parse is missing, including across Restore.
        /// </summary>
        protected long _personNameOrdering;
        protected string _addressBookDbPath;
        protected string _addressBookImagesDbPath;
        protected string _peoplePickerPListPath;
        /// <summary>
        /// Region key mapped to that region's templates. This must be filled before the contacts
        /// load, because removeInternationalCode reads it while AddressDict is being built.
        /// </summary>
        protected Dictionary<string, List<PhoneNumberTemplate>> _phoneNumberTemplates = new Dictionary<string, List<PhoneNumberTemplate>>();
        protected List<Person> _persons = new List<Person>();
        protected List<Group> _groups = new List<Group>();
        /// <summary>
        /// Cleaned phone number mapped to the person who owns it. The first person loaded with a
        /// given number keeps the entry and later owners are ignored.
        /// </summary>
        protected Dictionary<string, Person> _addressDict = new Dictionary<string, Person>();
        /// <summary>
        /// Cached Outlook COM objects. They are created lazily by the properties below and cleared
        /// at the start of each Outlook export and in OpenOutlook.
        /// </summary>
        protected _Application _outlookApplication;
        protected MAPIFolder _outlookContactsFolder;

        #endregion

        #region events

        /// <summary>
        /// Raised once before each contact is exported. A handler that sets Continue to false stops
        /// the whole export, and the export method then returns false.
        /// </summary>
        public event PersonProgressEventHandler ExportProgress;
        /// <summary>
        /// Raised before each vCard file is written. A handler may replace the path, set it empty
        /// to skip this contact, or set Continue to false to stop the export.
        /// </summary>
        public event CheckFilePathEventHandler CheckFilePath;

        #endregion

        #region properties

        public Device Device
        {
            get
            {
                return _device;
            }
        }

        public long PersonNameOrdering
        {
            get
            {
                return _personNameOrdering;
            }
            set
            {
                _personNameOrdering = value;
            }
        }

        public Dictionary<string, List<PhoneNumberTemplate>> PhoneNumberTemplates
        {
            get
            {
                return _phoneNumberTemplates;
            }
        }

        public List<Person> Persons
        {
            get
            {
                return _persons;
            }
        }

        public List<Group> Groups
        {
            get
            {
                return _groups;
            }
        }

        public Dictionary<string, Person> AddressDict
        {
            get
            {
                return _addressDict;
            }
            set
            {
                _addressDict = value;
            }
        }

        /// <summary>
        /// Creates the Outlook application COM object on first access and reuses it until an export
        /// method or OpenOutlook clears the cached field.
        /// </summary>
        public _Application OutlookApplication
        {
            get
            {
                if (_outlookApplication == null)
                {
                    _outlookApplication = new Microsoft.Office.Interop.Outlook.ApplicationClass();
                }
                return _outlookApplication;
            }
        }

        /// <summary>
        /// Resolves the session's default contacts folder once. Because it goes through
        /// OutlookApplication, it also starts Outlook when no application is cached.
        /// </summary>
        public MAPIFolder OutlookContactsFolder
        {
            get
            {
                if (_outlookContactsFolder == null)
                {
                    _outlookContactsFolder = OutlookApplication.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts);
                }
                return _outlookContactsFolder;
            }
        }

        /// <summary>
        /// Lazily picks the contacts database path. It tries the device's primary path and then its
        /// secondary path, and caches the first one that exists.
        /// </summary>
        public string AddressBookDbPath
        {
            get
            {
                if (_addressBookDbPath == null)
                {
                    // JailBreak decides where existence is tested: on the device through
                    // Device.FileExists, or on the local file system through File.Exists.
                    IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

                    if (d.JailBreak)
                    {
                        if (_device.FileExists(d.AddressBookDbPath))
                        {
                            _addressBookDbPath = d.AddressBookDbPath;
                        }
                        else if (_device.FileExists(d.AddressBookDbPath2))
                        {
                            _addressBookDbPath = d.AddressBookDbPath2;
                        }
                        else
                        {
                            // Returns empty without caching, so the field stays null and the next
                            // access probes both paths again. Once a path has been cached it is
                            // never probed again.
                            return string.Empty;
                        }
                    }
                    else
                    {
                        if (File.Exists(d.AddressBookDbPath))
                        {
                            _addressBookDbPath = d.AddressBookDbPath;
                        }
                        else if (File.Exists(d.AddressBookDbPath2))
                        {
                            _addressBookDbPath = d.AddressBookDbPath2;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
                return _addressBookDbPath;
            }
        }

        /// <summary>
        /// Same primary-then-secondary probe and caching rule as AddressBookDbPath, applied to the
        /// images database.
        /// </summary>
        public string AddressBookImagesDbPath
        {
            get
            {
                if (_addressBookImagesDbPath == null)
                {
                    IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

                    if (d.JailBreak)
                    {
                        if (_device.FileExists(d.AddressBookImagesDbPath))
                        {
                            _addressBookImagesDbPath = d.AddressBookImagesDbPath;
                        }
                        else if (_device.FileExists(d.AddressBookImagesDbPath2))
                        {
                            _addressBookImagesDbPath = d.AddressBookImagesDbPath2;
                        }
                        else
                        {
                            // An empty result is not cached; callers such as Reload treat empty as
                            // meaning there is no images database.
                            return string.Empty;
                        }
                    }
                    else
                    {
                        if (File.Exists(d.AddressBookImagesDbPath))
                        {
                            _addressBookImagesDbPath = d.AddressBookImagesDbPath;
                        }
                        else if (File.Exists(d.AddressBookImagesDbPath2))
                        {
                            _addressBookImagesDbPath = d.AddressBookImagesDbPath2;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
                return _addressBookImagesDbPath;
            }
        }

        /// <summary>
        /// Same lazy probe as the database paths, applied to the people-picker plist. Reload reads
        /// name ordering from this file.
        /// </summary>
        public string PeoplePickerPListPath
        {
            get
            {
                if (_peoplePickerPListPath == null)
                {
                    IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

                    if (d.JailBreak)
                    {
                        if (_device.FileExists(d.PeoplePickerPListPath))
                        {
                            _peoplePickerPListPath = d.PeoplePickerPListPath;
                        }
                        else if (_device.FileExists(d.PeoplePickerPListPath2))
                        {
                            _peoplePickerPListPath = d.PeoplePickerPListPath2;
                        }
                        else
                        {
                            // The plist is optional. An empty result makes both DumpDbFile and
                            // Reload skip it.
                            return string.Empty;
                        }
                    }
                    else
                    {
                        if (File.Exists(d.PeoplePickerPListPath))
                        {
                            _peoplePickerPListPath = d.PeoplePickerPListPath;
                        }
                        else if (File.Exists(d.PeoplePickerPListPath2))
                        {
                            _peoplePickerPListPath = d.PeoplePickerPListPath2;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
                return _peoplePickerPListPath;
            }
        }

        #endregion

        #region constructors

        /// <summary>
        /// Device constructor. It first copies the raw files into the log folder, then loads
        /// directly from the device because _dir is left null.
        /// </summary>
        internal AddressBookDatabase(Device device)
        {
            _device = device;

            DumpDbFile();

            Reload();
        }

        /// <summary>
        /// Folder constructor. It loads from copies stored in dir and copies nothing into the log
        /// folder.
        /// </summary>
        internal AddressBookDatabase(Device device, string dir)
        {
            _device = device;

            _dir = dir;

            Reload();
        }

        #endregion

        #region methods

        /// <summary>
        /// Makes a best-effort copy of the contacts database, the phone number templates plist and
        /// the people-picker plist into the log folder, overwriting earlier copies. Any exception,
        /// even one raised partway through, is swallowed so the constructor can still run Reload.
        /// </summary>
        private void DumpDbFile()
        {
            try
            {
                IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

                if (!string.IsNullOrEmpty(AddressBookDbPath))
                {
                    if (d.JailBreak)
                    {
                        // The database goes through CopyOutSqlite rather than CopyOut. JailBreak
                        // selects a copy from the device over a plain local File.Copy.
                        _device.CopyOutSqlite(AddressBookDbPath, Path.Combine(JcControl.JcUtility.GetLogDir(), IPhoneSupport.IPhoneDevice.AddressBookDbFile), true);
                    }
                    else
                    {
                        File.Copy(AddressBookDbPath, Path.Combine(JcControl.JcUtility.GetLogDir(), IPhoneSupport.IPhoneDevice.AddressBookDbFile), true);
                    }
                }

                // Unlike the other two files, this path comes straight from the device object,
                // with no secondary-path probe.
                if (!string.IsNullOrEmpty(d.PhoneNumberTemplatesPListPath))
                {
                    if (d.JailBreak)
                    {
                        _device.CopyOut(d.PhoneNumberTemplatesPListPath, Path.Combine(JcControl.JcUtility.GetLogDir(), IPhoneSupport.IPhoneDevice.PhoneNumberTemplatesPListFile), true);
                    }
                    else
                    {
                        File.Copy(d.PhoneNumberTemplatesPListPath, Path.Combine(JcControl.JcUtility.GetLogDir(), IPhoneSupport.IPhoneDevice.PhoneNumberTemplatesPListFile), true);
                    }
                }

                if (!string.IsNullOrEmpty(PeoplePickerPListPath))
                {
                    if (d.JailBreak)
                    {
                        _device.CopyOut(PeoplePickerPListPath, Path.Combine(JcControl.JcUtility.GetLogDir(), IPhoneSupport.IPhoneDevice.PeoplePickerPListFile), true);
                    }
                    else
                    {
                        File.Copy(PeoplePickerPListPath, Path.Combine(JcControl.JcUtility.GetLogDir(), IPhoneSupport.IPhoneDevice.PeoplePickerPListFile), true);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills the phone number templates, name ordering, persons, groups and photos from _dir or
        /// from the device, in that order. The templates must come first because phone values are
        /// cleaned with them when AddressDict is built. Failures in the people-picker and photo
        /// phases are swallowed. Failures in the templates and contacts phases propagate to the
        /// caller.
        /// </summary>
        private void Reload()
        {
            IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

            JcControl.JcUtility.Log("Load PhoneNumberTemplatesPList ...");

            // The outer test asks whether a source exists or is configured. The inner test also
            // requires a non-empty file. For example, a zero-byte templates plist in _dir passes
            // the outer test, fails the inner one and leaves the templates empty.
            if ((!string.IsNullOrEmpty(_dir) && File.Exists(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PhoneNumberTemplatesPListFile))) || (string.IsNullOrEmpty(_dir) && !string.IsNullOrEmpty(d.PhoneNumberTemplatesPListPath)))
            {
                if ((!string.IsNullOrEmpty(_dir) && File.Exists(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PhoneNumberTemplatesPListFile))
                    && new System.IO.FileInfo(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PhoneNumberTemplatesPListFile)).Length > 0)
                    ||
                    (string.IsNullOrEmpty(_dir) && d.JailBreak && _device.FileExists(d.PhoneNumberTemplatesPListPath) && _device.GetFileSize(d.PhoneNumberTemplatesPListPath) > 0)
                    ||
                    (string.IsNullOrEmpty(_dir) && !d.JailBreak && File.Exists(d.PhoneNumberTemplatesPListPath) && new System.IO.FileInfo(d.PhoneNumberTemplatesPListPath).Length > 0))
                {
                    // Parsing runs on a temp copy, which is deleted immediately after
                    // Plist.readPlist returns.
                    string temp = Path.GetTempFileName();

                    if (!string.IsNullOrEmpty(_dir))
                    {
                        File.Copy(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PhoneNumberTemplatesPListFile), temp, true);
                    }
                    else
                    {
                        if (d.JailBreak)
                        {
                            _device.CopyOut(d.PhoneNumberTemplatesPListPath, temp, true);
                        }
                        else
                        {
                            File.Copy(d.PhoneNumberTemplatesPListPath, temp, true);
                        }
                    }

                    // The expected shape is a dictionary of region keys, each mapping to an array
                    // of arrays. If the top level is not a dictionary the result is null and no
                    // templates load. A region whose value is not an array is skipped.
                    Dictionary<string, object> dict = Plist.readPlist(temp) as Dictionary<string, object>;
                    File.Delete(temp);
                    if (dict != null)
                    {
                        foreach (string region in dict.Keys)
                        {
                            List<object> entries = dict[region] as List<object>;
                            if (entries != null)
                            {
                                List<PhoneNumberTemplate> templates = new List<PhoneNumberTemplate>();
                                foreach (List<object> fields in entries)
                                {
                                    // Rows with fewer than five fields are skipped. Fields 3 and 4
                                    // are unboxed directly to int, so the plist reader must return
                                    // them as boxed integers or the cast throws.
                                    if (fields != null && fields.Count >= 5)
                                    {
                                        PhoneNumberTemplate template = new PhoneNumberTemplate();
                                        template.InternationalCode = fields[0] as string;
                                        template.InternationalPrefix = fields[1] as string;
                                        template.CityPrefix = fields[2] as string;
                                        template.CityCodeLength = (int)fields[3];
                                        template.NumberLength = (int)fields[4];
                                        templates.Add(template);
                                    }
                                }
                                // Dictionary.Add throws if a region already exists. This is why
                                // the restore methods replace the dictionary before calling Reload
                                // again.
                                _phoneNumberTemplates.Add(region, templates);
                            }
                        }
                    }
                }
            }

            {
                // The people-picker plist is optional. Any failure while probing, copying, parsing
                // or casting it is swallowed, and name ordering keeps its current value.
                try
                {
                    JcControl.JcUtility.Log("Load PeoplePickerPList ...");

                    if ((!string.IsNullOrEmpty(_dir) && File.Exists(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PeoplePickerPListFile))) || (string.IsNullOrEmpty(_dir) && !string.IsNullOrEmpty(PeoplePickerPListPath)))
                    {
                        // Same existence-plus-non-empty guard as the templates plist, applied to
                        // the people-picker file.
                        if ((!string.IsNullOrEmpty(_dir) && File.Exists(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PeoplePickerPListFile))
                            && new System.IO.FileInfo(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PeoplePickerPListFile)).Length > 0)
                            ||
                            (string.IsNullOrEmpty(_dir) && d.JailBreak && _device.FileExists(PeoplePickerPListPath) && _device.GetFileSize(PeoplePickerPListPath) > 0)
                            ||
                            (string.IsNullOrEmpty(_dir) && !d.JailBreak && File.Exists(PeoplePickerPListPath) && new System.IO.FileInfo(PeoplePickerPListPath).Length > 0))
                        {
                            string temp = Path.GetTempFileName();

                            if (!string.IsNullOrEmpty(_dir))
                            {
                                File.Copy(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.PeoplePickerPListFile), temp, true);
                            }
                            else
                            {
                                if (d.JailBreak)
                                {
                                    _device.CopyOut(PeoplePickerPListPath, temp, true);
                                }
                                else
                                {
                                    File.Copy(PeoplePickerPListPath, temp, true);
                                }
                            }

                            Dictionary<string, object> dict = Plist.readPlist(temp) as Dictionary<string, object>;
                            File.Delete(temp);
                            if (dict != null && dict.ContainsKey("personNameOrdering"))
                            {
                                // The value is unboxed as int and then widened into the long
                                // field.
                                _personNameOrdering = (int)dict["personNameOrdering"];
                            }
                        }
                    }
                }
                catch
                {
                }

                JcControl.JcUtility.Log("Load AddressBookDb ...");

                if ((!string.IsNullOrEmpty(_dir) && File.Exists(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.AddressBookDbFile))) || (string.IsNullOrEmpty(_dir) && !string.IsNullOrEmpty(AddressBookDbPath)))
                {
                    // Same zero-length guard. When the database is missing or empty, no persons or
                    // groups load and the images database is not read at all, because that phase
                    // is nested inside this block.
                    if ((!string.IsNullOrEmpty(_dir) && new System.IO.FileInfo(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.AddressBookDbFile)).Length > 0)
                        ||
                        (string.IsNullOrEmpty(_dir) && d.JailBreak && _device.GetFileSize(AddressBookDbPath) > 0)
                        ||
                        (string.IsNullOrEmpty(_dir) && !d.JailBreak && new System.IO.FileInfo(AddressBookDbPath).Length > 0))
                    {
                        // Maps ABPerson ROWID to Person. Every later table uses it to attach
                        // multi-values, group memberships and photos to people.
                        Dictionary<int, Person> personsDict = new Dictionary<int, Person>();

                        // SQLite opens a temp copy, never the source file itself. A local copy is
                        // made through Utility.CopySqlite, a device copy through CopyOutSqlite,
                        // and a non-jailbreak source through File.Copy.
                        string temp = Path.GetTempFileName();

                        if (!string.IsNullOrEmpty(_dir))
                        {
                            Utility.CopySqlite(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.AddressBookDbFile), temp, true);
                        }
                        else
                        {
                            if (d.JailBreak)
                            {
                                _device.CopyOutSqlite(AddressBookDbPath, temp, true);
                            }
                            else
                            {
                                File.Copy(AddressBookDbPath, temp, true);
                            }
                        }

                        using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", temp)))
                        {
                            conn.Open();

                            // Each ABPerson row becomes one Person. Convert.ToString turns NULL
                            // text columns into empty strings. The integer and date columns are
                            // converted without a DBNull check, so a NULL in any of them throws
                            // out of Reload.
                            SQLiteCommand command = new SQLiteCommand("select * from ABPerson", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    Person person = new Person(this);
                                    person.Id = Convert.ToInt32(reader["ROWID"]);
                                    person.First = Convert.ToString(reader["First"]);
                                    person.Last = Convert.ToString(reader["Last"]);
                                    person.Middle = Convert.ToString(reader["Middle"]);
                                    person.FirstPhonetic = Convert.ToString(reader["FirstPhonetic"]);
                                    person.MiddlePhonetic = Convert.ToString(reader["MiddlePhonetic"]);
                                    person.LastPhonetic = Convert.ToString(reader["LastPhonetic"]);
                                    person.Organization = Convert.ToString(reader["Organization"]);
                                    person.Department = Convert.ToString(reader["Department"]);
                                    person.Note = Convert.ToString(reader["Note"]);
                                    person.Kind = (PersonKind)Convert.ToInt32(reader["Kind"]);
                                    // Birthday is a numeric timestamp stored as text. It is parsed
                                    // with the invariant culture so the decimal point reads the
                                    // same on every machine. An empty or unparsable value leaves
                                    // Birthday unassigned.
                                    string birthday = Convert.ToString(reader["Birthday"]);
                                    if (!string.IsNullOrEmpty(birthday))
                                    {
                                        double timestamp;
                                        if (double.TryParse(birthday, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out timestamp))
                                        {
                                            person.Birthday = Utility.SqliteTimestampToDateTime(timestamp);
                                        }
                                    }
                                    person.JobTitle = Convert.ToString(reader["JobTitle"]);
                                    person.Nickname = Convert.ToString(reader["Nickname"]);
                                    person.Prefix = Convert.ToString(reader["Prefix"]);
                                    person.Suffix = Convert.ToString(reader["Suffix"]);
                                    person.FirstSort = Convert.ToString(reader["FirstSort"]);
                                    person.LastSort = Convert.ToString(reader["LastSort"]);
                                    // Creation and modification dates are read as doubles and
                                    // converted through the same Utility.SqliteTimestampToDateTime
                                    // helper used for Birthday.
                                    person.CreationDate = Utility.SqliteTimestampToDateTime(Convert.ToDouble(reader["CreationDate"]));
                                    person.ModificationDate = Utility.SqliteTimestampToDateTime(Convert.ToDouble(reader["ModificationDate"]));
                                    person.CompositeNameFallback = Convert.ToString(reader["CompositeNameFallback"]);
                                    person.ExternalIdentifier = Convert.ToString(reader["ExternalIdentifier"]);
                                    person.StoreId = Convert.ToInt32(reader["StoreId"]);
                                    person.DisplayName = Convert.ToString(reader["DisplayName"]);
                                    // The column is tested by ordinal for NULL first, because
                                    // casting DBNull to byte[] would throw. A NULL blob becomes a
                                    // null reference.
                                    person.ExternalRepresentation = reader.IsDBNull(reader.GetOrdinal("ExternalRepresentation")) ? null : (byte[])reader["ExternalRepresentation"];
                                    person.FirstSortSection = Convert.ToString(reader["FirstSortSection"]);
                                    person.LastSortSection = Convert.ToString(reader["LastSortSection"]);
                                    person.FirstSortLanguageIndex = Convert.ToInt32(reader["FirstSortLanguageIndex"]);
                                    person.LastSortLanguageIndex = Convert.ToInt32(reader["LastSortLanguageIndex"]);
                                    _persons.Add(person);
                                    // ROWID is the table's row key, so each row adds a distinct
                                    // entry to personsDict.
                                    personsDict.Add(person.Id, person);
                                }
                            }

                            // Maps label ids to label strings, for example the _$!<Home>!$_
                            // markers that the Outlook export compares against.
                            Dictionary<int, string> multiValueLabelsDict = new Dictionary<int, string>();
                            command = new SQLiteCommand("select rowid, value from ABMultiValueLabel", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int id = Convert.ToInt32(reader["rowid"]);
                                    string value = Convert.ToString(reader["value"]);
                                    multiValueLabelsDict.Add(id, value);
                                }
                            }

                            // Maps entry key ids to key names such as Street or City, which
                            // ExportContact later passes to GetEntry.
                            Dictionary<int, string> multiValueEntryKeysDict = new Dictionary<int, string>();
                            command = new SQLiteCommand("select rowid, value from ABMultiValueEntryKey", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int id = Convert.ToInt32(reader["rowid"]);
                                    string value = Convert.ToString(reader["value"]);
                                    multiValueEntryKeysDict.Add(id, value);
                                }
                            }

                            // A multi-value is kept only when its record_id belongs to a loaded
                            // person. Kept values are indexed by UID so ABMultiValueEntry rows can
                            // find their parent.
                            Dictionary<int, MultiValue> multiValuesDict = new Dictionary<int, MultiValue>();
                            command = new SQLiteCommand("select * from ABMultiValue", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    MultiValue value = new MultiValue();
                                    value.Id = Convert.ToInt32(reader["UID"]);
                                    value.PersonId = Convert.ToInt32(reader["record_id"]);
                                    value.Property = (MultiValueProperty)Convert.ToInt32(reader["property"]);
                                    value.Identifier = Convert.ToInt32(reader["Identifier"]);
                                    // A NULL label, or a label id absent from ABMultiValueLabel,
                                    // becomes an empty string. The Outlook export then treats it
                                    // as the other or unlabelled case.
                                    value.Label = reader["label"] is DBNull || !multiValueLabelsDict.ContainsKey(Convert.ToInt32(reader["label"])) ? "" : multiValueLabelsDict[Convert.ToInt32(reader["label"])];
                                    value.Value = Convert.ToString(reader["value"]);
                                    if (personsDict.ContainsKey(value.PersonId))
                                    {
                                        personsDict[value.PersonId].Values.Add(value);
                                        multiValuesDict.Add(value.Id, value);

                                        // Phone values are also indexed in AddressDict in cleaned
                                        // form. For example, "+1 555-0100" becomes "15550100"
                                        // before any template code is stripped.
                                        if (value.Property == MultiValueProperty.Phone)
                                        {
                                            AddAddressDict(value.Value, personsDict[value.PersonId]);
                                        }
                                    }
                                }
                            }

                            command = new SQLiteCommand("select * from ABMultiValueEntry", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    MultiValueEntry entry = new MultiValueEntry();
                                    entry.ParentId = Convert.ToInt32(reader["parent_id"]);
                                    // The key id must exist in ABMultiValueEntryKey, because the
                                    // indexer throws otherwise and nothing here catches it.
                                    // Entries whose parent value was dropped are read but ignored.
                                    entry.Key = multiValueEntryKeysDict[Convert.ToInt32(reader["key"])];
                                    entry.Value = Convert.ToString(reader["value"]);
                                    if (multiValuesDict.ContainsKey(entry.ParentId))
                                    {
                                        multiValuesDict[entry.ParentId].Entries.Add(entry);
                                    }
                                }
                            }

                            // Groups are read after persons so that the membership table can link
                            // both sides.
                            Dictionary<int, Group> groupsDict = new Dictionary<int, Group>();
                            command = new SQLiteCommand("select * from ABGroup", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    Group group = new Group();
                                    group.Id = Convert.ToInt32(reader["ROWID"]);
                                    group.Name = Convert.ToString(reader["Name"]);
                                    group.ExternalIdentifier = Convert.ToString(reader["ExternalIdentifier"]);
                                    group.StoreId = Convert.ToInt32(reader["StoreID"]);
                                    _groups.Add(group);
                                    groupsDict.Add(group.Id, group);
                                }
                            }

                            // A Person member is linked in both directions, group to person and
                            // person to group. A Group member is only added to its parent's
                            // Subgroups. Rows naming an unknown group or member are skipped.
                            command = new SQLiteCommand("select * from ABGroupMembers", conn);
                            using (IDataReader reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    int groupId = Convert.ToInt32(reader["group_id"]);
                                    MemberType type = (MemberType)Convert.ToInt32(reader["member_type"]);
                                    int memberId = Convert.ToInt32(reader["member_id"]);
                                    if (groupsDict.ContainsKey(groupId))
                                    {
                                        if (type == MemberType.Person)
                                        {
                                            if (personsDict.ContainsKey(memberId))
                                            {
                                                groupsDict[groupId].Members.Add(personsDict[memberId]);
                                                personsDict[memberId].Groups.Add(groupsDict[groupId]);
                                            }
                                        }
                                        else if (type == MemberType.Group)
                                        {
                                            if (groupsDict.ContainsKey(memberId))
                                            {
                                                groupsDict[groupId].Subgroups.Add(groupsDict[memberId]);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Photos are optional. Any failure in this block, including an unreadable
                        // images database, is swallowed, and the persons and groups already loaded
                        // stay intact.
                        try
                        {
                            if ((!string.IsNullOrEmpty(_dir) && File.Exists(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile)))
                                || (string.IsNullOrEmpty(_dir) && !string.IsNullOrEmpty(AddressBookImagesDbPath)))
                            {
                                // Same non-empty guard as the other sources. An empty
                                // AddressBookImagesDbPath fails the outer test, so the size check
                                // never sees an empty path.
                                if ((!string.IsNullOrEmpty(_dir)
                                    && new System.IO.FileInfo(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile)).Length > 0)
                                    ||
                                    (string.IsNullOrEmpty(_dir) && d.JailBreak && _device.GetFileSize(AddressBookImagesDbPath) > 0)
                                    ||
                                    (string.IsNullOrEmpty(_dir) && !d.JailBreak && new System.IO.FileInfo(AddressBookImagesDbPath).Length > 0))
                                {
                                    // Reuses the temp variable for a fresh temp file that holds
                                    // the images database copy.
                                    temp = Path.GetTempFileName();

                                    if (!string.IsNullOrEmpty(_dir))
                                    {
                                        Utility.CopySqlite(Path.Combine(_dir, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile), temp, true);
                                    }
                                    else
                                    {
                                        if (d.JailBreak)
                                        {
                                            _device.CopyOutSqlite(AddressBookImagesDbPath, temp, true);
                                        }
                                        else
                                        {
                                            File.Copy(AddressBookImagesDbPath, temp, true);
                                        }
                                    }

                                    using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", temp)))
                                    {
                                        conn.Open();

                                        // First tries ABImage filtered on format 0. If that query
                                        // throws, ABFullSizeImage is read instead. Both are
                                        // expected to carry record_id and data columns.
                                        SQLiteCommand command = new SQLiteCommand("select * from ABImage where format = 0", conn);
                                        IDataReader imageReader;
                                        try
                                        {
                                            imageReader = command.ExecuteReader();
                                        }
                                        catch
                                        {
                                            command = new SQLiteCommand("select * from ABFullSizeImage", conn);
                                            imageReader = command.ExecuteReader();
                                        }
                                        using (IDataReader reader = imageReader)
                                        {
                                            while (reader.Read())
                                            {
                                                int personId = Convert.ToInt32(reader["record_id"]);

                                                int dataIndex = reader.GetOrdinal("data");
                                                // Calling GetBytes with a null buffer returns the
                                                // blob's length, which sizes the buffer for the real
                                                // read that follows. Zero-length blobs are skipped.
                                                int dataLen = (int)reader.GetBytes(dataIndex, 0, null, 0, 0);
                                                if (dataLen > 0)
                                                {
                                                    byte[] imageBuffer = new byte[dataLen];
                                                    reader.GetBytes(dataIndex, 0, imageBuffer, 0, dataLen);

                                                    // Images for unknown record ids are dropped. If two
                                                    // rows name the same person, the later row's bitmap
                                                    // replaces the earlier one.
                                                    if (personsDict.ContainsKey(personId))
                                                    {
                                                        personsDict[personId].Image = Utility.GetBitmap(imageBuffer);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Normalises a phone number by dropping spaces and dashes and, for an international form,
        /// the international code. For example, "+44 20-1234" becomes "+44201234", then "44201234",
        /// and then removeInternationalCode runs on that. Numbers without + or 00 keep their
        /// digits. A null address throws on the first Replace.
        /// </summary>
        public string CleanAddress(string address)
        {
            address = address.Replace(" ", "");
            address = address.Replace("-", "");
            if (address.StartsWith("+"))
            {
                // Trim removes plus signs from both ends, not only the leading one.
                address = address.Trim('+');
                address = removeInternationalCode(address);
            }
            else if (address.StartsWith("00"))
            {
                // TrimStart removes every leading zero, not just the two-digit prefix. For
                // example, "0044201234" becomes "44201234".
                address = address.TrimStart('0');
                address = removeInternationalCode(address);
            }
            return address;
        }

        /// <summary>
        /// Keys are cleaned first, so "+1 555-0100" and "1555 0100" share one entry. An existing
        /// key keeps its first person instead of throwing.
        /// </summary>
        private void AddAddressDict(string address, Person person)
        {
            address = CleanAddress(address);
            if (!_addressDict.ContainsKey(address))
            {
                _addressDict.Add(address, person);
            }
        }

        /// <summary>
        /// Walks the regions in dictionary order. For each region, if the address starts with the
        /// InternationalCode of that region's first template, it returns the address with that code
        /// removed. If not, it moves on to the next region. When no region matches, the address is
        /// returned unchanged.
        /// </summary>
        private string removeInternationalCode(string address)
        {
            foreach (string key in _phoneNumberTemplates.Keys)
            {
                List<PhoneNumberTemplate> templates = _phoneNumberTemplates[key];
                foreach (PhoneNumberTemplate template in templates)
                {
                    if (!address.StartsWith(template.InternationalCode))
                    {
                        break;
                    }
                    return address.Remove(0, template.InternationalCode.Length);
                }
            }
            return address;
        }

        /// <summary>
        /// Writes one vCard per person into parentDir and creates the folder if needed. The method
        /// returns false when the limit is reached, when a progress handler cancels, or when the
        /// path handler cancels. It returns true only if every person was processed. A limit of -1
        /// means no limit. For example, with a limit of 2 and 5 persons, two files are written and
        /// the third iteration returns false.
        /// </summary>
        public bool ExportContacts(string parentDir, List<Person> persons, int limit, ExportResult result)
        {
            int count = persons.Count;
            double index = 0;
            Directory.CreateDirectory(parentDir);
            foreach (Person p in persons)
            {
                if (limit != -1 && index >= limit)
                {
                    return false;
                }

                // Progress is a fraction from 0 up to just below 1, not a percentage. The third of
                // ten persons reports 2 / 10 = 0.2. An empty list never enters the loop, so there
                // is no division by a zero count.
                if (!OnExportProgress(p, index / count))
                {
                    return false;
                }

                if (!ExportContact(p, parentDir, result))
                {
                    return false;
                }

                index++;
            }
            return true;
        }

        /// <summary>
        /// count is the total membership across the whole group tree, so progress runs from 0
        /// across all groups. index is shared by ref, so limit caps the total number of contacts
        /// exported, not the number per group.
        /// </summary>
        public bool ExportGroups(string parentDir, List<Group> groups, int limit, ExportResult result)
        {
            int count = GetContactsCount(groups);
            double index = 0;
            foreach (Group g in groups)
            {
                if (!ExportGroup(g, parentDir, result, ref index, limit, count))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates a folder named after the group, filtered for file-name characters, under
        /// parentDir. It writes the members there, then recurses so that subgroups become nested
        /// folders. A person who belongs to several groups is written once per group.
        /// </summary>
        private bool ExportGroup(Group g, string parentDir, ExportResult result, ref double index, int limit, int count)
        {
            string groupDir = Path.Combine(parentDir, JcControl.JcUtility.FilterFilename(g.Name));
            Directory.CreateDirectory(groupDir);
            foreach (Person p in g.Members)
            {
                if (limit != -1 && index >= limit)
                {
                    return false;
                }

                if (!OnExportProgress(p, index / count))
                {
                    return false;
                }

                if (!ExportContact(p, groupDir, result))
                {
                    return false;
                }

                index++;
            }
            foreach (Group subgroup in g.Subgroups)
            {
                if (!ExportGroup(subgroup, groupDir, result, ref index, limit, count))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the target path from the person's filtered name plus ".vcf" and lets
        /// CheckFilePath rewrite it. It then writes the vCard text produced by Person.ToVCard and
        /// counts the contact in result. If the handler leaves the path unchanged, a file with the
        /// same name is overwritten, because File.WriteAllText replaces existing content.
        /// </summary>
        private bool ExportContact(Person p, string parentDir, ExportResult result)
        {
            string personFilePath = Path.Combine(parentDir, JcControl.JcUtility.FilterFilename(p.Name)) + ".vcf";
            if (!OnCheckFilePath(ref personFilePath))
            {
                return false;
            }

            // An empty path from the handler means skip this contact. Nothing is written or
            // counted, but the export continues with the next person.
            if (string.IsNullOrEmpty(personFilePath))
            {
                return true;
            }

            StringBuilder sb = new StringBuilder();
            p.ToVCard(sb);
            File.WriteAllText(personFilePath, sb.ToString(), Encoding.Default);
            result.Contacts++;
            return true;
        }

        /// <summary>
        /// Counts members recursively through every subgroup level. A person in two groups counts
        /// twice, which matches how ExportGroup writes them twice.
        /// </summary>
        private int GetContactsCount(List<Group> groups)
        {
            int n = 0;
            foreach (Group g in groups)
            {
                n += g.Members.Count;
                n += GetContactsCount(g.Subgroups);
            }
            return n;
        }

        /// <summary>
        /// With no subscribers the export always continues. With subscribers, the event args'
        /// Continue value after all handlers have run decides.
        /// </summary>
        protected virtual bool OnExportProgress(Person person, double percent)
        {
            if (ExportProgress != null)
            {
                PersonProgressEventArgs e = new PersonProgressEventArgs(person, percent);
                ExportProgress(this, e);
                return e.Continue;
            }
            return true;
        }

        /// <summary>
        /// With no subscribers, the path is unchanged and the export continues. With subscribers,
        /// the handler's FilePath replaces the caller's variable through ref.
        /// </summary>
        protected virtual bool OnCheckFilePath(ref string filePath)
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

        /// <summary>
        /// Outlook counterpart of the file export. It has the same limit, progress and return
        /// rules, but adds each person as an item in the default contacts folder.
        /// </summary>
        public bool ExportContacts(List<Person> persons, int limit, ExportResult result)
        {
            // Clearing both caches makes the lazy properties start a fresh Outlook application and
            // look the contacts folder up again for this export.
            _outlookApplication = null;
            _outlookContactsFolder = null;
            int count = persons.Count;
            double index = 0;
            foreach (Person p in persons)
            {
                if (limit != -1 && index >= limit)
                {
                    return false;
                }

                if (!OnExportProgress(p, index / count))
                {
                    return false;
                }

                if (!ExportContact(p, OutlookContactsFolder, result))
                {
                    return false;
                }

                index++;
            }
            return true;
        }

        /// <summary>
        /// Same shared-counter and total-limit behaviour as the file-based ExportGroups, with
        /// Outlook contact folders standing in for directories.
        /// </summary>
        public bool ExportGroups(List<Group> groups, int limit, ExportResult result)
        {
            _outlookApplication = null;
            _outlookContactsFolder = null;
            int count = GetContactsCount(groups);
            double index = 0;
            foreach (Group g in groups)
            {
                if (!ExportGroup(g, OutlookContactsFolder, result, ref index, limit, count))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds or creates a contacts subfolder named after the group under folder and adds the
        /// members to it. It then recurses with that subfolder as the parent, so the group tree
        /// becomes a folder tree.
        /// </summary>
        public bool ExportGroup(Group g, MAPIFolder folder, ExportResult result, ref double index, int limit, int count)
        {
            MAPIFolder groupFolder = CreateContactFolder(folder, g.Name);
            foreach (Person p in g.Members)
            {
                if (limit != -1 && index >= limit)
                {
                    return false;
                }

                if (!OnExportProgress(p, index / count))
                {
                    return false;
                }

                if (!ExportContact(p, groupFolder, result))
                {
                    return false;
                }

                index++;
            }
            foreach (Group subgroup in g.Subgroups)
            {
                if (!ExportGroup(subgroup, groupFolder, result, ref index, limit, count))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates one Outlook contact item, copies the scalar fields, attaches the photo, and then
        /// maps multi-values into Outlook's fixed slots. It always returns true, so any failure
        /// surfaces as an exception from the Outlook calls.
        /// </summary>
        public bool ExportContact(Person p, MAPIFolder folder, ExportResult result)
        {
            ContactItem contact = folder.Items.Add(OlItemType.olContactItem) as ContactItem;
            contact.FirstName = p.First;
            contact.LastName = p.Last;
            contact.MiddleName = p.Middle;
            contact.CompanyName = p.Organization;
            contact.Department = p.Department;
            contact.Birthday = p.Birthday;
            contact.JobTitle = p.JobTitle;
            contact.NickName = p.Nickname;
            contact.Title = p.Prefix;
            contact.Suffix = p.Suffix;
            // AddPicture takes a file path, so the bitmap is saved to a temp file. That file is
            // deleted once the picture is attached.
            if (p.Image != null)
            {
                string temp = Path.GetTempFileName();
                p.Image.Save(temp);
                contact.AddPicture(temp);
                File.Delete(temp);
            }
            contact.Categories = p.Categories;
            contact.Body = p.Note;

            // Each flag marks an Outlook slot as filled, so the first value in load order wins.
            // Home and work phones get two slots each, email gets three, and every other slot gets
            // one.
            bool hasHomeAddress = false;
            bool hasBusinessAddress = false;
            bool hasOtherAddress = false;
            bool hasHomePhone = false;
            bool hasHomePhone2 = false;
            bool hasBusinessPhone = false;
            bool hasBusinessPhone2 = false;
            bool hasHomeFaxPhone = false;
            bool hasMobilePhone = false;
            bool hasPagerPhone = false;
            bool hasWorkFaxPhone = false;
            bool hasMainPhone = false;
            bool hasOtherPhone = false;
            bool hasEmail1 = false;
            bool hasEmail2 = false;
            bool hasEmail3 = false;
            bool hasHomePage = false;
            bool hasBusinessHomePage = false;
            bool hasIM = false;
            bool hasAnniversary = false;
            bool hasAssistant = false;
            bool hasChildren = false;
            bool hasManager = false;
            bool hasSpouse = false;

            foreach (MultiValue mv in p.Values)
            {
                if (mv.Property == MultiValueProperty.Address)
                {
                    // These markers are the label strings read from ABMultiValueLabel and are
                    // compared exactly.
                    if (mv.Label == "_$!<Home>!$_")
                    {
                        if (!hasHomeAddress)
                        {
                            contact.HomeAddressStreet = mv.GetEntry("Street");
                            contact.HomeAddressCity = mv.GetEntry("City");
                            contact.HomeAddressState = mv.GetEntry("State");
                            contact.HomeAddressPostalCode = mv.GetEntry("ZIP");
                            contact.HomeAddressCountry = mv.GetEntry("Country");
                            hasHomeAddress = true;
                        }
                    }
                    else if (mv.Label == "_$!<Work>!$_")
                    {
                        if (!hasBusinessAddress)
                        {
                            contact.BusinessAddressStreet = mv.GetEntry("Street");
                            contact.BusinessAddressCity = mv.GetEntry("City");
                            contact.BusinessAddressState = mv.GetEntry("State");
                            contact.BusinessAddressPostalCode = mv.GetEntry("ZIP");
                            contact.BusinessAddressCountry = mv.GetEntry("Country");
                            hasBusinessAddress = true;
                        }
                    }
                    else
                    {
                        // Any label other than home or work, including an empty one, fills the
                        // single other-address slot.
                        if (!hasOtherAddress)
                        {
                            contact.OtherAddressStreet = mv.GetEntry("Street");
                            contact.OtherAddressCity = mv.GetEntry("City");
                            contact.OtherAddressState = mv.GetEntry("State");
                            contact.OtherAddressPostalCode = mv.GetEntry("ZIP");
                            contact.OtherAddressCountry = mv.GetEntry("Country");
                            hasOtherAddress = true;
                        }
                    }
                }
                else if (mv.Property == MultiValueProperty.Phone)
                {
                    // Home numbers fill two slots. For example, three home numbers A, B and C put
                    // A in HomeTelephoneNumber, B in Home2TelephoneNumber, and drop C.
                    if (mv.Label == "_$!<Home>!$_")
                    {
                        if (hasHomePhone)
                        {
                            if (!hasHomePhone2)
                            {
                                contact.Home2TelephoneNumber = mv.Value;
                                hasHomePhone2 = true;
                            }
                        }
                        else
                        {
                            contact.HomeTelephoneNumber = mv.Value;
                            hasHomePhone = true;
                        }
                    }
                    else if (mv.Label == "_$!<Work>!$_")
                    {
                        if (hasBusinessPhone)
                        {
                            if (!hasBusinessPhone2)
                            {
                                contact.Business2TelephoneNumber = mv.Value;
                                hasBusinessPhone2 = true;
                            }
                        }
                        else
                        {
                            contact.BusinessTelephoneNumber = mv.Value;
                            hasBusinessPhone = true;
                        }
                    }
                    else if (mv.Label == "_$!<HomeFAX>!$_")
                    {
                        if (!hasHomeFaxPhone)
                        {
                            contact.HomeFaxNumber = mv.Value;
                            hasHomeFaxPhone = true;
                        }
                    }
                    else if (mv.Label == "_$!<Mobile>!$_")
                    {
                        if (!hasMobilePhone)
                        {
                            contact.MobileTelephoneNumber = mv.Value;
                            hasMobilePhone = true;
                        }
                    }
                    else if (mv.Label == "_$!<Pager>!$_")
                    {
                        if (!hasPagerPhone)
                        {
                            contact.PagerNumber = mv.Value;
                            hasPagerPhone = true;
                        }
                    }
                    else if (mv.Label == "_$!<WorkFAX>!$_")
                    {
                        if (!hasWorkFaxPhone)
                        {
                            contact.BusinessFaxNumber = mv.Value;
                            hasWorkFaxPhone = true;
                        }
                    }
                    else if (mv.Label == "_$!<Main>!$_")
                    {
                        if (!hasMainPhone)
                        {
                            contact.PrimaryTelephoneNumber = mv.Value;
                            hasMainPhone = true;
                        }
                    }
                    else
                    {
                        // Unrecognised or empty phone labels share the single OtherTelephoneNumber
                        // slot.
                        if (!hasOtherPhone)
                        {
                            contact.OtherTelephoneNumber = mv.Value;
                            hasOtherPhone = true;
                        }
                    }
                }
                else if (mv.Property == MultiValueProperty.Email)
                {
                    // Emails ignore labels and fill Email1 to Email3 in load order. A fourth
                    // address is dropped.
                    if (hasEmail1)
                    {
                        if (hasEmail2)
                        {
                            if (!hasEmail3)
                            {
                                contact.Email3Address = mv.Value;
                                hasEmail3 = true;
                            }
                        }
                        else
                        {
                            contact.Email2Address = mv.Value;
                            hasEmail2 = true;
                        }
                    }
                    else
                    {
                        contact.Email1Address = mv.Value;
                        hasEmail1 = true;
                    }
                }
                else if (mv.Property == MultiValueProperty.Url)
                {
                    // Any URL not labelled work, including an unlabelled one, goes to the personal
                    // home page.
                    if (mv.Label != "_$!<Work>!$_")
                    {
                        if (!hasHomePage)
                        {
                            contact.PersonalHomePage = mv.Value;
                            hasHomePage = true;
                        }
                    }
                    else if (mv.Label == "_$!<Work>!$_")
                    {
                        if (!hasBusinessHomePage)
                        {
                            contact.BusinessHomePage = mv.Value;
                            hasBusinessHomePage = true;
                        }
                    }
                }
                else if (mv.Property == MultiValueProperty.IM)
                {
                    if (!hasIM)
                    {
                        contact.IMAddress = mv.Value;
                        hasIM = true;
                    }
                }
                else if (mv.Property == MultiValueProperty.Anniversary)
                {
                    // Parsed like Birthday. A value that is empty or fails to parse leaves the
                    // slot free for a later anniversary value.
                    if (!hasAnniversary)
                    {
                        if (!string.IsNullOrEmpty(mv.Value))
                        {
                            double timestamp;
                            if (double.TryParse(mv.Value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out timestamp))
                            {
                                contact.Anniversary = Utility.SqliteTimestampToDateTime(timestamp);
                                hasAnniversary = true;
                            }
                        }
                    }
                }
                else if (mv.Property == MultiValueProperty.RelatedNames)
                {
                    // Only these four related-name labels are mapped. Related names with any other
                    // label are not exported.
                    if (mv.Label == "_$!<Assistant>!$_")
                    {
                        if (!hasAssistant)
                        {
                            contact.AssistantName = mv.Value;
                            hasAssistant = true;
                        }
                    }
                    else if (mv.Label == "_$!<Child>!$_")
                    {
                        if (!hasChildren)
                        {
                            contact.Children = mv.Value;
                            hasChildren = true;
                        }
                    }
                    else if (mv.Label == "_$!<Manager>!$_")
                    {
                        if (!hasManager)
                        {
                            contact.ManagerName = mv.Value;
                            hasManager = true;
                        }
                    }
                    else if (mv.Label == "_$!<Spouse>!$_")
                    {
                        if (!hasSpouse)
                        {
                            contact.Spouse = mv.Value;
                            hasSpouse = true;
                        }
                    }
                }
            }

            // Save commits the item into its folder. The count in result is incremented only after
            // Save returns.
            contact.Save();

            result.Contacts++;

            return true;
        }

        /// <summary>
        /// Reuses a subfolder whose name equals the group name exactly, using ordinal and
        /// case-sensitive comparison. Otherwise it creates a new contacts folder. Exporting the
        /// same group twice therefore adds its items again into the existing folder.
        /// </summary>
        private MAPIFolder CreateContactFolder(MAPIFolder folder, string groupName)
        {
            foreach (MAPIFolder subfolder in folder.Folders)
            {
                if (subfolder.Name == groupName)
                {
                    return subfolder;
                }
            }

            return folder.Folders.Add(groupName, OlDefaultFolders.olFolderContacts);
        }

        /// <summary>
        /// Resets the cached COM objects and opens a new Outlook explorer window showing the
        /// default contacts folder.
        /// </summary>
        public void OpenOutlook()
        {
            _outlookApplication = null;
            _outlookContactsFolder = null;

            OutlookApplication.Explorers.Add(OutlookContactsFolder, OlFolderDisplayMode.olFolderDisplayNormal).Display();
        }

        /// <summary>
        /// Copies the contacts database into a new folder under parentDir named by
        /// Utility.GetBackupName, and the images database too when its primary path exists. It
        /// returns the folder name. Copies do not overwrite, so an existing file of the same name
        /// throws. On any failure the folder is deleted recursively and the exception is rethrown.
        /// </summary>
        public string Backup(string parentDir)
        {
            string backupName = Utility.GetBackupName(_device);
            string path = Path.Combine(parentDir, backupName);
            Directory.CreateDirectory(path);
            try
            {
                IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

                if (d.JailBreak)
                {
                    _device.CopyOutSqlite(AddressBookDbPath, Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookDbFile), false);
                    if (_device.FileExists(d.AddressBookImagesDbPath))
                    {
                        _device.CopyOutSqlite(d.AddressBookImagesDbPath, Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile), false);
                    }
                }
                else
                {
                    File.Copy(AddressBookDbPath, Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookDbFile), false);
                    if (File.Exists(d.AddressBookImagesDbPath))
                    {
                        File.Copy(d.AddressBookImagesDbPath, Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile), false);
                    }
                }
            }
            catch
            {
                Directory.Delete(path, true);
                throw;
            }
            return backupName;
        }

        /// <summary>
        /// Copies the backup's database, and its images database when present, back to the device
        /// paths with overwrite. It then rebuilds the in-memory model. CopyInSqlite is used
        /// whatever the JailBreak setting is.
        /// </summary>
        public void Restore(string parentDir, string backupName)
        {
            string path = Path.Combine(parentDir, backupName);
            _device.CopyInSqlite(Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookDbFile), AddressBookDbPath, true);
            if (File.Exists(Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile)))
            {
                _device.CopyInSqlite(Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile), AddressBookImagesDbPath, true);
            }

            // Reload appends and uses Dictionary.Add, so fresh collections are needed to avoid
            // duplicates and duplicate-key exceptions. References handed out earlier through the
            // properties still point at the old collections.
            _phoneNumberTemplates = new Dictionary<string, List<PhoneNumberTemplate>>();
            _persons = new List<Person>();
            _groups = new List<Group>();
            _addressDict = new Dictionary<string, Person>();

            Reload();
        }

        /// <summary>
        /// Returns the names, not the full paths, of every subfolder of parentDir, whatever each
        /// one contains. It returns an empty list when parentDir does not exist.
        /// </summary>
        public List<string> LoadBackups(string parentDir)
        {
            List<string> backupPaths = new List<string>();
            if (Directory.Exists(parentDir))
            {
                string[] paths = Directory.GetDirectories(parentDir);
                foreach (string path in paths)
                {
                    backupPaths.Add(Path.GetFileName(path));
                }
            }
            return backupPaths;
        }

        /// <summary>
        /// Deletes the backup folder and everything in it. Directory.Delete throws if the folder is
        /// absent.
        /// </summary>
        public void DeleteBackup(string parentDir, string backupName)
        {
            Directory.Delete(Path.Combine(parentDir, backupName), true);
        }

        /// <summary>
        /// Snapshots live under parentDir/serial number/snapshotName. Before the database is
        /// overwritten, the current one is copied on the device to the same path with ".bak"
        /// appended, replacing any earlier .bak. The images database gets the same treatment only
        /// when the snapshot contains one. Collections are then rebuilt and reloaded, as in
        /// Restore.
        /// </summary>
        public void RestoreSnapshot(string parentDir, string snapshotName)
        {
            IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

            parentDir = Path.Combine(parentDir, d.SerialNumber);
            string path = Path.Combine(parentDir, snapshotName);
            string newDbFilePath = AddressBookDbPath + ".bak";
            _device.CopyInnerSqlite(AddressBookDbPath, newDbFilePath, true);
            _device.CopyInSqlite(Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookDbFile), AddressBookDbPath, true);
            if (File.Exists(Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile)))
            {
                newDbFilePath = AddressBookImagesDbPath + ".bak";
                _device.CopyInnerSqlite(AddressBookImagesDbPath, newDbFilePath, true);
                _device.CopyInSqlite(Path.Combine(path, IPhoneSupport.IPhoneDevice.AddressBookImagesDbFile), AddressBookImagesDbPath, true);
            }

            // Same reset as in Restore, so that Reload starts from empty collections.
            _phoneNumberTemplates = new Dictionary<string, List<PhoneNumberTemplate>>();
            _persons = new List<Person>();
            _groups = new List<Group>();
            _addressDict = new Dictionary<string, Person>();

            Reload();
        }

        #endregion
    }

}
