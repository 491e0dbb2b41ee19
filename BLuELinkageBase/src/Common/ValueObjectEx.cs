/*
 * Extends ValueObject with four extra identifying strings. The first six constructor arguments go
 * to the base, and the rest go into properties that only the constructor sets.
 */
using Common;

namespace BLuELinkageBase.Common
{
    public class ValueObjectEx : ValueObject
    {
        /// <summary>
        /// Argument order matters: the six base values come first, then ln, model, serial and
        /// uniqueNo. These are stored as given without checks, so null stays null.
        /// </summary>
        public ValueObjectEx(string label, string value, string auxUnit, string unit, string function, string timestamp, string ln, string model, string serial, string uniqueNo) : base(label, value, auxUnit, unit, function, timestamp)
        {
            Ln = ln;
            Model = model;
            Serial = serial;
            UniqueNo = uniqueNo;
        }
        /// <summary>
        /// 本体認識番号
        /// </summary>
        public string Ln { get; private set; }

        /// <summary>
        /// 機種名称
        /// </summary>
        public string Model { get; private set; }

        /// <summary>
        /// 機種シリアル番号
        /// </summary>
        public string Serial { get; private set; }

        /// <summary>
        /// ユニークNo
        /// </summary>
        public string UniqueNo { get; private set; }
    }
}
