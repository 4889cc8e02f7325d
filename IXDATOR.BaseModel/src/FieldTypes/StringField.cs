/*
 * Stores text as UTF-16 bytes and indexes its lower-cased form under three kinds of key: one
 * forward key, one reversed key and one key per three-character window. Each key starts with a
 * byte for its kind and holds at most 247 characters. SearchIndex answers exact and prefix filters
 * from forward keys, postfix filters by a prefix lookup on reversed keys, and substring and fuzzy
 * filters from the three-character keys. GetIndexKeys and SearchIndex both build keys through
 * WriteKey, so lookups match the stored keys. A string constructor argument is read as a JSON
 * parameter naming a Type.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel.FieldTypes;

class StringField : IFieldType, IIndexedFieldType, ISearchableFieldType
{
    public bool CanSearchIndex(object filter)
    {
        var stringFilter = (StringSearchFilter)filter;
        // Exact, prefix and postfix lookups work for any length. Substring and fuzzy lookups need
        // at least one three-character window, so shorter queries are refused.
        return stringFilter.Type is StringMatchType.Exact or StringMatchType.Prefix or StringMatchType.Postfix ||
               stringFilter.Value.Length >= 3;
    }

    public bool SearchIndex(object filter, FieldIndexReader index, Func<Guid, bool> addResult)
    {
        var stringFilter = (StringSearchFilter)filter;
        var query = stringFilter.Value.ToLowerInvariant();
        // Sized for the kind byte plus 247 UTF-16 characters, which is the longest key WriteKey
        // produces.
        Span<byte> key = stackalloc byte[1 + MaxIndexedChars * 2];

        // A query of 247 or more characters is cut to 247 in its key, so values that agree only on
        // that part would also hit. In that case each hit is re-checked against the stored value
        // with Matches. Ids that don't match are skipped by returning true, which keeps the scan
        // going.
        Func<Guid, bool> Containment(Func<Guid, bool> results)
        {
            if (query.Length < MaxIndexedChars) return results;
            return id => !stringFilter.Matches(MemoryMarshal.Cast<byte, char>(index.GetValue(id))) || results(id);
        }

        switch (stringFilter.Type)
        {
            case StringMatchType.Exact:
                return index.Exact(WriteKey(IndexKeyKind.Forward, query.AsSpan(), key), Containment(addResult));
            case StringMatchType.Prefix:
                return index.Prefix(WriteKey(IndexKeyKind.Forward, query.AsSpan(), key), Containment(addResult));
            case StringMatchType.Postfix:
                // Postfix search walks reversed keys. For example, the query "son" becomes key
                // "nos", which is a prefix of the reversed key "noskcaj" for "jackson".
                return index.Prefix(WriteKey(IndexKeyKind.Reverse, query.AsSpan(), key), Containment(addResult));
            case StringMatchType.Substring:
            {
                // Intersects the id sets of every three-character window. Candidates holds the ids
                // found for all windows so far, next collects this window's survivors, and the two
                // sets swap after each window.
                var candidates = new HashSet<Guid>(); var next = new HashSet<Guid>();
                for (var i = 0; i + 3 <= query.Length; i++)
                {
                    // On the first window every hit is kept, since there is nothing to intersect
                    // with yet.
                    bool first = i == 0; next.Clear();
                    index.Exact(WriteKey(IndexKeyKind.NGram, query.AsSpan(i, 3), key), id =>
                    {
                        if (first || candidates.Contains(id)) next.Add(id);
                        return true;
                    });
                    (candidates, next) = (next, candidates);
                    // An empty intersection means no stored value can contain the query, so the
                    // search ends early as a success.
                    if (candidates.Count == 0) return true;
                }
                // Having every window does not prove the windows are adjacent, so each candidate
                // is confirmed with Matches. A false from addResult stops the loop and is passed
                // up.
                foreach (var id in candidates)
                    if (stringFilter.Matches(MemoryMarshal.Cast<byte, char>(index.GetValue(id))) && !addResult(id)) return false;
                return true;
            }
            case StringMatchType.Fuzzy:
            {
                // Counts, for each id, how many of the query's three-character windows appear
                // among its keys.
                var found = new Dictionary<Guid, int>();
                for (var i = 0; i + 3 <= query.Length; i++)
                    index.Exact(WriteKey(IndexKeyKind.NGram, query.AsSpan(i, 3), key), id =>
                    { CollectionsMarshal.GetValueRefOrAddDefault(found, id, out _)++; return true; });
                // A query of length n has n-2 windows. For "hello" that gives 3 windows, so an id
                // with 2 hits scores 0.67 and passes a cutoff of 0.6.
                var total = query.Length - 2;
                foreach (var (id, hits) in found)
                    if ((float)hits / total >= stringFilter.FuzzyCutoff && !addResult(id)) return false;
                return true;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }

    }

    public void GenerateProperty(SourceBuilder sourceBuilder, string propertyName, bool readOnly)
    {
        sourceBuilder.AppendLine("public string " + propertyName);
        sourceBuilder.AppendLine("{");
        sourceBuilder.AddIndent();
        sourceBuilder.AppendLine("get => DbSession.GetStringFldValue(ObjId, Fields." + propertyName + ");");
        // A read-only property gets only a getter. The setter stores the string as UTF-16 bytes,
        // the same encoding ConvertToString reads.
        if (!readOnly)
            sourceBuilder.AppendLine("set => DbSession.SetFldValue(ObjId, Fields." + propertyName + ", Encoding.Unicode.GetBytes(value));");
        sourceBuilder.RemoveIndent();
        sourceBuilder.AppendLine("}");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        return Encoding.Unicode.GetString(value);
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStringValue(Encoding.Unicode.GetString(value));
    }

    public byte[] ReadJson(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String) return Array.Empty<byte>();
        return Encoding.Unicode.GetBytes(value.GetString() ?? "");
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) =>
        CultureInfo.InvariantCulture.CompareInfo.Compare(
            MemoryMarshal.Cast<byte, char>(a),
            MemoryMarshal.Cast<byte, char>(b),
            CompareOptions.IgnoreCase);

    public object CreateDefaultFilter()
    {
        return new StringSearchFilter();
    }

    public byte[] SerializeFilter(object filter)
    {
        var stringFilter = (StringSearchFilter)filter;
        return MemoryPack.MemoryPackSerializer.Serialize(ref stringFilter);
    }

    public object DeserializeFilter(ReadOnlySpan<byte> data)
    {
        return MemoryPack.MemoryPackSerializer.Deserialize<StringSearchFilter>(data)!;
    }

    public bool Match(object filter, ReadOnlySpan<byte> value)
    {
        var stringFilter = (StringSearchFilter)filter;
        return stringFilter.Matches(MemoryMarshal.Cast<byte, char>(value));
    }

    const int MaxIndexedChars = 247;

    enum IndexKeyKind : byte
    {
        Forward,
        Reverse,
        NGram
    }

    public void GetIndexKeys(ReadOnlySpan<byte> value, FieldIndexKeys keys)
    {
        var source = MemoryMarshal.Cast<byte, char>(value);
        // Values up to 256 characters are lower-cased into stack memory, and longer ones into a
        // heap array.
        Span<char> lower = source.Length <= 256 ? stackalloc char[source.Length] : new char[source.Length];
        source.ToLowerInvariant(lower);
        Span<byte> key = stackalloc byte[1 + MaxIndexedChars * 2];

        keys.Add(WriteKey(IndexKeyKind.Forward, lower, key));
        keys.Add(WriteKey(IndexKeyKind.Reverse, lower, key));
        // Windows cover the whole value, not only the first 247 characters. A value shorter than
        // three characters gets no window keys, only its forward and reverse keys.
        for (var i = 0; i + 3 <= lower.Length; i++)
            keys.Add(WriteKey(IndexKeyKind.NGram, lower.Slice(i, 3), key));
    }

    static ReadOnlySpan<byte> WriteKey(IndexKeyKind kind, ReadOnlySpan<char> text, Span<byte> buffer)
    {
        // Longer text is cut to 247 characters. For a Reverse key the cut keeps the last 247
        // characters, read backward.
        var length = Math.Min(text.Length, MaxIndexedChars);
        buffer[0] = (byte)kind;
        var chars = MemoryMarshal.Cast<byte, char>(buffer.Slice(1, length * 2));
        if (kind == IndexKeyKind.Reverse)
        {
            for (var i = 0; i < length; i++)
                chars[i] = text[text.Length - 1 - i];
        }
        else
        {
            text.Slice(0, length).CopyTo(chars);
        }

        // The returned span points into buffer, so the next WriteKey call on the same buffer
        // overwrites the key returned before.
        return buffer.Slice(0, 1 + length * 2);
    }
    public enum Type
    {
        None,
        PhoneNumber,
        EMail,
        URL
    }

    public class Parameter
    {
        public Type Type;
    }

    Parameter _parameter;

    public StringField()
    {
        _parameter = new Parameter { Type = Type.None };
    }

    public StringField(string param)
    {
        // Public fields are bound and enum names are read as strings, so a parameter such as
        // {"Type":"EMail"} sets Type to EMail.
        var options = new JsonSerializerOptions { IncludeFields = true };
        options.Converters.Add(new JsonStringEnumConverter());
        _parameter = JsonSerializer.Deserialize<Parameter>(param, options)!;
    }

}
