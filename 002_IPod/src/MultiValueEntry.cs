/*
 * Holds one key/value part of a compound value. MultiValue.GetEntry finds these by exact,
 * case-sensitive Key and returns their Value.
 */
namespace IPod
{
    public class MultiValueEntry
    {
        int _parentId;

        public int ParentId
        {
            get { return _parentId; }
            set { _parentId = value; }
        }

        string _key;

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        string _value;

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }
}
