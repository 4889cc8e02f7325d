/*
 * Packs a three-letter currency code into one uint, one byte per letter with the first letter in
 * the lowest byte, so equality, hashing and ordering are plain integer operations.
 */
using System.Buffers;

namespace IXDATOR.BaseModel.Values;

public readonly struct CurrencyCode : IEquatable<CurrencyCode>
{
  private readonly uint _value;

  public CurrencyCode(char a, char b, char c)
  {
    // This constructor does no checks; each char keeps only its low byte.
    _value = (byte)a | ((uint)(byte)b << 8) | ((uint)(byte)c << 16);
  }
  public CurrencyCode(ReadOnlySpan<char> code)
  {
    if (code.Length != 3)
      throw new ArgumentException("Currency code must have exactly 3 characters.");
    // Only uppercase ASCII letters are accepted, so "usd" throws.
    if (code[0] is < 'A' or > 'Z' || code[1] is < 'A' or > 'Z' || code[2] is < 'A' or > 'Z')
      throw new ArgumentException("Invalid ISO 4217 currency code.");

    _value = (byte)code[0] | ((uint)(byte)code[1] << 8) | ((uint)(byte)code[2] << 16);
  }

  /// <summary>
  /// A default-constructed code has value zero and counts as empty.
  /// </summary>
  public bool IsEmpty() => _value == 0;

  /// <summary>
  /// Ordering follows the packed value, so the third letter weighs most: "ABC" sorts after "BAA"
  /// because 'C' is greater than 'A' in the top byte.
  /// </summary>
  public int CompareTo(CurrencyCode other) => _value.CompareTo(other._value);

  public override string ToString()
  {
    return string.Create(3, _value, (chars, value) =>
    {
      chars[0] = (char)(byte)value;
      chars[1] = (char)(byte)(value >> 8);
      chars[2] = (char)(byte)(value >> 16);
    });
  }

  public bool Equals(CurrencyCode other) => _value == other._value;
  public override bool Equals(object? obj) => obj is CurrencyCode other && Equals(other);
  public override int GetHashCode() => unchecked((int)_value);

  public static bool operator ==(CurrencyCode left, CurrencyCode right) => left._value == right._value;
  public static bool operator !=(CurrencyCode left, CurrencyCode right) => left._value != right._value;
}
