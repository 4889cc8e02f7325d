/*
 * Availability records whether a command is hidden, greyed out with a reason, or visible. The two
 * interfaces separate commands on selected objects from commands on an owner's reference field.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.Model;
using IXDATOR.Data;

namespace IXDATOR.Ui;


public struct Availability
{
    public string GreyedOutReason;
    public AvailabilityType AvailabilityType;

    /// <summary>
    /// Only GreyedOut carries a reason; Hidden and Visible set it to empty.
    /// </summary>
    public static Availability Hidden { get=>new() { AvailabilityType = AvailabilityType.Hidden , GreyedOutReason = "" }; }
    public static Availability GreyedOut(string reason)=>new() { AvailabilityType = AvailabilityType.GreyedOut, GreyedOutReason = reason };
    public static Availability Visible { get=>new() { AvailabilityType = AvailabilityType.Visible, GreyedOutReason = "" }; }
}

public interface IContextCommand<in T> where T : struct, ITransactionObject
{
    string GetTitle();
    Availability IsAvailable(T[] objs, CommandContext context);
    void Execute(T[] objs, CommandContext context);

    /// <summary>
    /// Default members give no icon and allow availability to be cached unless an implementer
    /// overrides them.
    /// </summary>
    public string? Icon => null;
    public bool CacheableAvailability => true;
}

public interface IListCommand<in T> where T : struct, ITransactionObject
{
    string GetTitle();
    Availability IsAvailable(RootEntity owner, ReferenceField field);
    void Execute(RootEntity owner, ReferenceField field, CommandContext context);

    public string? Icon => null;
}
