/*
 * Declares requirement codes and the record for one group in a hierarchy of interactable
 * notification groups.
 */
using System.Numerics;

namespace RalnoNia.Internal;

public enum RequirementFlags : int
{
    /// <summary>
    /// These values count up from 0 to 10 instead of taking one bit each, so Focus (3) holds the
    /// bits of both Hover (1) and Hold (2).
    /// </summary>
    None             = 0b0000_0000,
    Hover            = 0b0000_0001,
    Hold             = 0b0000_0010,
    Focus            = 0b0000_0011,
    FocusNavigation  = 0b0000_0100,
    FocusInteract    = 0b0000_0101,
    AnyChildFocus    = 0b0000_0110,
    GuiEnabled       = 0b0000_0111,
    GuiDisabled      = 0b0000_1000,
    GuiReadonly      = 0b0000_1001,
    Modifier         = 0b0000_1010,
}

public struct InteractableNotificationGroup
{
    public int ParentGroupIndexPlusOne;
    public int ThisGroupIndex;
    public InteractableGroupId Id;
    public Interactions NotifyAboutFlags;
}
