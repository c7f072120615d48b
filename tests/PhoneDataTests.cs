/*
 * Tests the library's phone support by building a phone's file tree on disk and letting the
 * library connect to it. Each theory runs once as a jailbroken phone and once as a phone that is
 * not jailbroken. MakePhone writes the SQLite databases, plists and book files under a temporary
 * PlayerFolder. Connect then sets environment variables and PATH, calls Device.Init and waits for
 * the first IPhoneDevice that the DeviceConnected handler records. The tests read contacts,
 * groups, messages and books, and export them to vCard files, Outlook folders or artist folders,
 * or write backups and snapshots into the out folder. Dispose deletes the phone tree, waits for
 * the device to disappear, calls Device.Uninit and restores the process environment for the next
 * test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using IPod;
using IPod.IPhoneSupport;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    // A phone's contacts, messages, calls and books through the phone stand-in: each test builds
    // the phone's folder with the databases and plists, connects it jailbroken (files read from
    // the phone) or not (files read from the backup Backup() makes), and removes it all again.
    public class PhoneDataTests : IDisposable
    {
        /// <summary>
        /// Paths relative to the phone root. Joined with Root they give the files on disk. The
        /// jailbroken SmsDbPath assertion shows the device addresses the same file with a leading
        /// slash.
        /// </summary>
        private const string Lib = "private/var/mobile/Library/", Media = "private/var/mobile/Media/";
        /// <summary>
        /// Label strings as the address book stores them. MakePhone stores them as label rows 1 and
        /// 2, and the vCard and Outlook exports map them to HOME/WORK and to the home and business
        /// fields.
        /// </summary>
        private const string Home = "_$!<Home>!$_", Work = "_$!<Work>!$_";
        private readonly PlayerFolder _folder = new PlayerFolder();
        /// <summary>
        /// The Guid supplies 32 hex digits and eight zeros follow, giving a 40-character serial
        /// unique to this test instance. Snapshots are filed in a folder named after it.
        /// </summary>
        private readonly string _serial = Guid.NewGuid().ToString("N") + "00000000";
        /// <summary>
        /// PATH as it was at construction. Dispose puts it back because Connect prepends the test
        /// output folder.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// Filled under a lock in OnConnected. Connect waits until it holds at least one device and
        /// uses the first.
        /// </summary>
        private readonly List<Device> _connected = new List<Device>();
        /// <summary>
        /// Set only when Connect copied the templates plist into the application folder. Dispose
        /// then deletes that copy and leaves a file that was already there.
        /// </summary>
        private string _templates;

        public PhoneDataTests()
        {
            // Exports, backups and snapshots all go under this folder.
            Directory.CreateDirectory(Out);
            // Subscribed before any call to Device.Init, so the connect event is caught. Dispose
            // unsubscribes.
            Device.DeviceConnected += OnConnected;
        }

        public void Dispose()
        {
            // Root exists only after MakePhone ran. After deleting it, Dispose waits up to 10 s
            // until Device.Devices holds no IPhoneDevice, and fails otherwise.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
                Assert.True(SpinWait.SpinUntil(() => !Device.Devices.Any(d => d is IPhoneDevice), 10000));
            }
            Device.Uninit();
            Device.DeviceConnected -= OnConnected;
            // The three variables Connect sets are cleared, so the next test's Device.Init sees
            // only the values that test sets.
            foreach (string setting in new[] { "IPOD_PHONE_ROOT", "IPOD_PHONE_JAILBREAK", "IPOD_PHONE_SERIAL" })
                Environment.SetEnvironmentVariable(setting, null);
            Environment.SetEnvironmentVariable("PATH", _path);
            if (_templates != null)
                File.Delete(_templates);
            _folder.Dispose();
        }

        /// <summary>
        /// The phone's file tree, passed to the library as IPOD_PHONE_ROOT. Put and Plist write
        /// under it through the "phone/" prefix of the folder.
        /// </summary>
        private string Root => _folder.Root + "phone";
        private string Out => _folder.Root + "out";

        private void OnConnected(object sender, DeviceEventArgs e) { lock (_connected) _connected.Add(e.Device); }

        private string Put(string path, string text)
        {
            return _folder.File("phone/" + path, text);
        }

        private string Plist(string path, string body)
        {
            // Wraps a dict element in the XML declaration and plist root, as the phone stores
            // property lists.
            return Put(path, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\">" + body + "</plist>");
        }

        private byte[] Jpeg(int width, int height)
        {
            // A JPEG of the given size filled with teal, read back as bytes for the ABImage blob
            // column.
            return File.ReadAllBytes(_folder.Jpeg("image.jpg", Color.Teal, width, height));
        }

        // Three people (Anna, the company Acme, Carl), each kind of value once, groups Friends and
        // Work with the subgroup Team; Anna's picture; three conversations; two books.
        private void MakePhone()
        {
            // @p0 to @p6 bind in order to the trailing arguments: Anna's first name, her birthday
            // text, a two-line note, a creation date in seconds, Bob's organization, and the Home
            // and Work strings. ABMultiValue.label and ABMultiValueEntry.key are 1-based rows of
            // the label and key tables. Anna's labels 1,2,1,2,1,null,4 therefore load as Home,
            // Work, Home, Work, Home, empty, Spouse. Her address row 3 gets entries Street and
            // City, and her IM row 5 gets service and username.
            PlayerFolder.Sql(Path.Combine(Root, Lib + "AddressBook/AddressBook.sqlitedb"), @"create table ABPerson (ROWID integer primary key, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department,
                    Note, Kind default 0, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate default 0, ModificationDate default 0,
                    CompositeNameFallback, ExternalIdentifier, StoreId default 0, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection,
                    FirstSortLanguageIndex default 0, LastSortLanguageIndex default 0);
                create table ABMultiValueLabel (value); create table ABMultiValueEntryKey (value);
                create table ABMultiValue (UID integer primary key, record_id, property, identifier, label, value);
                create table ABMultiValueEntry (parent_id, key, value);
                create table ABGroup (ROWID integer primary key, Name, ExternalIdentifier, StoreID default 0);
                create table ABGroupMembers (group_id, member_type, member_id);
                insert into ABPerson (ROWID, Prefix, First, Middle, Last, Suffix, Birthday, Note, CreationDate) values (1, 'Dr', @p0, 'Maria', 'Berg', 'PhD', @p1, @p2, @p3);
                insert into ABPerson (ROWID, First, Organization, Kind) values (2, 'Bob', @p4, 1);
                insert into ABPerson (ROWID, First, Last) values (3, 'Carl', 'Dahl');
                insert into ABMultiValueLabel values (@p5); insert into ABMultiValueLabel values (@p6);
                insert into ABMultiValueLabel values ('_$!<Mobile>!$_'); insert into ABMultiValueLabel values ('_$!<Spouse>!$_');
                insert into ABMultiValueEntryKey values ('Street'); insert into ABMultiValueEntryKey values ('City');
                insert into ABMultiValueEntryKey values ('service'); insert into ABMultiValueEntryKey values ('username');
                insert into ABMultiValue values (1, 1, 3, 0, 1, '+49 30-1234'); insert into ABMultiValue values (2, 1, 4, 0, 2, 'anna@work');
                insert into ABMultiValue values (3, 1, 5, 0, 1, null); insert into ABMultiValue values (4, 1, 22, 0, 2, 'http://anna');
                insert into ABMultiValue values (5, 1, 13, 0, 1, null); insert into ABMultiValue values (6, 1, 12, 0, null, '129600');
                insert into ABMultiValue values (7, 1, 23, 0, 4, 'Sam'); insert into ABMultiValue values (8, 3, 3, 0, 3, '+86 138-1234');
                insert into ABMultiValue values (9, 2, 3, 0, null, '0086 10 5555'); insert into ABMultiValue values (10, 9, 3, 0, 1, '999');
                insert into ABMultiValueEntry values (3, 1, 'Main St 1'); insert into ABMultiValueEntry values (3, 2, 'Berlin');
                insert into ABMultiValueEntry values (5, 3, 'AIM'); insert into ABMultiValueEntry values (5, 4, 'annaim');
                insert into ABGroup (ROWID, Name) values (1, 'Friends'); insert into ABGroup (ROWID, Name) values (2, 'Work');
                insert into ABGroup (ROWID, Name) values (3, 'Team');
                insert into ABGroupMembers values (1, 0, 1); insert into ABGroupMembers values (2, 0, 2);
                insert into ABGroupMembers values (2, 1, 3); insert into ABGroupMembers values (3, 0, 3);",
                "Anna", "129600", "two\nlines", 86400.0, "Acme", Home, Work);
            // Anna has an 8×8 image in format 1 and a 40×30 image in format 0. The load test
            // expects 40×30, so the format-0 row is used even though it is inserted second. Carl
            // has no image.
            PlayerFolder.Sql(Path.Combine(Root, Lib + "AddressBook/AddressBookImages.sqlitedb"), "create table ABImage (record_id, format, data); insert into ABImage values (1, 1, @p0); insert into ABImage values (1, 0, @p1);", Jpeg(8, 8), Jpeg(40, 30));
            // Ordering 1 puts the last name before the middle and first names, as in "Dr Berg
            // Maria Anna PhD".
            Plist(Lib + "Preferences/com.apple.PeoplePicker.plist", "<dict><key>personNameOrdering</key><integer>1</integer></dict>");
            // the first template of a key is the only one tried: "49" under "xx" never is
            Plist("System/Library/PrivateFrameworks/AppSupport.framework/PhoneNumberTemplates.plist",
                "<dict><key>xx</key><array><array><string>7</string><string>810</string><string>8</string><integer>3</integer><integer>7</integer></array>" +
                "<array><string>49</string><string>00</string><string>0</string><integer>3</integer><integer>8</integer></array></array>" +
                "<key>cn</key><array><array><string>86</string><string>00</string><string>0</string><integer>3</integer><integer>8</integer></array></array></dict>");
            // Row 9 has type 1 and is still listed by MessageDatabase.Groups. The three rows give
            // a snapshot's MessageCount of 3.
            PlayerFolder.Sql(Path.Combine(Root, Lib + "SMS/sms.db"), "create table msg_group (ROWID integer primary key, type); insert into msg_group values (4, 0); insert into msg_group values (7, 0); insert into msg_group values (9, 1);");
            // Manual has no Genre, so it only enters book keys whose genre part is "*".
            Plist(Media + "Books/Books.plist", "<dict><key>Books</key><array>" +
                "<dict><key>Name</key><string>Moby Dick</string><key>Artist</key><string>Melville</string><key>Genre</key><string>Novel</string><key>Path</key><string>moby.epub</string></dict>" +
                "<dict><key>Name</key><string>Manual</string><key>Artist</key><string>Acme</string><key>Path</key><string>manual.pdf</string></dict></array></dict>");
            // moby.epub is a directory on the phone, not a file. The export test expects it zipped
            // into a single .epub.
            Put(Media + "Books/moby.epub/mimetype", "m");
            Put(Media + "Books/moby.epub/OPS/ch1.xhtml", "ch1");
            Put(Media + "Books/manual.pdf", "pdf");
        }

        // Connects the phone; one that is not jailbroken is read from the backup the backup
        // program stand-in (on PATH) makes, with the templates the application ships beside it
        // (the application here being the test runner).
        private IPhoneDevice Connect(bool jailbreak)
        {
            // The phone that is not jailbroken takes its templates from beside the application.
            // When the runner's startup folder lacks the file, it is copied from the test output
            // folder and recorded in _templates so Dispose deletes it.
            string templates = Path.Combine(System.Windows.Forms.Application.StartupPath, IPhoneDevice.PhoneNumberTemplatesPListFile);
            if (!File.Exists(templates))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IPhoneDevice.PhoneNumberTemplatesPListFile), _templates = templates);
            // Prepending the output folder makes the backup program placed there the one found
            // first on PATH.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + _path);
            // Set before Device.Init. Dispose clears all three.
            Environment.SetEnvironmentVariable("IPOD_PHONE_SERIAL", _serial);
            Environment.SetEnvironmentVariable("IPOD_PHONE_JAILBREAK", jailbreak ? "1" : "0");
            Environment.SetEnvironmentVariable("IPOD_PHONE_ROOT", Root);
            Device.Init();
            // Waits up to 10 s for OnConnected. Only the first connected device is used, and it
            // must be an IPhoneDevice.
            Assert.True(SpinWait.SpinUntil(() => _connected.Count > 0, 10000), "timed out waiting for the phone");
            return Assert.IsType<IPhoneDevice>(_connected[0]);
        }

        private IPhoneDevice Phone(bool jailbreak)
        {
            MakePhone();
            return Connect(jailbreak);
        }

        private static Person Find(AddressBookDatabase db, string first)
        {
            // Single throws unless exactly one person has that first name, so the first names in
            // MakePhone are all distinct.
            return db.Persons.Single(p => p.First == first);
        }

        private static string[] Files(string dir)
        {
            // Paths relative to dir, sorted ordinally so that capitals come first, for example
            // "SnapshotInfo.xml" before "com.apple.PeoplePicker.plist".
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        [Theory, InlineData(true), InlineData(false)]
        public void AddressBookLoadsPeopleGroupsAndTemplates(bool jailbreak)
        {
            IPhoneDevice phone = Phone(jailbreak);
            AddressBookDatabase db = phone.AddressBookDatabase;

            Assert.True(phone.IsSupportAddressBook());
            Assert.Equal(1, db.PersonNameOrdering);
            // Persons keep ROWID order. Ordering 1 gives prefix, last, middle, first, suffix. Bob,
            // a company, shows his organization, and Carl shows as "Dahl Carl".
            Assert.Equal(new[] { "Dr Berg Maria Anna PhD", "Acme", "Dahl Carl" }, db.Persons.Select(p => p.Name));
            Person anna = Find(db, "Anna");
            // The creation date 86400 s is one day and the birthday 129600 s is a day and a half.
            // Both are expected to fall on 2 January 2001, the creation date in UTC.
            Assert.Equal(new DateTime(2001, 1, 2), anna.Birthday.Date);
            Assert.Equal(new DateTime(2001, 1, 2), anna.CreationDate.ToUniversalTime());
            Assert.Equal("two\nlines", anna.Note);
            Assert.Equal(PersonKind.Company, Find(db, "Bob").Kind);
            // Anna's seven rows come back in UID order, and each property code becomes the
            // property named here.
            Assert.Equal("Phone Email Address Url IM Anniversary RelatedNames", string.Join(" ", anna.Values.Select(v => v.Property)));
            Assert.Equal(new[] { Home, Work, Home, Work, Home, "", "_$!<Spouse>!$_" }, anna.Values.Select(v => v.Label));
            // An address value joins its Street and City entries with a space. An IM value shows
            // the username followed by the service in parentheses.
            Assert.Equal("Main St 1 Berlin", anna.Values[2].GetValue());
            Assert.Equal("annaim (AIM)", anna.Values[4].GetValue());
            Assert.Equal(new Size(40, 30), anna.Image.Size);
            // The shared icon instance itself, given to a person without an image row.
            Assert.Same(Person.ContactIcon, Find(db, "Carl").Image);

            // Groups keep ROWID order, so indexes 1 and 2 are Work and Team.
            Assert.Equal(new[] { "Friends", "Work", "Team" }, db.Groups.Select(g => g.Name));
            // Work's member rows are Acme (type 0, id 2) and type 1, id 3. The type-1 row becomes
            // the subgroup Team rather than Carl, which is why Acme is Work's only member.
            Assert.Equal(new[] { "Acme" }, db.Groups[1].Members.Select(p => p.Name));
            Assert.Same(db.Groups[2], db.Groups[1].Subgroups.Single());
            Assert.Equal(new[] { "Dahl Carl" }, db.Groups[2].Members.Select(p => p.Name));
            // Categories names the groups the person belongs to. Anna is only in Friends.
            Assert.Equal("Friends", anna.Categories);

            // the templates come from the phone, or from the application's folder
            Assert.Equal(jailbreak ? 2 : 6, db.PhoneNumberTemplates.Count);
            // CityCodeLength is the fourth element of the template array, 3 for cn.
            Assert.Equal(3, db.PhoneNumberTemplates["cn"][0].CityCodeLength);
            // On the jailbroken phone only the xx and cn templates exist, and 49 is not the first
            // template of any key, so Anna's number keeps it. The application's six templates drop
            // it. Row 10's "999" belongs to record 9, which has no person, and gives no key.
            Assert.Equal(new[] { jailbreak ? "49301234" : "301234", "1381234", "105555" }, db.AddressDict.Keys);
            // Any spelling of a number finds the person once passed through CleanAddress: "0086
            // 138 1234" reduces to Carl's key.
            Assert.Same(Find(db, "Carl"), db.AddressDict[db.CleanAddress("0086 138 1234")]);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ContactsAndGroupsExportToVCardFiles(bool jailbreak)
        {
            AddressBookDatabase db = Phone(jailbreak).AddressBookDatabase;
            List<double> progress = new List<double>();
            db.ExportProgress += (s, e) => progress.Add(e.Percent);
            ExportResult result = new ExportResult();

            // A limit of -1 exports everything and returns true. Each file is named by the
            // person's Name plus .vcf.
            Assert.True(db.ExportContacts(Path.Combine(Out, "all"), db.Persons, -1, result));
            Assert.Equal(new[] { "Acme.vcf", "Dahl Carl.vcf", "Dr Berg Maria Anna PhD.vcf" }, Files(Path.Combine(Out, "all")));
            // A fraction of contacts done is reported once per contact, starting at 0, and no
            // final 1 is reported.
            Assert.Equal(new[] { 0, 1 / 3.0, 2 / 3.0 }, progress);
            Assert.Contains("FN:Dahl Carl", File.ReadAllLines(Path.Combine(Out, "all", "Dahl Carl.vcf")));
            // A limit of 2 stops after two files and returns false. result accumulates over both
            // calls: 3 + 2 = 5.
            Assert.False(db.ExportContacts(Path.Combine(Out, "two"), db.Persons, 2, result));
            Assert.Equal(2, Files(Path.Combine(Out, "two")).Length);
            Assert.Equal(5, result.Contacts);

            // Each group becomes a folder and each subgroup a folder inside its parent. Team is
            // exported through Work although it is not in the list passed.
            Assert.True(db.ExportGroups(Path.Combine(Out, "groups"), db.Groups.Take(2).ToList(), -1, result));
            Assert.Equal(new[] { "Friends/Dr Berg Maria Anna PhD.vcf", "Work/Acme.vcf", "Work/Team/Dahl Carl.vcf" }, Files(Path.Combine(Out, "groups")));

            // a handler renames one file, skips one and stops at the third
            db.CheckFilePath += (s, e) =>
            {
                if (e.FilePath.EndsWith("Acme.vcf")) e.FilePath = e.FilePath.Replace("Acme", "Renamed");
                else if (e.FilePath.EndsWith("Carl.vcf")) e.FilePath = "";
                else e.Continue = false;
            };
            // The order is Acme, Carl, Anna. Acme is written as Renamed.vcf, Carl is skipped by
            // the empty path, and Anna's Continue = false ends the export, which then returns
            // false.
            Assert.False(db.ExportContacts(Path.Combine(Out, "checked"), new List<Person> { db.Persons[1], db.Persons[2], db.Persons[0] }, -1, result));
            Assert.Equal(new[] { "Renamed.vcf" }, Files(Path.Combine(Out, "checked")));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ContactsAndGroupsExportToTheMailClient(bool jailbreak)
        {
            AddressBookDatabase db = Phone(jailbreak).AddressBookDatabase;
            // The default Contacts folder of the local Outlook profile keeps items from earlier
            // runs. That is why the count is taken first and Last and Distinct are used below.
            Outlook.MAPIFolder contacts = new Outlook.ApplicationClass().Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
            int before = contacts.Items.Cast<object>().Count();
            ExportResult result = new ExportResult();

            Assert.True(db.ExportContacts(db.Persons, -1, result));
            // A limit of 1 adds one more contact and returns false, so 3 + 1 = 4 new items.
            Assert.False(db.ExportContacts(db.Persons, 1, result));
            Assert.Equal(4, contacts.Items.Cast<object>().Count() - before);
            Outlook.ContactItem anna = contacts.Items.Cast<Outlook.ContactItem>().Last(c => c.FirstName == "Anna");
            Assert.Equal("Berg", anna.LastName);
            Assert.Equal("Friends", anna.Categories);
            // The Home-labelled phone and address of Anna land in Outlook's home fields.
            Assert.Equal("+49 30-1234", anna.HomeTelephoneNumber);
            Assert.Equal("Berlin", anna.HomeAddressCity);

            // Groups become subfolders of Contacts, with Team nested under Work.
            Assert.True(db.ExportGroups(db.Groups.Take(2).ToList(), -1, result));
            Outlook.MAPIFolder friends = contacts.Folders.Cast<Outlook.MAPIFolder>().Single(f => f.Name == "Friends");
            Outlook.MAPIFolder team = contacts.Folders.Cast<Outlook.MAPIFolder>().Single(f => f.Name == "Work").Folders.Cast<Outlook.MAPIFolder>().Single();
            Assert.Equal("Team", team.Name);
            Assert.Equal(new[] { "Carl" }, team.Items.Cast<Outlook.ContactItem>().Select(c => c.FirstName).Distinct());
            // a second export goes into the same group folder
            int friendsCount = friends.Items.Cast<object>().Count();
            Assert.True(db.ExportGroups(db.Groups.Take(1).ToList(), -1, result));
            Assert.Equal(friendsCount + 1, contacts.Folders.Cast<Outlook.MAPIFolder>().Single(f => f.Name == "Friends").Items.Cast<object>().Count());
            // 3 + 1 contacts, then Anna, Acme and Carl for the two groups, then Anna again: 8.
            Assert.Equal(8, result.Contacts);
            db.OpenOutlook();
        }

        [Theory, InlineData(true), InlineData(false)]
        public void AddressBookBacksUpRestoresAndRestoresASnapshot(bool jailbreak)
        {
            IPhoneDevice phone = Phone(jailbreak);
            AddressBookDatabase db = phone.AddressBookDatabase;
            string backups = Path.Combine(Out, "backups"), snapshots = Path.Combine(Out, "snapshots");
            string file = Path.Combine(Root, Lib + "AddressBook/AddressBook.sqlitedb");

            // Backup returns the name of a subfolder holding copies of both address-book
            // databases.
            string name = db.Backup(backups);
            Assert.Equal(new[] { "AddressBook.sqlitedb", "AddressBookImages.sqlitedb" }, Files(Path.Combine(backups, name)));
            Assert.Equal(new[] { name }, db.LoadBackups(backups));
            // A backup folder that does not exist gives an empty list rather than an exception.
            Assert.Empty(db.LoadBackups(Path.Combine(Out, "none")));
            // The snapshot is taken before any edit and is restored below on the jailbroken phone.
            phone.TakeSnapshot(snapshots, "snap", true, false);

            // Only the jailbroken phone's live database is edited and restored here. The other
            // phone only exercises listing and deleting backups.
            if (jailbreak)
            {
                // Carl is deleted from the live file. After Restore the database shows three
                // people and all three groups again.
                PlayerFolder.Sql(file, "delete from ABPerson where ROWID = @p0", 3);
                db.Restore(backups, name);
                Assert.Equal(3, db.Persons.Count);
                Assert.Equal(3, db.Groups.Count);

                PlayerFolder.Sql(file, "delete from ABPerson where ROWID = @p0", 1);
                // RestoreSnapshot brings Anna back and leaves the replaced database beside it with
                // ".bak" appended.
                db.RestoreSnapshot(snapshots, "snap");
                Assert.Equal(3, db.Persons.Count);
                Assert.True(phone.FileExists(db.AddressBookDbPath + ".bak"));
            }

            db.DeleteBackup(backups, name);
            Assert.Empty(db.LoadBackups(backups));
            // Deleting a backup that is already gone throws.
            Assert.Throws<DirectoryNotFoundException>(() => db.DeleteBackup(backups, name));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void MessagesAndCallsAreSupported(bool jailbreak)
        {
            IPhoneDevice phone = Phone(jailbreak);
            // a backup may name its files without ".mddata": the second path then serves
            if (!jailbreak && phone.Backup())
                File.Move(phone.SmsDbPath, phone.SmsDbPath2);

            Assert.True(phone.IsSupportMessage());
            Assert.True(phone.IsSupportCall());
            Assert.Equal(new[] { 4, 7, 9 }, phone.MessageDatabase.Groups);
            // The jailbroken phone reports the absolute path on the device. The other reports the
            // backup file under its second name.
            Assert.Equal(jailbreak ? "/private/var/mobile/Library/SMS/sms.db" : phone.SmsDbPath2, phone.MessageDatabase.SmsDbPath);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void BooksListIndexAndExport(bool jailbreak)
        {
            IPhoneDevice phone = Phone(jailbreak);
            BookDatabase books = phone.BookDatabase;

            // BookList keeps the order of Books.plist.
            Assert.Equal(new[] { "Moby Dick", "Manual" }, books.BookList.Select(b => b.Title));
            Assert.All(books.BookList, b => Assert.Equal(MediaType.Book, b.Type));
            // FilePath joins BookPath and the plist's Path with "/".
            Assert.Equal(phone.BookPath + "/moby.epub", books.BookList[0].FilePath);
            // Keys have three parts joined by "|", with "*" as a wildcard. The first part is the
            // genre and the second the artist, as Moby Dick's key shows. Keys appear in first-use
            // order.
            Assert.Equal(2, books.Books["*|*|*"].Count);
            Assert.Same(books.BookList[0], books.Books["Novel|Melville|*"].Single());
            Assert.Equal(new[] { "*|*|*", "*|Melville|*", "Novel|*|*", "Novel|Melville|*", "*|Acme|*" }, books.Books.Keys);
            // BookAlbums nests genre keys, then artist keys.
            Assert.Equal(new[] { "*", "Novel" }, books.BookAlbums.Keys);
            Assert.Equal(new[] { "*", "Melville", "Acme" }, books.BookAlbums["*"].Keys);
            // TrackDatabase exposes the same dictionary instances, not copies.
            Assert.Same(books.Books, phone.TrackDatabase.Books);
            Assert.Same(books.BookAlbums, phone.TrackDatabase.BookAlbums);

            ExportResult result = new ExportResult();
            // SubFolderRule.Artist puts each book in a folder named by its artist. The file is
            // named by the title plus the source's extension.
            Assert.True(phone.TrackDatabase.ExportTracks(Out, books.BookList, SubFolderRule.Artist, -1, null, result));
            Assert.Equal(new[] { "Acme/Manual.pdf", "Melville/Moby Dick.epub" }, Files(Out));
            using (ZipFile zip = new ZipFile(Path.Combine(Out, "Melville", "Moby Dick.epub")))
                Assert.Equal(new[] { "OPS/ch1.xhtml", "mimetype" }, zip.Cast<ZipEntry>().Where(e => e.IsFile).Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(2, result.Books);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SnapshotsAreTakenFoundAndAFailedOneLeavesNothing(bool jailbreak)
        {
            IPhoneDevice phone = Phone(jailbreak);
            // Snapshots of a phone are filed under a folder named after its serial.
            string dir = Path.Combine(Out, phone.SerialNumber);

            Assert.False(phone.HasSnapshot(Out));
            // With both flags true the snapshot holds the address-book files, templates, picker
            // plist and sms.db. With both false it holds only SnapshotInfo.xml.
            phone.TakeSnapshot(Out, "full", true, true);
            phone.TakeSnapshot(Out, "bare", false, false);

            Assert.True(phone.HasSnapshot(Out));
            Assert.True(phone.IsSnapshotExists(Out, "full"));
            Assert.Equal(new[] { "AddressBook.sqlitedb", "AddressBookImages.sqlitedb", "PhoneNumberTemplates.plist", "SnapshotInfo.xml", "com.apple.PeoplePicker.plist", "sms.db" },
                Files(Path.Combine(dir, "full")));
            Assert.Equal(new[] { "SnapshotInfo.xml" }, Files(Path.Combine(dir, "bare")));
            XmlDocument info = new XmlDocument();
            info.Load(Path.Combine(dir, "full", "SnapshotInfo.xml"));
            // ContactCount counts the three people, and MessageCount equals the three msg_group
            // rows.
            Assert.Equal("3", info.DocumentElement.GetAttribute("ContactCount"));
            Assert.Equal("3", info.DocumentElement.GetAttribute("MessageCount"));
            // Info.xml sits at the serial-folder level and records the device name.
            info.Load(Path.Combine(dir, "Info.xml"));
            Assert.Equal(phone.Name, info.DocumentElement.GetAttribute("DeviceName"));

            // Taking "full" again throws IOException. The failed attempt leaves no "full"
            // snapshot, while "bare" survives.
            Assert.Throws<IOException>(() => phone.TakeSnapshot(Out, "full", false, true));
            Assert.False(phone.IsSnapshotExists(Out, "full"));
            Assert.True(phone.IsSnapshotExists(Out, "bare"));
        }

        [Fact]
        public void PersonNameFollowsTheOrderingAndACompanyIsItsOrganization()
        {
            // The phone only supplies the database whose PersonNameOrdering Name reads. Name is
            // computed on each read, so changing the ordering changes existing persons.
            AddressBookDatabase db = Phone(true).AddressBookDatabase;
            Person full = new Person(db) { Prefix = "Dr", First = "Anna", Middle = "Maria", Last = "Berg", Suffix = "PhD", Organization = "Acme" };
            Person plain = new Person(db) { First = "Anna", Last = "Berg" };

            db.PersonNameOrdering = 0;
            // Ordering 0 gives prefix, first, middle, last, suffix. Missing parts add no extra
            // spaces.
            Assert.Equal("Dr Anna Maria Berg PhD", full.Name);
            Assert.Equal("Anna Berg", plain.Name);
            db.PersonNameOrdering = 1;
            Assert.Equal("Dr Berg Maria Anna PhD", full.Name);
            Assert.Equal("Berg Anna", plain.Name);
            full.Kind = PersonKind.Company;
            // For a company Name is the organization, and OrgName gives the personal name under
            // the current ordering.
            Assert.Equal("Acme", full.Name);
            Assert.Equal("Dr Berg Maria Anna PhD", full.OrgName);
        }

        [Fact]
        public void CleanAddressDropsTheInternationalCodeOfTheFirstTemplate()
        {
            // Jailbroken, so only the xx and cn templates from MakePhone are in use.
            AddressBookDatabase db = Phone(true).AddressBookDatabase;

            // Spaces and dashes are removed, and a leading "+" or "00" together with a
            // first-template country code is dropped. +86 and 0086 both give 1381234.
            Assert.Equal("1381234", db.CleanAddress("+86 138-1234"));
            Assert.Equal("1381234", db.CleanAddress("0086 138 1234"));
            // A repeated "00" before the code still reduces to the same key.
            Assert.Equal("1381234", db.CleanAddress("000086 1381234"));
            // 7 is the country code of xx's first template, so "+7123" leaves 123.
            Assert.Equal("123", db.CleanAddress("+7123"));
            // 49 belongs only to xx's second template, so it stays in the result.
            Assert.Equal("49301234", db.CleanAddress("+49 30 1234"));
            // Without a leading "+" or "00" nothing is dropped, only the dash: 0861234.
            Assert.Equal("0861234", db.CleanAddress("086-1234"));
        }

        private static MultiValue Value(MultiValueProperty property, string label, string value, params string[] entries)
        {
            MultiValue v = new MultiValue { Property = property, Label = label, Value = value };
            // entries alternate key and value, so they come in pairs.
            for (int i = 0; i < entries.Length; i += 2)
                v.Entries.Add(new MultiValueEntry { Key = entries[i], Value = entries[i + 1] });
            return v;
        }

        [Fact]
        public void VCardLinesForEachKindAndLabel()
        {
            // No database is needed: a company with no name parts gets an empty N and takes FN
            // from Organization. The note's newline is written as \n.
            Person p = new Person(null) { Kind = PersonKind.Company, Organization = "Acme", Note = "a\nb" };
            // The Street newline is escaped inside ADR and CountryCode becomes X-ABADR. State is
            // absent, so its ADR field stays empty.
            string[] address = { "Street", "1 Road\nFlat 2", "City", "Town", "ZIP", "99", "Country", "Land", "CountryCode", "xl" };
            foreach (string label in new[] { Home, Work, "Cottage" })
                p.Values.Add(Value(MultiValueProperty.Address, label, null, address));
            foreach (string label in new[] { Home, Work, "_$!<HomeFAX>!$_", "_$!<Mobile>!$_", "_$!<Pager>!$_", "_$!<WorkFAX>!$_", "_$!<Main>!$_", "iPhone" })
                p.Values.Add(Value(MultiValueProperty.Phone, label, "1"));
            foreach (string label in new[] { Home, Work, "Other" })
            {
                p.Values.Add(Value(MultiValueProperty.Email, label, "e"));
                p.Values.Add(Value(MultiValueProperty.Url, label, "u"));
                // Service Jabber turns the username into an X-JABBER line.
                p.Values.Add(Value(MultiValueProperty.IM, label, "i", "service", "Jabber", "username", "jo"));
            }
            // An IM whose service is "Other" produces no line.
            p.Values.Add(Value(MultiValueProperty.IM, Home, "i", "service", "Other", "username", "jo"));
            p.Values.Add(Value(MultiValueProperty.Anniversary, "_$!<Anniversary>!$_", "129600"));
            // "soon" cannot be read as a date and produces no line, while 129600 gives
            // X-ABDATE:2001-01-02.
            p.Values.Add(Value(MultiValueProperty.Anniversary, "_$!<Anniversary>!$_", "soon"));
            p.Values.Add(Value(MultiValueProperty.RelatedNames, "_$!<Spouse>!$_", "Sam"));
            StringBuilder sb = new StringBuilder();
            // The item numbers count through the whole card in output order, 1 to 9.
            p.ToVCard(sb);

            // The output is split on Environment.NewLine and blank lines are dropped before
            // comparing.
            Assert.Equal(new[] {
                "BEGIN:VCARD", "VERSION:3.0", "N:;;;;", "FN:Acme", "ORG:Acme;", "NOTE:a\\nb",
                "item1.ADR;TYPE=HOME:;;1 Road\\nFlat 2;Town;;99;Land", "item1.X-ABADR:xl",
                "item2.ADR;TYPE=WORK:;;1 Road\\nFlat 2;Town;;99;Land", "item2.X-ABADR:xl",
                "item3.ADR;TYPE=HOME:;;1 Road\\nFlat 2;Town;;99;Land", "item3.X-ABLabel:Cottage", "item3.X-ABADR:xl",
                "TEL;TYPE=HOME:1", "TEL;TYPE=WORK:1", "TEL;TYPE=HOME;TYPE=FAX:1", "TEL;TYPE=CELL:1", "TEL;TYPE=PAGER:1", "TEL;TYPE=WORK;TYPE=FAX:1",
                "TEL;TYPE=MAIN:1", "item4.TEL:1", "item4.X-ABLabel:iPhone",
                "EMAIL;TYPE=INTERNET;TYPE=HOME:e", "URL;TYPE=HOME:u", "X-JABBER;TYPE=HOME:jo",
                "EMAIL;TYPE=INTERNET;TYPE=WORK:e", "URL;TYPE=WORK:u", "X-JABBER;TYPE=WORK:jo",
                "item5.EMAIL;TYPE=INTERNET:e", "item5.X-ABLabel:Other", "item6.URL:u", "item6.X-ABLabel:Other", "item7.X-JABBER:jo", "item7.X-ABLabel:Other",
                "item8.X-ABDATE:2001-01-02", "item8.X-ABLabel:_$!<Anniversary>!$_",
                "item9.X-ABRELATEDNAMES:Sam", "item9.X-ABLabel:_$!<Spouse>!$_", "END:VCARD" },
                sb.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None).Where(l => l.Length > 0));
        }

        [Fact]
        public void MailClientFieldForEachLabelAndTheFirstValueWins()
        {
            // The phone only supplies the database passed to the export.
            AddressBookDatabase db = Phone(true).AddressBookDatabase;
            Person p = new Person(db) { First = "Jo" };
            foreach (string label in new[] { Home, Work, "Cottage", Home })
                p.Values.Add(Value(MultiValueProperty.Address, label, null, "Street", label, "City", "C", "State", "S", "ZIP", "Z", "Country", "L"));
            // Value pN is at index N. Home and Work each fill two Outlook slots with the first two
            // values, dropping p2 and p5. iPhone goes to Other, and p12 with an empty label goes
            // nowhere.
            string[] phones = { Home, Home, Home, Work, Work, Work, "_$!<HomeFAX>!$_", "_$!<Mobile>!$_", "_$!<Pager>!$_", "_$!<WorkFAX>!$_", "_$!<Main>!$_", "iPhone", "" };
            for (int i = 0; i < phones.Length; i++)
                p.Values.Add(Value(MultiValueProperty.Phone, phones[i], "p" + i));
            for (int i = 0; i < 4; i++)
                p.Values.Add(Value(MultiValueProperty.Email, Home, "e" + i));
            foreach (string label in new[] { "", Work, Home, Work })
                p.Values.Add(Value(MultiValueProperty.Url, label, "u" + label));
            // Outlook has a single IM field, so the first value, im1, wins.
            p.Values.Add(Value(MultiValueProperty.IM, Work, "im1"));
            p.Values.Add(Value(MultiValueProperty.IM, Home, "im2"));
            // "soon" is skipped as unreadable, 129600 sets 2 January 2001, and the later "0" is
            // ignored.
            p.Values.Add(Value(MultiValueProperty.Anniversary, "", "soon"));
            p.Values.Add(Value(MultiValueProperty.Anniversary, "", "129600"));
            p.Values.Add(Value(MultiValueProperty.Anniversary, "", "0"));
            foreach (string label in new[] { "Assistant", "Child", "Manager", "Spouse", "Friend", "Child" })
                p.Values.Add(Value(MultiValueProperty.RelatedNames, "_$!<" + label + ">!$_", label + p.Values.Count(v => v.Label == "_$!<" + label + ">!$_")));
            // A subfolder named "Rules" under Contacts, so that the single exported contact can be
            // read back on its own.
            Outlook.MAPIFolder folder = new Outlook.ApplicationClass().Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Folders.Add("Rules", null);

            // ExportContact writes into the folder given and returns true.
            Assert.True(db.ExportContact(p, folder, new ExportResult()));

            Outlook.ContactItem c = folder.Items.Cast<Outlook.ContactItem>().Single();
            Assert.Equal(new[] { Home, Work, "Cottage" }, new[] { c.HomeAddressStreet, c.BusinessAddressStreet, c.OtherAddressStreet });
            Assert.Equal(new[] { "C", "S", "Z", "L" }, new[] { c.HomeAddressCity, c.HomeAddressState, c.HomeAddressPostalCode, c.HomeAddressCountry });
            Assert.Equal(new[] { "p0", "p1", "p3", "p4", "p6", "p7", "p8", "p9", "p10", "p11" }, new[] { c.HomeTelephoneNumber, c.Home2TelephoneNumber,
                c.BusinessTelephoneNumber, c.Business2TelephoneNumber, c.HomeFaxNumber, c.MobileTelephoneNumber, c.PagerNumber, c.BusinessFaxNumber,
                c.PrimaryTelephoneNumber, c.OtherTelephoneNumber });
            Assert.Equal(new[] { "e0", "e1", "e2" }, new[] { c.Email1Address, c.Email2Address, c.Email3Address });
            Assert.Equal(new[] { "u", "u" + Work }, new[] { c.PersonalHomePage, c.BusinessHomePage });
            Assert.Equal("im1", c.IMAddress);
            Assert.Equal(new DateTime(2001, 1, 2), c.Anniversary.Date);
            Assert.Equal(new[] { "Assistant0", "Child0", "Manager0", "Spouse0" }, new[] { c.AssistantName, c.Children, c.ManagerName, c.Spouse });
        }
    }
}
