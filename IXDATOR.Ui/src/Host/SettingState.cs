using System.Text.Json;

namespace IXDATOR.Ui.Host;

/// <summary>
/// Backing store for <see cref="ClientData.GetState"/>/<see cref="ClientData.SetState"/> -
/// memory-first settings access with a coalesced write-through, so UI drag handlers
/// don't persist every couple milliseconds and can draw with no deserialization
/// and frequent updates.
/// </summary>
internal static class SettingState
{
    private sealed class Entry
    {
        public object? Value;
        public string? Json;
        public string? PendingJson;
        public IHostServices? PendingHost;
        public bool WriteScheduled;
        public int CheckedAtVersion = -1;
    }

    private static readonly Dictionary<string, Entry> Entries = [];
    private const float WriteDelaySeconds = 0.5f;

    public static T? Get<T>(string key) where T : class
    {
        var entry = EntryFor(key);
        var version = ClientData.SettingsVersion;
        // While this key's write is pending, a version bump of the same host's settings keeps the value set last.
        if (entry.CheckedAtVersion == version || entry.PendingJson is not null && entry.PendingHost == ClientData.Host)
            return entry.Value as T;

        entry.CheckedAtVersion = version;
        var json = ClientData.GetSetting(key);
        if (json == entry.Json)
            return entry.Value as T;
        entry.Json = json;

        // cached derivation invalid - drop it and re-derive
        entry.Value = null;
        if (json is null)
            return null;
        try
        {
            entry.Value = JsonSerializer.Deserialize<T>(json, JsonOptions.Compact);
        }
        catch (JsonException)
        {
            // corrupt JSON in storage - treated as no state
        }
        return entry.Value as T;
    }

    /// <summary>
    /// Keeps <paramref name="value"/> as this process's copy (no storage round trip -
    /// <see cref="Get{T}"/> of this key returns it from now on) and schedules a
    /// write-through after <see cref="WriteDelaySeconds"/> - coalesced, since
    /// UI drag handlers call this on every mouse wobble: N calls within the delay
    /// become one <see cref="ClientData.SetSetting"/> of the latest value (which also bumps
    /// <see cref="ClientData.SettingsVersion"/>, so other consumers' next <see cref="Get{T}"/>
    /// pulls this instead of their stale copy).
    /// </summary>
    public static void Set<T>(string key, T value) where T : class
    {
        var entry = EntryFor(key);
        entry.Value = value;
        entry.Json = JsonSerializer.Serialize(value, JsonOptions.Compact);
        entry.PendingJson = entry.Json;
        entry.PendingHost = ClientData.Host;
        if (entry.WriteScheduled)
            return;

        entry.WriteScheduled = true;
        ClientData.RunAsync(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(WriteDelaySeconds));
            entry.WriteScheduled = false;
            if (entry.PendingJson is not { } json)
                return;
            entry.PendingJson = null;
            // make the next Get re-check this key against storage
            entry.CheckedAtVersion = -1;
            ClientData.SetSetting(key, json);
        });
    }

    private static Entry EntryFor(string key)
    {
        if (!Entries.TryGetValue(key, out var entry))
            Entries[key] = entry = new Entry();
        return entry;
    }
}
