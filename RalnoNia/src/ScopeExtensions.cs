/*
 * Extension methods on Gui that open nested scopes. Each method first records what is current (the
 * gui state value, or the data-scope node that is current) and only then changes it, returning a
 * scope struct that carries the recorded value. The perspective and data-and-state variants are
 * built from the state and data helpers. State is captured before the data scope is entered, so
 * the captured value is taken before EnterDataScope marks the snapshot flag dirty. Every
 * data-scope overload ends in the overload that takes an explicit ScopeCleanup.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;

namespace RalnoNia;

/// <summary>
/// Scope helpers.
/// </summary>
public static class ScopeExtensions
{
    public static StateScope EnterStateScope(this Gui gui)
    {
        return new StateScope()
        {
            Gui = gui,
            StateToRestoreTo = gui.State.GetState()
        };
    }

    /// <summary>
    /// The restore value is read before SetState runs, so it holds the state from before the call
    /// and not the state passed in.
    /// </summary>
    public static StateScope EnterStateScope(this Gui gui, int state)
    {
        var scope = new StateScope()
        {
            Gui = gui,
            StateToRestoreTo = gui.State.GetState()
        };
        gui.State.SetState(state);
        return scope;
    }

    /// <summary>
    /// The state is captured before SetPerspective is called. The returned scope holds only that
    /// state scope, so the perspective call leaves no record of its own.
    /// </summary>
    public static PerspectiveScope EnterPerspective(this Gui gui, Vector2 vanishingPoint, float perspective)
    {
        var stateScope = EnterStateScope(gui);

        gui.SetPerspective(perspective, vanishingPoint);
        return new PerspectiveScope { StateScope = stateScope };
    }

    /// <summary>
    /// The vanishing point is the middle of a rect whose corner is at the origin. For example,
    /// width 800 and height 600 give (400, 300).
    /// </summary>
    public static PerspectiveScope EnterPerspective(this Gui gui, float width, float height, float perspective)
    {
        return gui.EnterPerspective(new Vector2(width * 0.5f, height * 0.5f), perspective);
    }

    /// <summary>
    /// Uses the centre of the given area, so areas of the same size at different positions get
    /// different vanishing points.
    /// </summary>
    public static PerspectiveScope EnterPerspective(this Gui gui, PgRect area, float perspective)
    {
        return gui.EnterPerspective(area.Center, perspective);
    }

    public static DataAndStateScope EnterDataAndStateScope(this Gui gui, TagId id)
    {
        var scope = EnterStateScope(gui);
        
        return new DataAndStateScope()
        {
            DataScope = EnterDataScope(gui, id),
            StateScope = scope
        };
    }
    
    /// <summary>
    /// The float overloads wrap the seconds in a TimeBounded ScopeCleanup through
    /// EnterDataScope(gui, id, float).
    /// </summary>
    public static DataAndStateScope EnterDataAndStateScope(this Gui gui, TagId id, float cleanupAfterTimeUnused)
    {
        var scope = EnterStateScope(gui);
        
        return new DataAndStateScope()
        {
            DataScope = EnterDataScope(gui, id, cleanupAfterTimeUnused),
            StateScope = scope
        };
    }
    
    /// <summary>
    /// The string is converted with TagId.FromString, and the default cleanup of the scope system
    /// is used.
    /// </summary>
    public static DataAndStateScope EnterDataAndStateScope(this Gui gui, string id)
    {
        var scope = EnterStateScope(gui);
        
        return new DataAndStateScope()
        {
            DataScope = EnterDataScope(gui, TagId.FromString(id)),
            StateScope = scope
        };
    }
    
    /// <summary>
    /// Puts the gui into the given state after recording the old one, then enters the data scope
    /// with the default cleanup.
    /// </summary>
    public static DataAndStateScope EnterDataAndStateScope(this Gui gui, TagId id, int state)
    {
        var scope = EnterStateScope(gui, state);
        
        return new DataAndStateScope()
        {
            DataScope = EnterDataScope(gui, id),
            StateScope = scope
        };
    }
    
    public static DataAndStateScope EnterDataAndStateScope(this Gui gui, string id, int state, float cleanupAfterTimeUnused)
    {
        var scope = EnterStateScope(gui, state);
        
        return new DataAndStateScope()
        {
            DataScope = EnterDataScope(gui, TagId.FromString(id), cleanupAfterTimeUnused),
            StateScope = scope
        };
    }

    /// <summary>
    /// Takes the cleanup policy from DataScopeSystem.DefaultScopeCleanup, so changing that default
    /// changes every scope opened without a policy.
    /// </summary>
    public static DataScopeScope EnterDataScope(this Gui gui, TagId id)
    {
        return gui.EnterDataScope(id, gui.InternalData.DataScopeSystem.DefaultScopeCleanup);
    }

    public static DataScopeScope EnterDataScope(this Gui gui, string id)
    {
        return gui.EnterDataScope(TagId.FromString(id), gui.InternalData.DataScopeSystem.DefaultScopeCleanup);
    }
    
    /// <summary>
    /// Builds a TimeBounded cleanup that carries the given number of unused seconds.
    /// </summary>
    public static DataScopeScope EnterDataScope(this Gui gui, TagId id, float cleanupAfterTimeUnused)
    {
        return gui.EnterDataScope(id, new ScopeCleanup()
        {
            Flags = ScopeCleanupFlags.TimeBounded,
            CleanupAfterSecondsUnused = cleanupAfterTimeUnused
        });
    }
    
    public static DataScopeScope EnterDataScope(this Gui gui, string id, float cleanupAfterTimeUnused)
    {
        return gui.EnterDataScope(TagId.FromString(id), new ScopeCleanup()
        {
            Flags = ScopeCleanupFlags.TimeBounded,
            CleanupAfterSecondsUnused = cleanupAfterTimeUnused
        });
    }
    
    /// <summary>
    /// Every data-scope overload ends here.
    /// </summary>
    public static unsafe DataScopeScope EnterDataScope(this Gui gui, TagId id, in ScopeCleanup cleanup)
    {
        // The current scope is read before EnterScope and passed to it as the parent. It is also
        // stored as PrevScope in the returned struct.
        var prevScope = gui.InternalData.DataScopeSystem.CurrentScope;
        gui.InternalData.DataScopeSystem.EnterScope(prevScope, id, cleanup);
        
        // Entering a scope changes the current scope node, so this property is marked dirty in the
        // state snapshot flags.
        gui.State.DirtySnapshotFlags |= GuiState.StateProp.ScopeNodePointer;
        
        return new DataScopeScope
        {
            Gui = gui,
            PrevScope = prevScope
        };
    }
}
