/*
 * A name turned into a 32-bit id (FNV-1a over its UTF-16 chars), so equal strings always give
 * equal ids, in every run. IdMap remembers the string behind each id made from one, for display.
 * Ids can also be made straight from integers (indices, pointers), which have no string.
 */
using System.Collections.Concurrent;

namespace RalnoNia;

public readonly struct TagId : IEquatable<TagId>
{
    public readonly int Id;

    public TagId(int id) => Id = id;

    public static readonly ConcurrentDictionary<TagId, string> IdMap = new();
    public static readonly TagId None = default;
    public static readonly TagId Wildcard = FromString("*");

    public static TagId FromString(string value) => FromString(value.AsSpan());

    public static TagId FromString(ReadOnlySpan<char> value)
    {
        uint hash = 2166136261;
        foreach (char c in value)
        {
            hash = (hash ^ (byte)c) * 16777619;
            hash = (hash ^ (byte)(c >> 8)) * 16777619;
        }
        var id = new TagId((int)hash);
        if (!IdMap.ContainsKey(id)) IdMap.TryAdd(id, value.ToString());
        return id;
    }

    /// <summary>The string the id was made from, or its number when it was not made from one.</summary>
    public static string GetString(TagId id) => IdMap.TryGetValue(id, out var s) ? s : id.Id.ToString();

    public string Name => GetString(this);

    public static implicit operator TagId(string value) => FromString(value);
    public static implicit operator TagId(int value) => new(value);
    public static explicit operator int(TagId id) => id.Id;

    public bool Equals(TagId other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is TagId other && Equals(other);
    public override int GetHashCode() => Id;
    public static bool operator ==(TagId a, TagId b) => a.Id == b.Id;
    public static bool operator !=(TagId a, TagId b) => a.Id != b.Id;
    public override string ToString() => GetString(this);
}
