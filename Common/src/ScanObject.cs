/*
 * Holds a key and a string-to-string value map, both fixed at construction; the map is stored as
 * passed, not copied.
 */
using System.Collections.Generic;

namespace Common
{
    public class ScanObject
    {
        public string Key { get; private set; }
        public Dictionary<string, string> Values { get; private set; }
        public ScanObject(string key, Dictionary<string, string> values)
        {
            Key = key;
            Values = values;
        }
    }
}
