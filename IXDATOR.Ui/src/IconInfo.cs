namespace IXDATOR.Ui;

/// <summary>One icon of <see cref="Icons"/>: its field name and its glyph.</summary>
public readonly record struct IconInfo(string Name, string Glyph);
