/*
 * Holds a keyed array of strings, where a null array means the field has no value. GetNullField
 * returns that form with the key kept, and IsNullField checks for it. Equality requires matching
 * keys and, unless both arrays are null, equal lengths and pairwise equal strings. The hash covers
 * only the key and the count.
 */
using System;
using System.Globalization;
using System.Linq;

namespace TQ.ArzLib.Fields
{
    [Serializable]
    public class StringField : Field
    {
        public string[] Values { get; set; }

        public override Field GetNullField()
        {
            // Only Key is carried over, so the result shares no array with this field.
            return new StringField() { Key = Key, Values = null };
        }

        public override bool IsNullField()
        {
            return Values == null;
        }

        public override int GetHashCode()
        {
            // Two fields with the same key and count but different text share a hash. That is
            // allowed, because Equals then decides.
            return (Key + (Values != null ? Values.Length.ToString(CultureInfo.InvariantCulture) : "null")).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            StringField f = obj as StringField;
            if (f == null)
            {
                return false;
            }
            return Equals(f);
        }

        public bool Equals(StringField field)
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
                // For strings, != compares contents ordinally rather than references, and it
                // treats two null elements as equal.
                if (Values.Where((t, i) => t != field.Values[i]).Any())
                {
                    return false;
                }
            }
            return true;
        }

        public override string ToString()
        {
            // Values are joined as-is, so a null element prints empty.
            return Values != null ? "[" + string.Join(", ", Values) + "]" : "null";
        }
    }
}
