namespace TQ.Mesh
{
    /// <summary>
    /// The type id written after a shader parameter's name; the values are the ids that
    /// ShaderParameter.Parse reads.
    /// </summary>
    public enum ShaderFieldType
    {
        String = 0x7,
        float2 = 0x8,
        float3 = 0x9,
        float1 = 0xa
    }
}
