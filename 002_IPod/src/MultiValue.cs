/*
 * Represents one labelled value of a contact and renders it either as display text or as vCard
 * lines. Simple kinds keep their text in Value, while compound kinds such as addresses and IM
 * accounts keep their parts in Entries, which GetValue and ToVCard both read through GetEntry.
 * ToVCard appends to a caller's StringBuilder and advances a shared itemIndex whenever it writes
 * item-grouped lines. The caller should therefore pass the same counter for every value of one
 * card, so that group numbers stay unique.
 */
using System;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Management;
using iTunesLib;
using ICSharpCode.SharpZipLib.Zip;
using Outlook = Microsoft.Office.Interop.Outlook;


namespace IPod
{
    public class MultiValue
    {
        int _id;

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        int _personId;

        public int PersonId
        {
            get { return _personId; }
            set { _personId = value; }
        }

        MultiValueProperty _property;

        public MultiValueProperty Property
        {
            get { return _property; }
            set { _property = value; }
        }

        int _identifier;

        public int Identifier
        {
            get { return _identifier; }
            set { _identifier = value; }
        }

        string _label;

        public string Label
        {
            get { return _label; }
            set { _label = value; }
        }

        string _value;

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Starts as an empty list so GetEntry can scan it at once; assigning null through the
        /// setter would make GetEntry's foreach throw.
        /// </summary>
        private List<MultiValueEntry> _entries = new List<MultiValueEntry>();

        public List<MultiValueEntry> Entries
        {
            get { return _entries; }
            set { _entries = value; }
        }

        /// <summary>
        /// Builds display text according to Property. Kinds without a branch, and an IM value with
        /// an empty username, fall back to the raw Value.
        /// </summary>
        public string GetValue()
        {
            if (_property == MultiValueProperty.Address)
            {
                // Each step trims, so missing parts leave no stray separators. For example, Street
                // "1 Main", an empty ZIP and City "Springfield" give "1 Main Springfield", because
                // the newline after the street is trimmed away before the city is added.
                string value = GetEntry("Street");
                value = (value + Environment.NewLine + GetEntry("ZIP")).Trim();
                value = (value + " " + GetEntry("City")).Trim();
                value = (value + " " + GetEntry("State")).Trim();
                value = (value + Environment.NewLine + GetEntry("Country")).Trim();
                return value;
            }
            else if (_property == MultiValueProperty.IM)
            {
                // Gives "user1 (AIM)" when a service is present, and just "user1" when it is
                // empty.
                string userName = GetEntry("username");
                if (!String.IsNullOrEmpty(userName))
                {
                    string service = GetEntry("service");
                    if (!String.IsNullOrEmpty(service))
                        return userName + " (" + service + ")";
                    else
                        return userName;
                }
            }
            else if (_property == MultiValueProperty.Anniversary)
            {
                // The number is parsed with the invariant culture, so a stored "1.5" reads the
                // same on any locale. An empty or unparseable value gives an empty string rather
                // than an exception.
                double timestamp;
                if (!String.IsNullOrEmpty(_value) &&
                    Double.TryParse(_value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out timestamp))
                {
                    
                    return Utility.SqliteTimestampToDateTime(timestamp).ToShortDateString();
                }
                else
                    return "";
            }
            return _value;
        }

        /// <summary>
        /// Uses a linear, case-sensitive scan in which the first matching entry wins when keys
        /// repeat. A missing key yields string.Empty, so callers can concatenate results freely.
        /// </summary>
        public string GetEntry(string key)
        {
            foreach (MultiValueEntry entry in _entries)
                if (entry.Key == key)
                    return entry.Value;
            return string.Empty;
        }

