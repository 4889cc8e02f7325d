/*
 * Holds the app's palette as static PgColor values written as 32-bit hex in RRGGBBAA order, so the
 * last byte is alpha and FF means fully opaque. Each hue is a numbered ramp running from darkest
 * at 1 to lightest at its highest number. The role-named properties at the end read a ramp entry
 * on every access, so UI code can ask for a role such as BorderGray instead of a shade number.
 */
namespace IXDATOR.Ui;

using RalnoNia;

public class Colors {
    // White
    public static PgColor White = PgColor.White;
    
    // Black
    public static PgColor Black = PgColor.Black;

    // 15% opaque black and white
    public static PgColor Black15 = 0x00000026, PureWhite15 = 0xFFFFFF26;
    
    /// <summary>
    /// 0x000 + 0xFF evaluates to 0x000000FF, which is zero RGB with full alpha: the same opaque
    /// black the comment below gives for Gray1.
    /// </summary>
    public static PgColor Gray1 = 0x000 + 0xFF,
        Gray2 = 0x27282EFF, Gray3 = 0x383A42FF, Gray4 = 0x494B57FF,
        Gray5 = 0x5A5D6BFF, Gray6 = 0x6C707EFF, Gray7 = 0x818594FF, Gray8 = 0xA8ADBDFF,
        Gray9 = 0xC9CCD6FF, Gray10 = 0xD3D5DBFF, Gray11 = 0xDFE1E5FF,
        Gray12 = 0xEBECF0FF, Gray13 = 0xF7F8FAFF, Gray14 = 0xFFFFFFFF;
    // Gray14 is 100% white.
    // Gray1 is 100% black.
    // Gray8 is for borders hover
    // Gray9 is for borders
    
    public static PgColor
        Blue1 = 0x2E55A3FF, Blue2 = 0x315FBDFF, Blue3 = 0x3369D6FF,
        Blue4 = 0x3574F0FF, Blue5 = 0x4682FAFF,
        Blue6 = 0x588CF3FF, Blue7 = 0x709CF5FF, Blue8 = 0x88ADF7FF,
        Blue9 = 0xA0BDF8FF;

    /// <summary>
    /// Continues the blue ramp from Blue10 to Blue13, still getting lighter; Blue11 backs
    /// BlueHighlightedEntry.
    /// </summary>
    public static PgColor
        Blue10 = 0xC2D6FCFF,
        Blue11 = 0xD4E2FFFF,                       // this is to highlight
        Blue12 = 0xEDF3FFFF,
        Blue13 = 0xF5F8FEFF;

    /// <summary>
    /// Green ramp in the same dark-to-light order; Green4 backs the Green alias.
    /// </summary>
    public static PgColor Green1 = 0x1E6B33FF, Green2 = 0x1F7536FF, Green3 = 0x1F8039FF, Green4 = 0x208A3CFF, Green5 = 0x369650FF, Green6 = 0x55A76AFF, Green7 = 0x89C398FF, Green8 = 0xAFDBB8FF, Green9 = 0xC5E5CCFF, Green10 = 0xE6F7E9FF, Green11 = 0xF2FCF3FF;

    // Reds (errors)
    public static PgColor Red1 = 0xAD2B38FF, Red2 = 0xBC303EFF, Red3 = 0xCC3645FF, Red4 = 0xDB3B4BFF, Red5 = 0xE55765FF, Red6 = 0xE46A76FF, Red7 = 0xED99A1FF, Red8 = 0xF2B6BBFF, Red9 = 0xFAD4D8FF, Red10 = 0xFFF2F3FF, Red11 = 0xFFF7F7FF;

    // Yellows & Oranges
    public static PgColor Yellow1 = 0xA46704FF, Yellow2 = 0xC27D04FF, Yellow3 = 0xDF9303FF, Yellow4 = 0xFFAF0FFF, Yellow5 = 0xFDBD3DFF, Yellow6 = 0xFED277FF, Yellow7 = 0xFEE6B1FF, Yellow8 = 0xFFF1D1FF, Yellow9 = 0xFFF6DEFF, Yellow10 = 0xFFFAEBFF;

    public static PgColor
        Orange1 = 0xA14916FF, Orange2 = 0xB85516FF, Orange3 = 0xCE6117FF,
        Orange4 = 0xE56D17FF, Orange5 = 0xEC8F4CFF, Orange6 = 0xF2B181FF,
        Orange7 = 0xF9D2B6FF, Orange8 = 0xFCE6D6FF, Orange9 = 0xFFF4EBFF;

    // Purple/Teal
    public static PgColor Purple1 = 0x55339CFF, Purple2 = 0x643CB8FF, Purple3 = 0x7444D4FF, Purple4 = 0x834DF0FF, Purple5 = 0xA177F4FF, Purple6 = 0xBFA1F8FF, Purple7 = 0xDCCBFBFF, Purple8 = 0xEFE5FFFF, Purple9 = 0xFAF5FFFF;

    public static PgColor Teal1 = 0x096A6EFF, Teal2 = 0x077A7FFF, Teal3 = 0x058B90FF, Teal4 = 0x039BA1FF, Teal5 = 0x3FB3B8FF, Teal6 = 0x7BCCCFFF, Teal7 = 0xB6E4E5FF, Teal8 = 0xDAF4F5FF, Teal9 = 0xF2FCFCFF;

    /// <summary>
    /// Each alias returns the current value of its field, and the fields are not readonly, so
    /// assigning, say, Colors.Blue4 elsewhere also changes what Blue returns.
    /// </summary>
    public static PgColor Gray => Gray1;
    public static PgColor BorderHoverGray => Gray8;
    public static PgColor BorderGray => Gray9;
    public static PgColor DisabledGray => Gray11;
    public static PgColor Blue => Blue4;
    public static PgColor HoverBlue => Blue3;
    public static PgColor BlueHighlightedEntry => Blue11;
    public static PgColor Green => Green4;
    public static PgColor Red => Red4;
    /// <summary>
    /// Red and ErrorRed are different shades: Red is Red4, while ErrorRed is the darker Red3.
    /// </summary>
    public static PgColor ErrorRed => Red3;
    public static PgColor Yellow => Yellow4;
    public static PgColor Orange => Orange4;
    public static PgColor Purple => Purple4;
    public static PgColor Teal => Teal4;
}
