namespace IXDATOR.Ui;

/// <summary>How a command shows in a menu; see <see cref="Availability"/>.</summary>
public enum AvailabilityType
{
    Visible,
    /// <summary>Shown, but can't be picked; <see cref="Availability.GreyedOutReason"/> says why.</summary>
    GreyedOut,
    /// <summary>Not shown at all.</summary>
    Hidden,
}