        /// <summary>
        /// Known labels become TYPE parameters on an ungrouped line and leave itemIndex alone. Any
        /// other label is written as an itemN group, whose value line and X-ABLabel line share the
        /// same N, and itemIndex is then incremented. Kinds without a branch append nothing.
        /// </summary>
        public void ToVCard(StringBuilder sb, ref int itemIndex)
        {
            if (Property == MultiValueProperty.Address)
            {
                if (Label == "_$!<Home>!$_")
                {
                    // The ADR fields follow the vCard order: two empty leading fields, then
                    // street, city, state, ZIP and country. Line breaks in the street become
                    // literal \r and \n so the property stays on one line.
                    sb.AppendLine(String.Format("item{0}.ADR;TYPE=HOME:{1};{2};{3};{4};{5};{6};{7}", itemIndex, "", "",
                                                GetEntry("Street").Replace("\r", "\\r").Replace("\n", "\\n"), GetEntry("City"), GetEntry("State"), GetEntry("ZIP"),
                                                GetEntry("Country")));
                    sb.AppendLine(String.Format("item{0}.X-ABADR:{1}", itemIndex, GetEntry("CountryCode")));
                    itemIndex++;
                }
                else if (Label == "_$!<Work>!$_")
                {
                    sb.AppendLine(String.Format("item{0}.ADR;TYPE=WORK:{1};{2};{3};{4};{5};{6};{7}", itemIndex, "", "",
                                                GetEntry("Street").Replace("\r", "\\r").Replace("\n", "\\n"), GetEntry("City"), GetEntry("State"), GetEntry("ZIP"),
                                                GetEntry("Country")));
                    sb.AppendLine(String.Format("item{0}.X-ABADR:{1}", itemIndex, GetEntry("CountryCode")));
                    itemIndex++;
                }
                else
                {
                    // Any other address label is written as TYPE=HOME plus the raw label. For
                    // example, itemIndex 2 emits item2.ADR, item2.X-ABLabel and item2.X-ABADR, and
                    // then leaves itemIndex at 3.
                    sb.AppendLine(String.Format("item{0}.ADR;TYPE=HOME:{1};{2};{3};{4};{5};{6};{7}", itemIndex, "", "",
                                                GetEntry("Street").Replace("\r", "\\r").Replace("\n", "\\n"), GetEntry("City"), GetEntry("State"), GetEntry("ZIP"),
                                                GetEntry("Country")));
                    sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                    sb.AppendLine(String.Format("item{0}.X-ABADR:{1}", itemIndex, GetEntry("CountryCode")));
                    itemIndex++;
                }
            }
            else if (Property == MultiValueProperty.Phone)
            {
                if (Label == "_$!<Home>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=HOME:{0}", Value));
                else if (Label == "_$!<Work>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=WORK:{0}", Value));
                else if (Label == "_$!<HomeFAX>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=HOME;TYPE=FAX:{0}", Value));
                else if (Label == "_$!<Mobile>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=CELL:{0}", Value));
                else if (Label == "_$!<Pager>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=PAGER:{0}", Value));
                else if (Label == "_$!<WorkFAX>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=WORK;TYPE=FAX:{0}", Value));
                else if (Label == "_$!<Main>!$_")
                    sb.AppendLine(String.Format("TEL;TYPE=MAIN:{0}", Value));
                else
                {
                    // For example, label "Other" with itemIndex 0 writes item0.TEL and
                    // item0.X-ABLabel:Other, and the next grouped line uses item1.
                    sb.AppendLine(String.Format("item{0}.TEL:{1}", itemIndex, Value));
                    sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                    itemIndex++;
                }
            }
            else if (Property == MultiValueProperty.Email)
            {
                if (Label == "_$!<Home>!$_")
                    sb.AppendLine(String.Format("EMAIL;TYPE=INTERNET;TYPE=HOME:{0}", Value));
                else if (Label == "_$!<Work>!$_")
                    sb.AppendLine(String.Format("EMAIL;TYPE=INTERNET;TYPE=WORK:{0}", Value));
                else
                {
                    sb.AppendLine(String.Format("item{0}.EMAIL;TYPE=INTERNET:{1}", itemIndex, Value));
                    sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                    itemIndex++;
                }
            }
            else if (Property == MultiValueProperty.Url)
            {
                if (Label == "_$!<Home>!$_")
                    sb.AppendLine(String.Format("URL;TYPE=HOME:{0}", Value));
                else if (Label == "_$!<Work>!$_")
                    sb.AppendLine(String.Format("URL;TYPE=WORK:{0}", Value));
                else
                {
                    sb.AppendLine(String.Format("item{0}.URL:{1}", itemIndex, Value));
                    sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                    itemIndex++;
                }
            }
            else if (Property == MultiValueProperty.IM)
            {
                // If the service is unrecognised (GetIMKey returns null) or the username is empty,
                // no lines are written and itemIndex is unchanged.
                string key = GetIMKey(GetEntry("service"));
                string username = GetEntry("username");
                if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(username))
                    return;
                
                if (Label == "_$!<Home>!$_")
                    sb.AppendLine(String.Format("{0};TYPE=HOME:{1}", key, username));
                else if (Label == "_$!<Work>!$_")
                    sb.AppendLine(String.Format("{0};TYPE=WORK:{1}", key, username));
                else
                {
                    sb.AppendLine(String.Format("item{0}.{1}:{2}", itemIndex, key, username));
                    sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                    itemIndex++;
                }
            }
            else if (Property == MultiValueProperty.Anniversary)
            {
                // The date is always grouped with its label and written as yyyy-MM-dd. An empty or
                // unparseable value writes nothing.
                double timestamp;
                if (!String.IsNullOrEmpty(_value) &&
                    Double.TryParse(_value, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out timestamp))
                {
                    DateTime date = Utility.SqliteTimestampToDateTime(timestamp);
                    sb.AppendLine(String.Format("item{0}.X-ABDATE:{1}", itemIndex, date.ToString("yyyy-MM-dd")));
                    sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                    itemIndex++;
                }
            }
            else if (Property == MultiValueProperty.RelatedNames)
            {
                // This is written even when Value is empty.
                sb.AppendLine(String.Format("item{0}.X-ABRELATEDNAMES:{1}", itemIndex, Value));
                sb.AppendLine(String.Format("item{0}.X-ABLabel:{1}", itemIndex, Label));
                itemIndex++;
            }
        }

        /// <summary>
        /// Matches exactly and case-sensitively, so "aim" gives null, and ToVCard then skips the
        /// value.
        /// </summary>
        private string GetIMKey(string service)
        {
            if (service == "AIM")
                return "X-AIM";
            else if (service == "ICQ")
                return "X-ICQ";
            else if (service == "Jabber")
                return "X-JABBER";
            else if (service == "Yahoo")
                return "X-YAHOO";
            else if (service == "MSN")
                return "X-MSN";
            return null;
        }
    }
}
