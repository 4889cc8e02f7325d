namespace IXDATOR.Client.Ui.Panels.Settings;

// The pages of the settings panel, in the order of their uris.
internal enum SettingPageKind
{
    General,
    Appearance,
    Plugins,
    Shortcuts,
    About,
}
