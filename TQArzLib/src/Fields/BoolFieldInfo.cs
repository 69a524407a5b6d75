/*
 * Raw boolean field as read from inflated record data, with its values still held as 32-bit
 * integers.
 */
using System.IO;

namespace TQ.ArzLib.Fields
{
    public class BoolFieldInfo : FieldInfo
    {
        public int[] Values { get; set; }

        public override bool IsNullFieldInfo()
        {
            return this.Values == null;
        }
        
        /// <summary>
        /// Called after ArzReader.ReadField has consumed the type code; reads the 16-bit count and
        /// the key id, then that many 32-bit values, and a count of -1 gives null Values.
        /// </summary>
        public static BoolFieldInfo Read(BinaryReader reader)
        {
            var count = reader.ReadInt16();
            var keyId = reader.ReadInt32();

            int[] values;
            if (count != -1)
            {
                values = new int[count];
                for (int i = 0; i < count; ++i)
                {
                    values[i] = reader.ReadInt32();
                }
            }
            else
                values = null;

            return new BoolFieldInfo() { KeyStringId = keyId, Values = values };
        }

        /// <summary>
        /// Joins values in invariant culture with "; ", so {1, 0} gives "bool:{1; 0}".
        /// </summary>
        public override string ToString()
        {
            string s = "bool:{";
            if (this.Values.Length > 0)
                s += this.Values[0].ToString(System.Globalization.CultureInfo.InvariantCulture);

            for (int i = 1; i < this.Values.Length; ++i)
                s += "; " + this.Values[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            s += "}";

            return s;
        }
    }
}
