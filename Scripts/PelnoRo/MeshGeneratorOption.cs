namespace PelnoRo
{
    /// <summary>The mesh providers a client can be asked for by name.</summary>
    public enum MeshGeneratorOption
    {
        Tripo,
        Rodin,
        Meshy,
        Trellis,
    }
}
