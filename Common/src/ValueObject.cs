/*
 * Describes one measurement reading as strings: label, value, units, function and timestamp, all
 * fixed by the constructor, plus an ExtraData map that callers can fill afterwards.
 */
using System.Collections.Generic;

namespace Common
{
    public class ValueObject
    {
        public string Label { get; private set; }
        public string Value { get; private set; }
        public string AuxUnit { get; private set; }
        public string Unit { get; private set; }
        public string Function { get; private set; }
        public string Timestamp { get; private set; }
        /// <summary>
        /// Each instance gets its own empty dictionary; the property has no setter, but the
        /// dictionary's contents can still be changed.
        /// </summary>
        public Dictionary<string, string> ExtraData { get; } = new Dictionary<string, string>();
        public ValueObject(string label, string value, string auxUnit, string unit, string function, string timestamp)
        {
            Label = label;
            Value = value;
            AuxUnit = auxUnit;
            Unit = unit;
            Function = function;
            Timestamp = timestamp;
        }
    }
}
