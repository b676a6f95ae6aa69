/*
 * Names four kinds of per-vertex data, numbered zero through three.
 */
namespace Dalledor.Runtime
{
    public enum VertexAttribute
    {
        Position,
        TexCoord,
        Normal,
        Tangent,
        /// <summary>
        /// Last takes value 4, the number of members before it.
        /// </summary>
        Last,
    }
}
