/*
 * The control a field or reference is drawn with, and the settings text it was chosen with.
 */
namespace IXDATOR.Data.Model;

public sealed record ControlChoice(Control Control, string? Data);
