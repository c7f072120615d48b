/*
 * Holds a contact group as settable fields: id, name, external identifier, store id, a list of
 * member people and a list of nested subgroups.
 */
using System.Collections.Generic;

namespace IPod
{
	public class Group
	{
		private int _id;
		private string _name;
		private string _externalIdentifier;
		private int _storeId;

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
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

		/// <summary>
		/// Both lists start empty rather than null. Their setters replace the list object, so a
		/// caller still holding the old list no longer sees the group's contents.
		/// </summary>
		private List<Person> _members = new List<Person>();
		public List<Person> Members
		{
			get { return _members; }
			set { _members = value; }
		}

		private List<Group> _subgroups = new List<Group>();
		public List<Group> Subgroups
		{
			get { return _subgroups; }
			set { _subgroups = value; }
		}
	}
}
