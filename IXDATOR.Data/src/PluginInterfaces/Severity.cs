/*
 * Message severity levels, with the values 0, 1 and 2 in declaration order.
 */
namespace IXDATOR.Data.PluginInterfaces;

public enum Severity
{
    Info,
    Warning,
    Error,
}
