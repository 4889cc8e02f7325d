/*
 * Lays out style data as fixed 8-byte slots, with each slot marked by one bit of a ulong flag
 * word. Each flag has three constants: its slot count, the bit or bits it takes, and a mask of
 * every bit below its lowest bit. For most flags the bits rise one step per slot in declaration
 * order, so a two-slot flag takes two adjacent bits. Counting a word's set bits under a flag's
 * mask therefore gives the number of slots placed before that flag. GetByteSizeOfFlag gives a
 * flag's data size as eight bytes per slot.
 */
using System;

namespace RalnoNia {
  /// <summary>
  /// Handles Byte-Level access for Flag Data.
  /// </summary>
  public static class StyleFlagInfo {
    /// <summary>
    /// One slot holds one ulong, so a flag whose SlotCount is 2 needs 16 bytes.
    /// </summary>
    public const int BytesPerSlot = sizeof(ulong);  // 8 bytes

    #region Flag Definitions

    // Each Flag needs... [Count, Bits, MaskLowerBits]

    // Rendering
    public const int ZIndex_SlotCount = 1;
    /// <summary>
    /// ZIndex takes bit 0, the lowest position, so no slot can come before it.
    /// </summary>
    public const ulong ZIndex_Bits = 0b_0000_0000_0000_0001;
    /// <summary>
    /// The mask is empty because nothing sits below bit 0, so the count of slots ahead of ZIndex is
    /// zero for any flag word.
    /// </summary>
    public const ulong ZIndex_MaskLowerBits = 0b_0000_0000_0000_0000;

    // Typography
    public const int TextFont_SlotCount = 1;
    public const ulong TextFont_Bits = 0b_0000_0000_0000_0010;
    /// <summary>
    /// Bit 0 is the only bit below TextFont, so at most the ZIndex slot can precede it.
    /// </summary>
    public const ulong TextFont_MaskLowerBits = 0b_0000_0000_0000_0001;

    public const int TextSize_SlotCount = 1;
    public const ulong TextSize_Bits = 0b_0000_0000_0000_0100;
    /// <summary>
    /// Mask 0b11 covers bits 0 and 1, which are the bits of ZIndex and TextFont.
    /// </summary>
    public const ulong TextSize_MaskLowerBits = 0b_0000_0000_0000_0011;

    /// <summary>
    /// Two slots give two bits in the flag word and 16 bytes of data.
    /// </summary>
    public const int TextColor_SlotCount = 2;
    /// <summary>
    /// Bits 3 and 4 are set, one per slot. Bit 3 is the lowest of them, so the mask below stops at
    /// bit 2.
    /// </summary>
    public const ulong TextColor_Bits = 0b_0000_0000_0001_1000;
    /// <summary>
    /// For example, if a word has ZIndex, TextFont and TextSize set (0b111), three bits fall under
    /// this mask, so TextColor's data starts after 3 slots, 24 bytes in.
    /// </summary>
    public const ulong TextColor_MaskLowerBits = 0b_0000_0000_0000_0111;

    public const int BlendColor_SlotCount = 2;
    /// <summary>
    /// BlendColor takes bits 5 and 6, directly above TextColor's pair.
    /// </summary>
    public const ulong BlendColor_Bits = 0b_0000_0000_0110_0000;
    /// <summary>
    /// The mask 0b1_1111 spans both TextColor bits. When TextColor is present it therefore adds two
    /// slots ahead of BlendColor, not one. With every lower flag set, the count is 5 slots, or 40
    /// bytes.
    /// </summary>
    public const ulong BlendColor_MaskLowerBits = 0b_0000_0000_0001_1111;

    public const int TextAlign_SlotCount = 1;
    /// <summary>
    /// TextAlign is the first single-slot flag after the two-slot BlendColor, so it takes bit 7.
    /// </summary>
    public const ulong TextAlign_Bits = 0b_0000_0000_1000_0000;
    public const ulong TextAlign_MaskLowerBits = 0b_0000_0000_0111_1111;

    public const int TextOffset_SlotCount = 1;
    public const ulong TextOffset_Bits = 0b_0000_0001_0000_0000;
    /// <summary>
    /// The mask holds the eight bits 0 through 7.
    /// </summary>
    public const ulong TextOffset_MaskLowerBits = 0b_0000_0000_1111_1111;

