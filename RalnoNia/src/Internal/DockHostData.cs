/*
 * Describes one dock host: its handle, id, kind, the root node of its tree and its last rectangle.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

 public struct DockHostData
 {
    public SlotHandle Handle;
    public TagId      Id;
    public DockHostKind Kind;
    public SlotHandle RootNode;
    public PgRect     LastRect;
}
