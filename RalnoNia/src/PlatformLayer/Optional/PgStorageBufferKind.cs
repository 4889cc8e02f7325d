/*
 * Names the kinds of storage buffer, with None as zero, the default value.
 */
namespace RalnoNia.PlatformLayer.Optional;

public enum PgStorageBufferKind
{
    None,
    SdfClipShape,
    GeometryVertex,
    GeometryIndex,
    ShapeVertex,
    ShapeIndex,
    TextVertex,
    TextIndex,
    SdfInstructionData,
    DrawCommandData,
    PrimitiveCommandIndex
}