    public const int LineBreakMode_SlotCount = 1;
    public const ulong LineBreakMode_Bits = 0b_0000_0010_0000_0000;
    public const ulong LineBreakMode_MaskLowerBits = 0b_0000_0001_1111_1111;

    public const int LineFeedMode_SlotCount = 1;
    public const ulong LineFeedMode_Bits = 0b_0000_0100_0000_0000;
    public const ulong LineFeedMode_MaskLowerBits = 0b_0000_0011_1111_1111;

    public const int LineHeight_SlotCount = 1;
    public const ulong LineHeight_Bits = 0b_0000_1000_0000_0000;
    /// <summary>
    /// LineHeight takes bit 11, and its mask covers bits 0 through 10.
    /// </summary>
    public const ulong LineHeight_MaskLowerBits = 0b_0000_0111_1111_1111;

    public const int LineHeightMul_SlotCount = 1;
    public const ulong LineHeightMul_Bits = 0b_0000_0100_0000_0000;
    public const ulong LineHeightMul_MaskLowerBits = 0b_0000_0011_1111_1111;

    public const int Translate_SlotCount = 1;
    /// <summary>
    /// Translate takes bit 12, one step above LineHeight.
    /// </summary>
    public const ulong Translate_Bits = 0b_0001_0000_0000_0000;
    public const ulong Translate_MaskLowerBits = 0b_0000_1111_1111_1111;

    public const int Scale_SlotCount = 1;
    public const ulong Scale_Bits = 0b_0010_0000_0000_0000;
    public const ulong Scale_MaskLowerBits = 0b_0001_1111_1111_1111;

    public const int ScalePivot_SlotCount = 1;
    public const ulong ScalePivot_Bits = 0b_0100_0000_0000_0000;
    public const ulong ScalePivot_MaskLowerBits = 0b_0011_1111_1111_1111;

    public const int Rotation_SlotCount = 1;
    public const ulong Rotation_Bits = 0b_1000_0000_0000_0000;
    public const ulong Rotation_MaskLowerBits = 0b_0111_1111_1111_1111;

    public const int RotationPivot_SlotCount = 1;
    public const ulong RotationPivot_Bits = 0b_0001_0000_0000_0000_0000;
    /// <summary>
    /// RotationPivot takes bit 16, the first position beyond the low 16 bits.
    /// </summary>
    public const ulong RotationPivot_MaskLowerBits = 0b_0000_1111_1111_1111_1111;

    // Layout System
    public const int ClipContent_SlotCount = 1;
    /// <summary>
    /// ClipContent takes bit 17, directly above RotationPivot. From here each layout flag takes the
    /// next bit up.
    /// </summary>
    public const ulong ClipContent_Bits = 0b_0010_0000_0000_0000_0000;
    public const ulong ClipContent_MaskLowerBits = 0b_0001_1111_1111_1111_1111;

    public const int Width_SlotCount = 1;
    /// <summary>
    /// Width takes bit 18, and its mask covers bits 0 through 17, so every typography and rendering
    /// flag counts toward its offset.
    /// </summary>
    public const ulong Width_Bits = 0b_0100_0000_0000_0000_0000;
    public const ulong Width_MaskLowerBits = 0b_0011_1111_1111_1111_1111;

    public const int Height_SlotCount = 1;
    public const ulong Height_Bits = 0b_1000_0000_0000_0000_0000;
    public const ulong Height_MaskLowerBits = 0b_0111_1111_1111_1111_1111;

    public const int MinWidth_SlotCount = 1;
    /// <summary>
    /// MinWidth takes bit 20, above Height at bit 19.
    /// </summary>
    public const ulong MinWidth_Bits = 0b_0001_0000_0000_0000_0000_0000;
    public const ulong MinWidth_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111;

    public const int MinHeight_SlotCount = 1;
    public const ulong MinHeight_Bits = 0b_0010_0000_0000_0000_0000_0000;
    public const ulong MinHeight_MaskLowerBits = 0b_0001_1111_1111_1111_1111_1111;

    public const int MaxWidth_SlotCount = 1;
    public const ulong MaxWidth_Bits = 0b_0100_0000_0000_0000_0000_0000;
    public const ulong MaxWidth_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111;

    public const int MaxHeight_SlotCount = 1;
    public const ulong MaxHeight_Bits = 0b_1000_0000_0000_0000_0000_0000;
    public const ulong MaxHeight_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111;

