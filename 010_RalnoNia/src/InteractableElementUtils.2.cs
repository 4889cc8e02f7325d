using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia;

public static partial class InteractableElementUtils
{
    public ref partial struct EnteredFocusNavigationScope
    {
        public void Exit()
        {
            Gui.State.CurrentFocusNavigationScope = PreviousScope;
            Gui.State.DirtySnapshotFlags |= GuiState.StateProp.FocusNavigationScope;
        }

        public void Dispose()
        {
            Exit();
        }
    }
}
