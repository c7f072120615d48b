// Stand-in for the mail client's interop assembly (Microsoft.Office.Interop.Outlook): the mail
// client is a host program that is not on this machine. It has only the members the address book
// export calls. Its folders and the contacts saved into them live in one store for the whole
// process, so a new application object sees what an earlier one saved.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders
    {
        olFolderContacts
    }

    public enum OlItemType
    {
        olContactItem
    }

    public enum OlFolderDisplayMode
    {
        olFolderDisplayNormal
    }

    public interface _Application
    {
        NameSpace Session { get; }
        Explorers Explorers { get; }
    }

    public interface Application : _Application
    {
    }

    public class ApplicationClass : Application
    {
        public NameSpace Session
        {
            get { return new NameSpace(); }
        }

        public Explorers Explorers
        {
            get { return new Explorers(); }
        }
    }

    public class NameSpace
    {
        // The process-wide store: one folder tree per default folder.
        static readonly Dictionary<OlDefaultFolders, MAPIFolder> _defaultFolders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            if (!_defaultFolders.ContainsKey(folderType))
            {
                _defaultFolders.Add(folderType, new MAPIFolder("Contacts"));
            }
            return _defaultFolders[folderType];
        }
    }

    public class MAPIFolder
    {
        readonly string _name;
        readonly Items _items = new Items();
        readonly Folders _folders = new Folders();

        internal MAPIFolder(string name)
        {
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }

        public Items Items
        {
            get { return _items; }
        }

        public Folders Folders
        {
            get { return _folders; }
        }
    }

    /// <summary>
    /// A folder's saved items. Add makes a new item that joins the folder when it is saved.
    /// </summary>
    public class Items : IEnumerable
    {
        internal readonly List<object> _saved = new List<object>();

        public object Add(object type)
        {
            return new ContactItem(this);
        }

        public IEnumerator GetEnumerator()
        {
            return _saved.GetEnumerator();
        }
    }

    public class Folders : IEnumerable
    {
        readonly List<MAPIFolder> _list = new List<MAPIFolder>();

        public MAPIFolder Add(string name, object type)
        {
            MAPIFolder folder = new MAPIFolder(name);
            _list.Add(folder);
            return folder;
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }

    public class Explorers
    {
        public Explorer Add(object folder, OlFolderDisplayMode displayMode)
        {
            return new Explorer();
        }
    }

    /// <summary>
    /// A window on a folder. There is no mail client window to open, so Display shows nothing.
    /// </summary>
    public class Explorer
    {
        public void Display()
        {
        }
    }

    public class ContactItem
    {
        readonly Items _items;
        internal byte[] _picture;

        internal ContactItem(Items items)
        {
            _items = items;
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public System.DateTime Birthday { get; set; }
        public System.DateTime Anniversary { get; set; }
        public string JobTitle { get; set; }
        public string NickName { get; set; }
        public string Title { get; set; }
        public string Suffix { get; set; }
        public string Categories { get; set; }
        public string Body { get; set; }

        public string HomeAddressStreet { get; set; }
        public string HomeAddressCity { get; set; }
        public string HomeAddressState { get; set; }
        public string HomeAddressPostalCode { get; set; }
        public string HomeAddressCountry { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string OtherAddressStreet { get; set; }
        public string OtherAddressCity { get; set; }
        public string OtherAddressState { get; set; }
        public string OtherAddressPostalCode { get; set; }
        public string OtherAddressCountry { get; set; }

        public string HomeTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string PagerNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }

        public string Email1Address { get; set; }
        public string Email2Address { get; set; }
        public string Email3Address { get; set; }
        public string PersonalHomePage { get; set; }
        public string BusinessHomePage { get; set; }
        public string IMAddress { get; set; }
        public string AssistantName { get; set; }
        public string Children { get; set; }
        public string ManagerName { get; set; }
        public string Spouse { get; set; }

        /// <summary>
        /// Keeps a copy of the picture file's bytes with the contact.
        /// </summary>
        public void AddPicture(string path)
        {
            _picture = File.ReadAllBytes(path);
        }

        /// <summary>
        /// The first save puts the contact into its folder; later saves keep it there once.
        /// </summary>
        public void Save()
        {
            if (!_items._saved.Contains(this))
            {
                _items._saved.Add(this);
            }
        }
    }
}