    public const int GapX_SlotCount = 1;
    /// <summary>
    /// GapX takes bit 24, following MaxHeight at bit 23.
    /// </summary>
    public const ulong GapX_Bits = 0b_0001_0000_0000_0000_0000_0000_0000;
    public const ulong GapX_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111_1111;

    public const int GapY_SlotCount = 1;
    public const ulong GapY_Bits = 0b_0010_0000_0000_0000_0000_0000_0000;
    public const ulong GapY_MaskLowerBits = 0b_0001_1111_1111_1111_1111_1111_1111;

    public const int MarginLeft_SlotCount = 1;
    public const ulong MarginLeft_Bits = 0b_0100_0000_0000_0000_0000_0000_0000;
    public const ulong MarginLeft_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111_1111;

    public const int MarginRight_SlotCount = 1;
    public const ulong MarginRight_Bits = 0b_1000_0000_0000_0000_0000_0000_0000;
    public const ulong MarginRight_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111_1111;

    public const int MarginTop_SlotCount = 1;
    /// <summary>
    /// MarginTop takes bit 28.
    /// </summary>
    public const ulong MarginTop_Bits = 0b_0001_0000_0000_0000_0000_0000_0000_0000;
    public const ulong MarginTop_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111_1111_1111;

    public const int MarginBottom_SlotCount = 1;
    public const ulong MarginBottom_Bits = 0b_0010_0000_0000_0000_0000_0000_0000_0000;
    public const ulong MarginBottom_MaskLowerBits = 0b_0001_1111_1111_1111_1111_1111_1111_1111;

    public const int PaddingLeft_SlotCount = 1;
    public const ulong PaddingLeft_Bits = 0b_0100_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PaddingLeft_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111_1111_1111;

    public const int PaddingRight_SlotCount = 1;
    /// <summary>
    /// PaddingRight takes bit 31, the highest bit a 32-bit value could hold.
    /// </summary>
    public const ulong PaddingRight_Bits = 0b_1000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PaddingRight_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111_1111_1111;

    public const int PaddingTop_SlotCount = 1;
    /// <summary>
    /// PaddingTop takes bit 32, so from here on neither the bits nor the masks fit in 32 bits and
    /// need the ulong type.
    /// </summary>
    public const ulong PaddingTop_Bits = 0b_0001_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PaddingTop_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int PaddingBottom_SlotCount = 1;
    public const ulong PaddingBottom_Bits = 0b_0010_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PaddingBottom_MaskLowerBits = 0b_0001_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int Wrap_SlotCount = 1;
    public const ulong Wrap_Bits = 0b_0100_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong Wrap_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int FlowDir_SlotCount = 1;
    public const ulong FlowDir_Bits = 0b_1000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong FlowDir_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int PositionType_SlotCount = 1;
    /// <summary>
    /// PositionType takes bit 36, and its mask covers bits 0 through 35.
    /// </summary>
    public const ulong PositionType_Bits = 0b_0001_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PositionType_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int PosX_SlotCount = 1;
    public const ulong PosX_Bits = 0b_0010_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PosX_MaskLowerBits = 0b_0001_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int PosY_SlotCount = 1;
    public const ulong PosY_Bits = 0b_0100_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong PosY_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int Spacing_SlotCount = 1;
    public const ulong Spacing_Bits = 0b_1000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong Spacing_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int ContentOffsetX_SlotCount = 1;
    /// <summary>
    /// ContentOffsetX takes bit 40.
    /// </summary>
    public const ulong ContentOffsetX_Bits = 0b_0001_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong ContentOffsetX_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int ContentOffsetY_SlotCount = 1;
    public const ulong ContentOffsetY_Bits = 0b_0010_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong ContentOffsetY_MaskLowerBits = 0b_0001_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int ContentAlignX_SlotCount = 1;
    public const ulong ContentAlignX_Bits = 0b_0100_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong ContentAlignX_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int ContentAlignY_SlotCount = 1;
    /// <summary>
    /// ContentAlignY takes bit 43, the last single-slot flag below the two-slot BackgroundColor.
    /// </summary>
    public const ulong ContentAlignY_Bits = 0b_1000_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong ContentAlignY_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int BackgroundColor_SlotCount = 2;
    /// <summary>
    /// BackgroundColor takes bits 44 and 45. Its mask stops at bit 43.
    /// </summary>
    public const ulong BackgroundColor_Bits = 0b_0011_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong BackgroundColor_MaskLowerBits = 0b_0000_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int ContentPercentage_SlotCount = 1;
    public const ulong ContentPercentage_Bits = 0b_0100_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    /// <summary>
    /// The mask for bit 46 includes both BackgroundColor bits, so a set BackgroundColor adds two
    /// slots to ContentPercentage's offset.
    /// </summary>
    public const ulong ContentPercentage_MaskLowerBits = 0b_0011_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;

