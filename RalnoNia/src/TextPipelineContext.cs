/*
 * Opens separate readers over the context's layout and visual property delta lists, so layout and
 * painting each walk only their own changes.
 */
using System.Runtime.CompilerServices;
using RalnoNia.Text;

namespace RalnoNia;

public partial struct TextPipelineContext
{
    public StringView NativeString;
    public View<RunInput> Runs;
    public View<TextLayoutPropertyDelta> LayoutPropertyDeltas;
    public View<TextVisualPropertyDelta> VisualPropertyDeltas;
    public View<int> RunVisualPropertyStateIndices;
    public Memory.AllocationContext Allocator;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TextLayoutPropertyDeltaReader CreateLayoutPropertyReader() => TextLayoutPropertyDeltaReader.Create(LayoutPropertyDeltas);
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TextVisualPropertyDeltaReader CreateVisualPropertyReader() => TextVisualPropertyDeltaReader.Create(VisualPropertyDeltas);
}
