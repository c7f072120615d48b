/*
 * Models one address-book contact as settable fields plus lists of labeled multi-values and
 * groups, and derives display text from them. Name, OrgName, Phonetic and Subname compose names
 * from the parts. They choose the order from the owning database's PersonNameOrdering, and company
 * entries swap the roles of person name and organization. Mobile, Phone, Email and GetValue search
 * Values by property and label string. ToVCard writes the contact as a vCard 3.0 block and hands
 * each multi-value to its own ToVCard with a shared running index.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Drawing;

namespace IPod
{
	public class Person
	{

		/// <summary>
		/// Several labels below share one string: the work and home labels for phone, email,
		/// address and messaging are identical. A label alone therefore never identifies the kind
		/// of value, so lookups such as Mobile and Phone test the property first.
		/// </summary>
		public const string kABHomePageLabel = "_$!<HomePage>!$_";
		public const string kABEmailWorkLabel = "_$!<Work>!$_";
		public const string kABEmailHomeLabel = "_$!<Home>!$_";
		public const string kABEmailMobileMeLabel = "MobileMe";

		public const string kABAddressHomeLabel = "_$!<Home>!$_";
		public const string kABAddressWorkLabel = "_$!<Work>!$_";

		public const string kABAnniversaryLabel = "_$!<Anniversary>!$_";
		public const string kABFatherLabel = "_$!<Father>!$_";
		public const string kABMotherLabel = "_$!<Mother>!$_";
		public const string kABParentLabel = "_$!<Parent>!$_";
		public const string kABBrotherLabel = "_$!<Brother>!$_";
		public const string kABSisterLabel = "_$!<Sister>!$_";
		public const string kABChildLabel = "_$!<Child>!$_";
		public const string kABFriendLabel = "_$!<Friend>!$_";
		public const string kABSpouseLabel = "_$!<Spouse>!$_";
		public const string kABPartnerLabel = "_$!<Partner>!$_";
		public const string kABAssistantLabel = "_$!<Assistant>!$_";
		public const string kABManagerLabel = "_$!<Manager>!$_";

		public const string kABPhoneWorkLabel = "_$!<Work>!$_";
		public const string kABPhoneHomeLabel = "_$!<Home>!$_";
		public const string kABPhoneiPhoneLabel = "iPhone";
		public const string kABPhoneMobileLabel = "_$!<Mobile>!$_";
		public const string kABPhoneMainLabel = "_$!<Main>!$_";
		public const string kABPhoneHomeFAXLabel = "_$!<HomeFAX>!$_";
		public const string kABPhoneWorkFAXLabel = "_$!<WorkFAX>!$_";
		public const string kABPhonePagerLabel = "_$!<Pager>!$_";

		public const string kABAIMWorkLabel = "_$!<Work>!$_";
		public const string kABAIMHomeLabel = "_$!<Home>!$_";
		public const string kABAIMMobileMeLabel = "MobileMe";

		public const string kABJabberWorkLabel = "_$!<Work>!$_";
		public const string kABJabberHomeLabel = "_$!<Home>!$_";

		public const string kABMSNWorkLabel = "_$!<Work>!$_";
		public const string kABMSNHomeLabel = "_$!<Home>!$_";

		public const string kABYahooWorkLabel = "_$!<Work>!$_";
		public const string kABYahooHomeLabel = "_$!<Home>!$_";

		public const string kABICQWorkLabel = "_$!<Work>!$_";
		public const string kABICQHomeLabel = "_$!<Home>!$_";

		public const string kABWorkLabel = "_$!<Work>!$_";
		public const string kABHomeLabel = "_$!<Home>!$_";
		public const string kABOtherLabel = "_$!<Other>!$_";

		public const string kABUIDProperty = "UID";
		public const string kABCreationDateProperty = "Creation";
		public const string kABModificationDateProperty = "Modification";
		public const string kABGroupNameProperty = "GroupName";
		public const string kABFirstNameProperty = "First";
		public const string kABLastNameProperty = "Last";
		public const string kABFirstNamePhoneticProperty = "FirstPhonetic";
		public const string kABLastNamePhoneticProperty = "LastPhonetic";
		public const string kABNicknameProperty = "Nickname";
		public const string kABMaidenNameProperty = "MaidenName";
		public const string kABBirthdayProperty = "Birthday";
		public const string kABOrganizationProperty = "Organization";
		public const string kABJobTitleProperty = "JobTitle";
		public const string kABHomePageProperty = "HomePage";
		public const string kABURLsProperty = "";
		public const string kABCalendarURIsProperty = "";
		public const string kABEmailProperty = "Email";
		public const string kABAddressProperty = "Address";
		public const string kABOtherDatesProperty = "ABDate";
		public const string kABRelatedNamesProperty = "ABRelatedNames";
		public const string kABDepartmentProperty = "ABDepartment";
		public const string kABPersonFlags = "ABPersonFlags";

		// Multivalue Properties 
		public const string kABPhoneProperty = "Phone";
		public const string kABAIMInstantProperty = "AIMInstant";
		public const string kABJabberInstantProperty = "JabberInstant";
		public const string kABMSNInstantProperty = "MSNInstant";
		public const string kABYahooInstantProperty = "YahooInstant";
		public const string kABICQInstantProperty = "oICQInstant";
		//   more key Strings
		public const string kABNoteProperty = "Note";
		public const string kABMiddleNameProperty = "Middle";
		public const string kABMiddleNamePhoneticProperty = "MiddlePhonetic";
		public const string kABTitleProperty = "Title";
		public const string kABSuffixProperty = "Suffix";

		//Address dictionary key
		public const string kABAddressStreetKey = "Street";
		public const string kABAddressCityKey = "City";
		public const string kABAddressStateKey = "State";
		public const string kABAddressZIPKey = "ZIP";
		public const string kABAddressCountryKey = "Country";
		public const string kABAddressCountryCodeKey = "CountryCode";

		//AIM dictionary key
		public const string kABIMServiceKey = "service";
		public const string kABIMUsernameKey = "username";


		private AddressBookDatabase _database;
		private int _id;
		private string _first;
		private string _last;
		private string _middle;
		private string _firstPhonetic;
		private string _middlePhonetic;
		private string _lastPhonetic;
		private string _organization;
		private string _department;
		private string _note;
		private PersonKind _kind;
		/// <summary>
		/// MinValue marks an unset birthday, and ToVCard writes a BDAY line only when the value
		/// differs from it.
		/// </summary>
		private DateTime _birthday = DateTime.MinValue;
		private string _jobTitle;
		private string _nickname;
		private string _prefix;
		private string _suffix;
		private string _firstSort;
		private string _lastSort;
		private DateTime _creationDate;
		private DateTime _modificationDate;
		private string _compositeNameFallback;
		private string _externalIdentifier;
		private int _storeId;
		private string _displayName;
		private byte[] _externalRepresentation;
		private string _firstSortSection;
		private string _lastSortSection;
		private int _firstSortLanguageIndex;
		private int _lastSortLanguageIndex;
		/// <summary>
		/// Loaded once from the embedded resource when the class is first used. Every new Person
		/// starts with this one instance as its image, and ToVCard compares against it by reference
		/// to tell the default picture from a set one.
		/// </summary>
		public static readonly Image ContactIcon = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("IPod.res.contact.png"));

		/// <summary>
		/// Name reads PersonNameOrdering through this for non-company entries, and OrgName reads it
		/// for companies. Phonetic and Subname read it for every entry, so it must be set before
		/// those are used.
		/// </summary>
		public AddressBookDatabase Database
		{
			get { return _database; }
            set { _database = value; }
		}

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string First
		{
			get { return _first; }
			set { _first = value; }
		}

		public string Last
		{
			get { return _last; }
			set { _last = value; }
		}

		public string Middle
		{
			get { return _middle; }
			set { _middle = value; }
		}

		public string FirstPhonetic
		{
			get { return _firstPhonetic; }
			set { _firstPhonetic = value; }
		}

		public string MiddlePhonetic
		{
			get { return _middlePhonetic; }
			set { _middlePhonetic = value; }
		}

		public string LastPhonetic
		{
			get { return _lastPhonetic; }
			set { _lastPhonetic = value; }
		}

		public string Organization
		{
			get { return _organization; }
			set { _organization = value; }
		}

		public string Department
		{
			get { return _department; }
			set { _department = value; }
		}

		public string Note
		{
			get { return _note; }
			set { _note = value; }
		}

		public PersonKind Kind
		{
			get { return _kind; }
			set { _kind = value; }
		}

		public DateTime Birthday
		{
			get { return _birthday; }
			set { _birthday = value; }
		}

		public string JobTitle
		{
			get { return _jobTitle; }
			set { _jobTitle = value; }
		}

		public string Nickname
		{
			get { return _nickname; }
			set { _nickname = value; }
		}

		public string Prefix
		{
			get { return _prefix; }
			set { _prefix = value; }
		}

		public string Suffix
		{
			get { return _suffix; }
			set { _suffix = value; }
		}

		public string FirstSort
		{
			get { return _firstSort; }
			set { _firstSort = value; }
		}

		public string LastSort
		{
			get { return _lastSort; }
			set { _lastSort = value; }
		}

		public DateTime CreationDate
		{
			get { return _creationDate; }
			set { _creationDate = value; }
		}

		public DateTime ModificationDate
		{
			get { return _modificationDate; }
			set { _modificationDate = value; }
		}

		public string CompositeNameFallback
		{
			get { return _compositeNameFallback; }
			set { _compositeNameFallback = value; }
		}

		public string ExternalIdentifier
		{
			get { return _externalIdentifier; }
			set { _externalIdentifier = value; }
		}

		public int StoreId
		{
			get { return _storeId; }
			set { _storeId = value; }
		}

		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		public byte[] ExternalRepresentation
		{
			get { return _externalRepresentation; }
			set { _externalRepresentation = value; }
		}

		public string FirstSortSection
		{
			get { return _firstSortSection; }
			set { _firstSortSection = value; }
		}

		public string LastSortSection
		{
			get { return _lastSortSection; }
			set { _lastSortSection = value; }
		}

		public int FirstSortLanguageIndex
		{
			get { return _firstSortLanguageIndex; }
			set { _firstSortLanguageIndex = value; }
		}

		public int LastSortLanguageIndex
		{
			get { return _lastSortLanguageIndex; }
			set { _lastSortLanguageIndex = value; }
		}

		/// <summary>
		/// Holds every labeled phone, email and other multi-value. Mobile and GetValue return the
		/// first match in list order, while Phone and Email join matches in that order.
		/// </summary>
		private List<MultiValue> _values = new List<MultiValue>();
		public List<MultiValue> Values
		{
			get { return _values; }
			set { _values = value; }
		}

		private Image _image = ContactIcon;
		public Image Image
		{
			get { return _image; }
			set { _image = value; }
		}

		/// <summary>
		/// Groups this person belongs to; Categories joins their names in list order.
		/// </summary>
		private List<Group> _groups = new List<Group>();
		public List<Group> Groups
		{
			get { return _groups; }
			set { _groups = value; }
		}

		/// <summary>
		/// Company entries show the organization. Otherwise the parts are appended one by one,
		/// trimming after each join so a missing part leaves no extra space. With only First "Ann"
		/// and Last "Lee" set, this gives "Ann Lee", or "Lee Ann" when PersonNameOrdering is 1; any
		/// other value uses first-name-first order.
		/// </summary>
		public string Name
		{
			get
			{
				if (Kind == PersonKind.Company)
				{
					return _organization;
				}
				if (_database.PersonNameOrdering == 1)
				{
					return ((((this._prefix + " " + this._last).Trim() + " " + this._middle).Trim() + " " + this._first).Trim() + " " + this._suffix).Trim();
				}
				return ((((this._prefix + " " + this._first).Trim() + " " + this._middle).Trim() + " " + this._last).Trim() + " " + this._suffix).Trim();
			}
		}

		/// <summary>
		/// Joins the phonetic last and first names in the same order Name uses; the middle phonetic
		/// name is not included, and an empty side leaves no stray space.
		/// </summary>
		public string Phonetic
		{
			get
			{
				if (_database.PersonNameOrdering == 1)
				{
					return (this._lastPhonetic + " " + this._firstPhonetic).Trim();
				}
				return (this._firstPhonetic + " " + this._lastPhonetic).Trim();
			}
		}

		/// <summary>
		/// Returns the first phone value labeled mobile, or an empty string when there is none;
		/// values labeled iPhone are not matched.
		/// </summary>
		public string Mobile
		{
			get
			{
				foreach (MultiValue entry in Values)
				{
					if (entry.Property == MultiValueProperty.Phone &&
						entry.Label == Person.kABPhoneMobileLabel)
					{
						return entry.Value;
					}
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Collects home, main and work phone numbers in list order, separated by ", ". A home
		/// 555-1 followed by a work 555-2 gives "555-1, 555-2". Mobile, fax, pager and other labels
		/// are left out.
		/// </summary>
		public string Phone
		{
			get
			{
				string ret = string.Empty;
				foreach (MultiValue entry in Values)
				{
					if (entry.Property == MultiValueProperty.Phone)
					{
						if (entry.Label == Person.kABPhoneHomeLabel ||
							entry.Label == Person.kABPhoneMainLabel ||
							entry.Label == Person.kABPhoneWorkLabel)
						{
							if (!string.IsNullOrEmpty(ret))
							{
								ret += ", ";
							}
							ret += entry.Value;
						}
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// Same joining as Phone, for email values labeled home or work only.
		/// </summary>
		public string Email
		{
			get
			{
				string ret = string.Empty;
				foreach (MultiValue entry in Values)
				{
					if (entry.Property == MultiValueProperty.Email)
					{
						if (entry.Label == Person.kABEmailHomeLabel ||
							entry.Label == Person.kABEmailWorkLabel)
						{
							if (!string.IsNullOrEmpty(ret))
							{
								ret += ", ";
							}
							ret += entry.Value;
						}
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// The roles are swapped relative to Name: a company entry returns the person-name parts
		/// composed as Name composes them, and a person returns Organization.
		/// </summary>
		public string OrgName
		{
			get
			{
				if (Kind == PersonKind.Company)
				{
					if (_database.PersonNameOrdering == 1)
					{
						return ((((this._prefix + " " + this._last).Trim() + " " + this._middle).Trim() + " " + this._first).Trim() + " " + this._suffix).Trim();
					}
					return ((((this._prefix + " " + this._first).Trim() + " " + this._middle).Trim() + " " + this._last).Trim() + " " + this._suffix).Trim();
				}
				return _organization;
			}
		}

		/// <summary>
		/// Wraps a nonempty nickname in double quotes, else returns an empty string so Subname
		/// drops it.
		/// </summary>
		public string NicknameString
		{
			get
			{
				if (!string.IsNullOrEmpty(_nickname))
				{
					return "\"" + _nickname + "\"";
				}
				return "";
			}
		}

		/// <summary>
		/// Returns title and department joined by " - " when either is set. With only a title of
		/// "Engineer" this gives "Engineer - ". When both are empty it returns an empty string.
		/// </summary>
		public string JobString
		{
			get
			{
				if (!string.IsNullOrEmpty(_jobTitle) || !string.IsNullOrEmpty(_department))
				{
					return _jobTitle + " - " + _department;
				}
				return "";
			}
		}

		/// <summary>
		/// Builds the secondary lines shown under Name. Each step appends a newline and the next
		/// part, then trims, so empty parts leave no blank lines. Phonetic "A", an empty nickname
		/// and job "B - C" give "A", a newline, then "B - C". Companies list phonetic, composed
		/// person name, nickname and job; people list phonetic, nickname, job and organization.
		/// </summary>
		public string Subname
		{
			get
			{
				if (_kind == PersonKind.Company)
				{
					string ret = (this.Phonetic + Environment.NewLine + OrgName).Trim();
					ret = (ret + Environment.NewLine + NicknameString).Trim();
					ret = (ret + Environment.NewLine + JobString).Trim();
					return ret;
				}
				else
				{
					string ret = (this.Phonetic + Environment.NewLine + NicknameString).Trim();
					ret = (ret + Environment.NewLine + JobString).Trim();
					ret = (ret + Environment.NewLine + OrgName).Trim();
					return ret;
				}
			}
		}

		/// <summary>
		/// Comma-joins group names with no space, as written on the vCard CATEGORIES line. It
		/// returns an empty string when the person has no groups.
		/// </summary>
		public string Categories
		{
			get
			{
				string ret = string.Empty;
				foreach (Group entry in _groups)
				{
					if (!string.IsNullOrEmpty(ret))
						ret += ",";
					ret += entry.Name;
				}
				return ret;
			}
		}

		/// <summary>
		/// Only the database is taken here; the image starts as the shared ContactIcon and both
		/// lists start empty.
		/// </summary>
		public Person(AddressBookDatabase database)
        {
            _database = database;
        }

		/// <summary>
		/// Returns the value of the first entry matching both property and label exactly, or an
		/// empty string when none matches, so a missing entry and an empty value look the same.
		/// </summary>
		public string GetValue(MultiValueProperty property, string label)
		{
			foreach (MultiValue info in Values)
			{
				if (info.Property == property &&
					info.Label == label)
				{
					return info.Value;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Appends one vCard 3.0 block to a builder the caller owns, so several cards can share it.
		/// N is always written in last;first;middle;prefix;suffix order. FN uses Name, so Database
		/// must be set for non-company entries. Optional lines appear only when their source is
		/// nonempty.
		/// </summary>
		public void ToVCard(StringBuilder sb)
		{
			sb.AppendLine("BEGIN:VCARD");
			sb.AppendLine("VERSION:3.0");
			sb.AppendLine(string.Format(
				"N:{0};{1};{2};{3};{4}",
				Last,
				First,
				Middle,
				Prefix,
				Suffix));
			sb.AppendLine(string.Format(
				"FN:{0}",
				Name));
			if (!string.IsNullOrEmpty(Nickname))
			{
				sb.AppendLine(string.Format(
					"NICKNAME:{0}",
					Nickname));
			}
			if (!string.IsNullOrEmpty(FirstPhonetic))
			{
				sb.AppendLine(string.Format(
					"X-PHONETIC-FIRST-NAME:{0}",
					FirstPhonetic));
			}
			if (!string.IsNullOrEmpty(LastPhonetic))
			{
				sb.AppendLine(string.Format(
					"X-PHONETIC-LAST-NAME:{0}",
					LastPhonetic));
			}
			// ORG is written when either part is set, with a missing part left empty beside the
			// semicolon.
			if (!string.IsNullOrEmpty(Organization) ||
				!string.IsNullOrEmpty(Department))
			{
				sb.AppendLine(string.Format(
					"ORG:{0};{1}",
					Organization,
					Department));
			}
			if (!string.IsNullOrEmpty(JobTitle))
			{
				sb.AppendLine(string.Format(
					"TITLE:{0}",
					JobTitle));
			}
			// Skips the default MinValue birthday; the date is written as yyyy-MM-dd.
			if (Birthday != DateTime.MinValue)
			{
				sb.AppendLine(string.Format(
					"BDAY;value=date:{0}",
					Birthday.ToString("yyyy-MM-dd")));
			}
			// Only a replaced image is embedded. The bytes from Utility.GetData are Base64-encoded
			// with line breaks, and each piece is written with leading spaces, which marks it as a
			// continuation of the PHOTO line.
			if (Image != ContactIcon)
			{
				sb.AppendLine(string.Format(
					"PHOTO;ENCODING=b;TYPE=JPEG:"));
				string base64 = Convert.ToBase64String(Utility.GetData(Image), Base64FormattingOptions.InsertLineBreaks);
				string[] lines = base64.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string line in lines)
				{
					sb.AppendLine("  " + line);
				}
			}
			if (!string.IsNullOrEmpty(Categories))
			{
				sb.AppendLine(string.Format(
					"CATEGORIES:{0}",
					Categories));
			}
			// Carriage returns and line feeds become the two-character sequences backslash-r and
			// backslash-n, so the note stays on one vCard line.
			if (!string.IsNullOrEmpty(Note))
			{
				sb.AppendLine(string.Format(
					"NOTE:{0}",
					Note.Replace("\r", "\\r").Replace("\n", "\\n")));
			}
			// One counter, starting at 1, is passed by reference to every multi-value, so each
			// call sees whatever the previous call left in it.
			int index = 1;
			foreach (MultiValue value in Values)
			{
				value.ToVCard(sb, ref index);
			}
			sb.AppendLine("END:VCARD");
		}
	}
}
