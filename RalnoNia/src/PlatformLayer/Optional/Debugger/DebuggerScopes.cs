/*
 * The fields of the debugger's small scope values: what each Enter hands back so that its Dispose
 * can leave the node it entered and the data and state scope it opened, in that order.
 */
namespace RalnoNia.PlatformLayer.Optional.Debugger;

public partial struct DebuggerPopupScope
{
    public EnteredLayoutNodeScope NodeScope;
    public DataAndStateScope StateScope;
    public LayoutNode Node;
}

public static partial class DebuggerTooltip
{
    public partial struct Scope
    {
        public EnteredLayoutNodeScope NodeScope;
        public DataAndStateScope StateScope;
        public LayoutNode Node;
    }
}

public partial struct ContextMenu
{
    public struct Scope : IDisposable
    {
        public DebuggerPopupScope PopupScope;

        public void Dispose() => PopupScope.Dispose();
    }
}

public ref partial struct DebuggerScrollView
{
    public const float BarThickness = 10.0f;
    public const float ThumbMinLen = 24.0f;

    public Gui Gui;
    public LayoutNode OuterNode;
    public ScrollView ScrollView;
    public LayoutNode VBarNode;
    public LayoutNode HBarNode;
    public EnteredLayoutNodeScope ContentScope;
    public bool HasV;
    public bool HasH;
}
