/*
 * Empty context type with no members or state.
 */
namespace IXDATOR.Ui;

public class PluginConfigureContext
{
}
