/*
 * Decodes one integer field entry: a 16-bit count, then a 32-bit key string id, then that many
 * 32-bit integers. A count of -1 gives a null array. The entry can be read from a raw stream or
 * from an existing reader, and ToString lists the values.
 */
using System;
using System.Globalization;
using System.IO;

namespace TQ.ArzLib.Fields
{
    [Serializable]
    public class IntFieldInfo : FieldInfo
    {
        public int[] Values { get; set; }

        public override bool IsNullFieldInfo()
        {
            return Values == null;
        }

        /// <summary>
        /// The wrapping reader is never disposed, so the stream stays open and its position ends
        /// just past the entry.
        /// </summary>
        public static IntFieldInfo Read(Stream stream)
        {
            return Read(new BinaryReader(stream));
        }

        public static IntFieldInfo Read(BinaryReader reader)
        {
            // Example: a count of 2 consumes 2 + 4 + 2 × 4 = 14 bytes.
            short count = reader.ReadInt16();
            int keyStringId = reader.ReadInt32();
            int[] values;
            if (count != -1)
            {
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
            return new IntFieldInfo { KeyStringId = keyStringId, Values = values };
        }

        public override string ToString()
        {
            string str = "int:{";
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
