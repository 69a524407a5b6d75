/*
 * Base for raw fields whose key is still a string-table index.
 */
namespace TQ.ArzLib
{
    public abstract class FieldInfo
    {
        public int KeyStringId { get; set; }

        public abstract bool IsNullFieldInfo();
    }
}
