/*
 * Names the four kinds of value a field can hold.
 */
namespace TQ.ArzLib
{
    public enum FieldType
    {
        Integer,
        Float,
        String,
        Boolean
    }
}
