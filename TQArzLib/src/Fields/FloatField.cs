/*
 * Holds a keyed array of floats in which a null array stands for a field with no value.
 * GetNullField makes such a copy under the same key, and IsNullField detects it. Equality checks
 * the key, then nullness, length and each element in order, while the hash uses just the key and
 * the length, so equal fields always hash alike.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TQ.ArzLib.Fields
{
    [Serializable]
    public class FloatField : Field
    {
        public float[] Values { get; set; }

        public override Field GetNullField()
        {
            return new FloatField() { Key = Key, Values = null };
        }

        public override bool IsNullField()
        {
            return Values == null;
        }

        public override int GetHashCode()
        {
            // Example: a key of "a" with three values hashes the string "a3", and with a null
            // array it hashes "anull".
            return (Key + (Values != null ? Values.Length.ToString(CultureInfo.InvariantCulture) : "null")).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            FloatField f = obj as FloatField;
            if (f == null)
            {
                return false;
            }
            return Equals(f);
        }

        public bool Equals(FloatField field)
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
                // Float comparison here is exact, so a NaN element makes two fields unequal even
                // when the other field has NaN in the same place.
                if (Values.Where((t, i) => t != field.Values[i]).Any())
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            // Each value replaces the closing bracket with itself plus ", ]", so "[]" becomes
            // "[1.5, ]" and then "[1.5, 2, ]". The final step turns ", ]" into "]", giving "[1.5,
            // 2]". An empty array stays "[]".
            return Values != null ? Values.Aggregate("[]", (r, x) => r.Replace("]", x.ToString(CultureInfo.InvariantCulture) + ", ]"), r => r.Replace(", ]", "]")) : "null";
        }
    }
}