    public const int TextContent_SlotCount = 2;
    /// <summary>
    /// TextContent takes bits 47 and 48, the highest of all flags. Its mask covers bits 0 through
    /// 46, which include every other flag's bits.
    /// </summary>
    public const ulong TextContent_Bits = 0b_0001_1000_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000_0000;
    public const ulong TextContent_MaskLowerBits = 0b_0111_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111_1111;
    #endregion

    /// <summary>
    /// Returns eight bytes per slot: 16 for TextColor, BlendColor, BackgroundColor and TextContent,
    /// whose SlotCount constants are 2, and 8 for every other listed flag. The sizes are written
    /// out here and not read from the *_SlotCount constants, so a change to a slot count has to be
    /// made in both places. Any value that no arm matches falls to the default arm and throws
    /// NotImplementedException.
    /// </summary>
    public static int GetByteSizeOfFlag(StyleFlags flag) => flag switch {
      // Rendering
      StyleFlags.ZIndex => BytesPerSlot,

      // Typography
      StyleFlags.Font => BytesPerSlot,
      StyleFlags.FontSize => BytesPerSlot,
      StyleFlags.TextColor => 2*BytesPerSlot,
      StyleFlags.BlendColor => 2*BytesPerSlot,
      StyleFlags.TextAlign => BytesPerSlot,
      StyleFlags.TextOffset => BytesPerSlot,
      StyleFlags.LineBreakMode => BytesPerSlot,
      StyleFlags.LineFeedMode => BytesPerSlot,
      StyleFlags.LineHeight => BytesPerSlot,
      StyleFlags.Translate => BytesPerSlot,
      StyleFlags.Scale => BytesPerSlot,
      StyleFlags.ScalePivot => BytesPerSlot,
      StyleFlags.Rotation => BytesPerSlot,
      StyleFlags.RotationPivot => BytesPerSlot,

      // Layout System
      StyleFlags.ClipContent => BytesPerSlot,
      StyleFlags.Width => BytesPerSlot,
      StyleFlags.Height => BytesPerSlot,
      StyleFlags.MinWidth => BytesPerSlot,
      StyleFlags.MinHeight => BytesPerSlot,
      StyleFlags.MaxWidth => BytesPerSlot,
      StyleFlags.MaxHeight => BytesPerSlot,

      StyleFlags.GapX => BytesPerSlot,
      StyleFlags.GapY => BytesPerSlot,
      StyleFlags.MarginLeft => BytesPerSlot,
      StyleFlags.MarginRight => BytesPerSlot,
      StyleFlags.MarginTop => BytesPerSlot,
      StyleFlags.MarginBottom => BytesPerSlot,
      StyleFlags.PaddingLeft => BytesPerSlot,
      StyleFlags.PaddingRight => BytesPerSlot,
      StyleFlags.PaddingTop => BytesPerSlot,
      StyleFlags.PaddingBottom => BytesPerSlot,
      StyleFlags.Wrap => BytesPerSlot,
      StyleFlags.FlowDir => BytesPerSlot,
      StyleFlags.PositionType => BytesPerSlot,
      StyleFlags.PosX => BytesPerSlot,
      StyleFlags.PosY => BytesPerSlot,

      StyleFlags.Spacing => BytesPerSlot,
      StyleFlags.ContentOffsetX => BytesPerSlot,
      StyleFlags.ContentOffsetY => BytesPerSlot,
      StyleFlags.ContentAlignX => BytesPerSlot,
      StyleFlags.ContentAlignY => BytesPerSlot,
      StyleFlags.BackgroundColor => 2 * BytesPerSlot,
      StyleFlags.ContentPercentage => BytesPerSlot,
      StyleFlags.TextContent => 2 * BytesPerSlot,
      _ => throw new NotImplementedException()
    };
  }
}
