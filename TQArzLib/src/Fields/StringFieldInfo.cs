/*
 * Decodes one string field entry as a key string id plus an array of 32-bit integers, which are
 * not text. They are read after a 16-bit count, and a count of -1 leaves the array null.
 */
using System;
using System.Globalization;
using System.IO;

namespace TQ.ArzLib.Fields
{
    [Serializable]
    public class StringFieldInfo : FieldInfo
    {
        public int[] Values { get; set; }

        public override bool IsNullFieldInfo()
        {
            return Values == null;
        }

        public static StringFieldInfo Read(BinaryReader reader)
        {
            short count = reader.ReadInt16();
            int keyStringId = reader.ReadInt32();
            int[] values;
            if (count != -1)
            {
                // Values are read as Int32, the same layout as the integer entry, so a count of n
                // spans 6 + 4n bytes.
                values = new int[count];
                for (int i = 0; i < count; i++)
                {
                    values[i] = reader.ReadInt32();
                }
            }
            else
            {
                values = null;
            }
            return new StringFieldInfo { KeyStringId = keyStringId, Values = values };
        }

        public override string ToString()
        {
            // This prints the raw integers, so {4, 9} appears as "string:{4; 9}".
            string str = "string:{";
            if (Values.Length > 0)
            {
                str += Values[0].ToString(CultureInfo.InvariantCulture);
            }
            for (int i = 1; i < Values.Length; i++)
            {
                str = str + "; " + Values[i].ToString(CultureInfo.InvariantCulture);
            }
            str += "}";
            return str;
        }
    }
}
