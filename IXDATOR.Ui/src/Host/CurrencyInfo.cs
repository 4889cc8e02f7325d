/*
 * Formats decimal amounts as currency text using this record's symbol and decimal digits on top of
 * a culture's number format. Both formatting methods get their format from GetNumberFormat, which
 * keeps one culture and its prepared format in two private fields and rebuilds them whenever a
 * different culture instance is asked for.
 */
using System.Globalization;
using IXDATOR.BaseModel.Values;

namespace IXDATOR.Ui.Host;

/// <summary>
/// Immutable metadata describing a currency's presentation-time properties.
/// </summary>
/// <param name="Code">Three-letter currency identifier.</param>
/// <param name="Name">English-language currency name (e.g., "US Dollar").</param>
/// <param name="Symbol">Display symbol used in formatted output (e.g., "$").</param>
/// <param name="DecimalDigits">Number of decimal places to display.</param>
public sealed record CurrencyInfo(
    CurrencyCode Code,
    string Name,
    string Symbol,
    int DecimalDigits
)
{
    // Cache formatters by culture to avoid repeated allocations.
    private CultureInfo? _cachedCulture;
    private NumberFormatInfo? _cachedNumberFormat;

    /// <summary>
    /// Equality uses only the four properties; the format cache takes no part in it.
    /// </summary>
    public bool Equals(CurrencyInfo? other) =>
        other is not null
        && EqualityComparer<CurrencyCode>.Default.Equals(Code, other.Code)
        && Name == other.Name
        && Symbol == other.Symbol
        && DecimalDigits == other.DecimalDigits;

    public override int GetHashCode() => HashCode.Combine(Code, Name, Symbol, DecimalDigits);

    /// <summary>
    /// A `with` copy goes through this constructor, which copies only the four properties, so the
    /// copy starts with an empty cache and never reuses a format built with the old symbol or
    /// digits.
    /// </summary>
    private CurrencyInfo(CurrencyInfo original)
    {
        Code = original.Code;
        Name = original.Name;
        Symbol = original.Symbol;
        DecimalDigits = original.DecimalDigits;
    }

    /// <summary>
    /// Format an amount per this currency's rules within the supplied culture.
    /// Culture defaults to the current thread culture if not supplied.
    /// </summary>
    public string Format(decimal amount, CultureInfo? culture = null)
    {
        var nf = GetNumberFormat(culture);
        // For example, 1234.5 with Symbol "$", DecimalDigits 2 and the en-US culture gives
        // "$1,234.50".
        return amount.ToString("C", nf);
    }

    /// <summary>
    /// Format an amount into a supplied character span, reporting the number of
    /// characters written. Returns false if the destination is too small.
    /// </summary>
    public bool TryFormat(decimal amount, Span<char> destination, out int charsWritten, CultureInfo? culture = null)
    {
        var nf = GetNumberFormat(culture);
        // On false, nothing usable is in destination and the caller needs a larger span.
        return amount.TryFormat(destination, out charsWritten, "C".AsSpan(), nf);
    }

    private NumberFormatInfo GetNumberFormat(CultureInfo? culture)
    {
        // The cache is matched by reference, so an equal but separate CultureInfo instance still
        // rebuilds the format.
        culture ??= CultureInfo.CurrentCulture;

        // Re-use the cached formatter if culture matches.
        if (ReferenceEquals(_cachedCulture, culture) && _cachedNumberFormat is not null)
        {
            return _cachedNumberFormat;
        }

        // The culture's own format is cloned so that setting the symbol and digits never changes
        // the culture itself.
        var nf = (NumberFormatInfo)culture.NumberFormat.Clone();
        nf.CurrencySymbol = Symbol;
        nf.CurrencyDecimalDigits = DecimalDigits;

        nf = NumberFormatInfo.ReadOnly(nf); // freeze for safe re-use

        // Only one pair is kept, so alternating between two cultures rebuilds the format on every
        // call.
        _cachedNumberFormat = nf;
        _cachedCulture = culture;
        return nf;
    }
}
