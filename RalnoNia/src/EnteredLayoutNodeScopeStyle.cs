/*
 * Gives access to an entered layout node scope's node, content percentage and interactable;
 * disposing it exits by disposing the inner scope.
 */
using System;

namespace RalnoNia;

public partial struct EnteredLayoutNodeScopeStyle: IDisposable
{
    public LayoutNode LayoutNode => LayoutNodeScope.Node;
    public float GetContentPercentage() => ContentPercentage;
    public Interactable GetInteractable() => Interactable;
    public void Exit() => LayoutNodeScope.Dispose();
    public void Dispose() => this.Exit();
}
