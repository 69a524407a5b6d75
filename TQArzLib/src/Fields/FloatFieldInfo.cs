/*
 * Decodes one float field entry from a binary reader into a key string id and an array of floats.
 * A count of -1 yields a null array. ToString renders the values for display.
 */
using System;
using System.Globalization;
using System.IO;

namespace TQ.ArzLib.Fields
{
    [Serializable]
    public class FloatFieldInfo : FieldInfo
    {
        public float[] Values { get; set; }

        public override bool IsNullFieldInfo()
        {
            return Values == null;
        }

        public static FloatFieldInfo Read(BinaryReader reader)
        {
            // The count is read before the key id. A count of -1 skips the value loop, while any
            // other negative count makes the array allocation throw.
            short count = reader.ReadInt16();
            int keyStringId = reader.ReadInt32();
            float[] values;
            if (count != -1)
            {
                values = new float[count];
                for (int i = 0; i < count; i++)
                {
                    values[i] = reader.ReadSingle();
                }
            }
            else
            {
                values = null;
            }
            return new FloatFieldInfo { KeyStringId = keyStringId, Values = values };
        }

        public override string ToString()
        {
            string str = "float:{";
            if (Values.Length > 0)
            {
                str += Values[0].ToString(CultureInfo.InvariantCulture);
            }
            // The loop starts at 1 because the first value was written without a separator, so {1,
            // 2.5} gives "float:{1; 2.5}".
            for (int i = 1; i < Values.Length; i++)
            {
                str = str + "; " + Values[i].ToString(CultureInfo.InvariantCulture);
            }
            str += "}";
            return str;
        }
    }
}
