/*
 * Pairs a tab identifier with an address as one immutable value.
 */
namespace IXDATOR.Client.Ui.Chrome;

/// <summary>
/// Generated equality compares both fields, with Uri compared ordinally and case-sensitively; a
/// default instance has Guid.Empty and a null Uri.
/// </summary>
internal readonly record struct NavigationLocation(
    Guid TabId,
    string Uri);
