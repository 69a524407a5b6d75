/*
 * Base for decoded fields; subclasses add typed Values and define null fields, equality and text
 * form.
 */
namespace TQ.ArzLib
{
    public abstract class Field
    {
        public string Key { get; set; }

        public abstract Field GetNullField();

        public abstract bool IsNullField();
        
        public abstract override string ToString();

        public abstract override bool Equals(object obj);

        public abstract override int GetHashCode();
    }
}
