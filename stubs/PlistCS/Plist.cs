// Replacement for the PlistCS property-list reader, which no registry serves. It hands the
// parsing on to the plist-cil package (XML and binary plists) and gives back the plain .NET
// values the callers expect: Dictionary<string, object>, List<object>, string, int or long,
// double, bool, DateTime and byte[].
using System.Collections.Generic;
using System.IO;
using Claunia.PropertyList;

namespace PlistCS
{
    public static class Plist
    {
        public static object readPlist(string path)
        {
            return ToObject(PropertyListParser.Parse(new FileInfo(path)));
        }

        static object ToObject(NSObject o)
        {
            NSDictionary dict = o as NSDictionary;
            if (dict != null)
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                foreach (KeyValuePair<string, NSObject> pair in dict)
                {
                    result.Add(pair.Key, ToObject(pair.Value));
                }
                return result;
            }
            if (o is NSArray || o is NSSet)
            {
                List<object> result = new List<object>();
                foreach (NSObject item in (System.Collections.IEnumerable)o)
                {
                    result.Add(ToObject(item));
                }
                return result;
            }
            return o == null ? null : o.ToObject();
        }
    }
}
