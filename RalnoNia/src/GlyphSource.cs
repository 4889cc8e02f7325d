/*
 * Packs a source byte range into one ulong, with the size in the low 16 bits and the offset in the
 * remaining 48 bits.
 */
namespace RalnoNia;

public struct GlyphSource {
    private ulong _packed;
    public Int64 SrcByteOffset {
        get => Int64.CreateChecked( _packed >> 16 );
        set => _packed = ( _packed & 0xFFFF ) | ( (ulong)value << 16 );
    }
    public UInt16 SrcByteSize {
        get => UInt16.CreateChecked( _packed & 0xFFFF );
        set => _packed = ( _packed & 0xFFFFFFFFFFFF0000 ) | value;
    }
}
