/*
 * Boolean field, where null Values marks a null field. Equality compares the key and each value in
 * order, and ToString shows values as 1 and 0.
 */
using System;
using System.Linq;

namespace TQ.ArzLib.Fields
{
    public class BoolField : Field
    {
        public bool[] Values { get; set; }

        public override Field GetNullField()
        {
            // The null copy keeps only the key; ArzWriter writes it with count -1.
            return new BoolField() { Key = this.Key, Values = null };
        }

        public override bool IsNullField()
        {
            return this.Values == null;
        }

        public override int GetHashCode()
        {
            // Hashes the key and the length only; Equals is stricter, which is consistent. A null
            // field hashes its key with "null".
            return (this.Key + (this.Values != null ? this.Values.Length.ToString() : "null")).GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
                return true;

            BoolField f = obj as BoolField;
            if (f == null)
                return false;

            return Equals(f);
        }

        public bool Equals(BoolField field)
        {
            if (object.ReferenceEquals(this, field))
                return true;

            if (field == null)
                return false;

            if (this.Key != field.Key)
                return false;

            // Two null fields with equal keys are equal; a null array never equals a non-null one,
            // even an empty one.
            if (this.Values == null)
                return (field.Values == null);

            if (field.Values == null)
                return false;

            if (this.Values.Length != field.Values.Length)
                return false;

            // Compares values at matching indexes; lengths were checked above, so indexing
            // field.Values stays in range.
            if (this.Values.Where((t, i) => t != field.Values[i]).Any())
                return false;

            return true;
        }

        public override string ToString()
        {
            if (this.Values == null)
                return "null";
            else
            {
                // Each value rewrites the closing bracket, then the trailing comma is trimmed: for
                // {true, false} the text goes "[]", "[1, ]", "[1, 0, ]", then "[1, 0]", and an
                // empty array gives "[]".
                return this.Values.Aggregate(
                    "[]",
                    (r, x) => r.Replace("]", x ? "1, ]" : "0, ]"),
                    r => r.Replace(", ]", "]"));
            }
        }
    }
}
