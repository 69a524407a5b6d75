/*
 * Holds a keyed array of integers, with a null array marking a field that has no value.
 * GetNullField produces that form under the same key, and IsNullField recognises it. Two fields
 * are equal when their keys match and either both arrays are null or both have the same length and
 * equal elements in order. The hash mixes only the key and the length.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TQ.ArzLib.Fields
{
    [Serializable]
    public class IntField : Field
    {
        public int[] Values { get; set; }

        public override Field GetNullField()
        {
            return new IntField() { Key = Key, Values = null };
        }

        public override bool IsNullField()
        {
            return Values == null;
        }

        public override int GetHashCode()
        {
            // Hashing on the length alone stays consistent with Equals, because fields that Equals
            // accepts always share key and length. Unequal fields of the same length still
            // collide.
            return (Key + (Values != null ? Values.Length.ToString(CultureInfo.InvariantCulture) : "null")).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            IntField f = obj as IntField;
            if (f == null)
            {
                return false;
            }
            return Equals(f);
        }

        public bool Equals(IntField field)
        {
            if (this == field)
            {
                return true;
            }
            if (field == null)
            {
                return false;
            }
            if (Key != field.Key)
            {
                return false;
            }
            if (Values == null)
            {
                if (field.Values == null)
                {
                    return true;
                }
                return false;
            }
            else
            {
                if (field.Values == null)
                {
                    return false;
                }
                if (Values.Length != field.Values.Length)
                {
                    return false;
                }
                // Lengths were checked just above, so indexing the other array by i cannot go out
                // of range.
                if (Values.Where((t, i) => t != field.Values[i]).Any())
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            // This uses the same bracket-rewriting fold as the float field, so the values {3, 7}
            // print as "[3, 7]".
            return Values != null ? Values.Aggregate("[]", (r, x) => r.Replace("]", x.ToString(CultureInfo.InvariantCulture) + ", ]"), r => r.Replace(", ]", "]")) : "null";
        }
    }
}
