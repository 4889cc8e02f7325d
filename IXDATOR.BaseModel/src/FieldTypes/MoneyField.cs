/*
 * Stores a Money struct as its raw in-memory bytes and turns it into text, a JSON object with
 * Amount and Currency, or back again. Values are ordered by currency first, then by amount. Empty
 * bytes mean no value: they are written to JSON as null and read as the default Money for text and
 * comparison.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel.FieldTypes;

class MoneyField : IFieldType
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly,
            "Money", propertyName,
            "DbSession.GetMoneyFldValue(ObjId, Fields." + propertyName + ")");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        return Format(ReadMoney(value));
    }

    internal static string Format(Money money)
    {
        // A value with an empty currency code formats as an empty string, even when its amount is
        // not zero.
        return money.Currency.IsEmpty() ? "" : money.Amount.ToString(CultureInfo.InvariantCulture);
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }
        var money = ReadMoney(value);
        writer.WriteStartObject();
        writer.WriteNumber("Amount", money.Amount);
        writer.WriteString("Currency", money.Currency.ToString());
        writer.WriteEndObject();
    }

    public byte[] ReadJson(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return Array.Empty<byte>();
        // A missing or non-numeric Amount becomes 0.
        decimal amount = value.TryGetProperty("Amount", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDecimal() : 0m;
        // A missing or empty Currency leaves the default code, so ConvertToString will later show
        // the whole value as empty text.
        string currency = value.TryGetProperty("Currency", out var c) ? c.GetString() : null;
        return FieldJson.Bytes(new Money
        {
            Amount = amount,
            Currency = string.IsNullOrEmpty(currency) ? default : new CurrencyCode(currency.AsSpan())
        });
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var ma = ReadMoney(a);
        var mb = ReadMoney(b);
        // Amounts are compared only within one currency, so every value in one currency sorts
        // before or after all values in another, whatever their amounts.
        return ma.Currency != mb.Currency ? ma.Currency.CompareTo(mb.Currency) : ma.Amount.CompareTo(mb.Amount);
    }

    /// <summary>
    /// The bytes are reinterpreted as a Money in its in-memory layout, so the span must hold at
    /// least the size of the struct.
    /// </summary>
    static Money ReadMoney(ReadOnlySpan<byte> value) =>
        value.Length == 0 ? default : MemoryMarshal.Read<Money>(value);
}
