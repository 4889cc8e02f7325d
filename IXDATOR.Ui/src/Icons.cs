/*
 * Supplies icon glyphs as one-character strings and draws them, along with a few vector shapes: a
 * plus, a cross and three dots. DrawIcon renders a glyph as text in an icon font loaded on first
 * use, unless SvgIconIndex maps it to one of the SVG meshes that GetSvgIcon loads and caches
 * together. The extension properties turn icon names stored on model objects into glyphs through
 * GlyphFromName.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using IXDATOR.Data.Model;
using RalnoNia;

namespace IXDATOR.Ui;

/// <summary>
/// Glyphs of the icon font and helpers to draw them. Every public static string field below is one private-use
/// glyph; the <see cref="Catalog"/> is built from these fields by reflection.
/// </summary>
public static class Icons
{
    private static PgFont? _iconFont;
    private const float SvgIconTargetPixelSize = 22f;
    private static PgSvgMesh[]? _svgIcons;

    /// <inheritdoc cref="Catalog.All"/>
    public static ImmutableArray<IconInfo> All => Catalog.All;

    /// <inheritdoc cref="Catalog.ByName"/>
    public static IconInfo? FindByName(string name) => name != null && Catalog.ByName.TryGetValue(name, out IconInfo info) ? info : null;

    /// <summary>Returns the glyph string for one of the icon names below. Null stays null; any other unknown name
    /// (including the empty string) falls back to <see cref="Stub"/>.</summary>
    public static string? GlyphFromName(string? name) => name == null ? null : Catalog.ByName.TryGetValue(name, out IconInfo info) ? info.Glyph : Stub;

    /// <summary>
    /// Each of these extensions passes the object's icon name through GlyphFromName, so a null name
    /// yields null despite the non-nullable return type.
    /// </summary>
    extension(EntityDefinition entity)
    {
        public string Icon
            => GlyphFromName(entity.IconName);
    }

    extension(FieldDefinition definition)
    {
        public string Icon
            => GlyphFromName(definition.IconName);
    }

    extension(FieldType fieldType)
    {
        public string Icon
            => GlyphFromName(fieldType.IconName);
    }

    extension(Control control)
    {
        public string Icon
            => GlyphFromName(control.IconName);
    }

    extension(IField item)
    {
        public string TypeIcon
            => GlyphFromName(item.TypeIconName);
    }

    /// <summary>
    /// Loaded from embedded resources on first use and kept for later calls.
    /// </summary>
    private static PgFont IconFont => _iconFont ??= EmbeddedResources.Font("Fonts/IxdatorIcons.ttf");

    /// <summary>
    /// The returned indices must match the positions in SvgIconFiles, because GetSvgIcon uses them
    /// to pick the mesh; -1 means the glyph is drawn from the font instead.
    /// </summary>
    private static int SvgIconIndex(char glyph)
    {
        return glyph switch
        {
            '\uF000' => 0, // Warning
            '\uF001' => 1, // Success
            '\uF003' => 2, // Info
            '\uF006' => 3, // Error
            '\uF019' => 4, // Question
            '\uF007' => 5, // Close
            _ => -1
        };
    }

    private static PgSvgMesh GetSvgIcon(int index)
    {
        // On the first request every SVG named in SvgIconFiles is read from embedded resources,
        // decoded as UTF-8 and meshed at a 22-pixel target size; later calls just index the cached
        // array.
        if (_svgIcons == null)
        {
            var icons = new PgSvgMesh[SvgIconFiles.Length];
            var options = new PgSvgOptions { TargetPixelSize = SvgIconTargetPixelSize };
            for (int i = 0; i < icons.Length; i++)
                icons[i] = PgSvgMesh.FromString(RalnoNia.Memory.AllocationContext.GlobalContext,
                    Encoding.UTF8.GetString(EmbeddedResources.Read($"Icons/{SvgIconFiles[i]}.svg")), options);
            _svgIcons = icons;
        }
        return _svgIcons[index];
    }

    /// <summary>The icon at the current text size, to stand in a line of text.</summary>
    public static LayoutNode DrawIcon(this Gui gui, string icon)
        => gui.DrawIcon(icon, gui.State.TextProperties.FontSize);

    public static LayoutNode DrawIcon(this Gui gui, string icon, float size, PgColor? color = null)
    {
        // Anything that is not exactly one character, including null, is replaced by Stub, so a
        // malformed icon still shows the stub glyph.
        if (icon == null || icon.Length != 1)
            icon = Stub;
        var layoutNode = gui.Node(size, size).ContentAlignY(0.5f);
        using (layoutNode.Enter())
        {
            // None is one character, so it passes the check above; it keeps the size×size space
            // but draws nothing.
            if (icon != None)
            {
                int svgIndex = SvgIconIndex(icon[0]);
                // SVG icons return here, so the color argument and the text settings below do not
                // apply to them.
                if (svgIndex >= 0)
                {
                    gui.DrawSvgMesh(layoutNode.Rect, GetSvgIcon(svgIndex));
                    return layoutNode;
                }
                // Without a color the glyph uses Gray6. The text settings below center it
                // horizontally in the node at the requested size without wrapping.
                if (color != null)
                    gui.SetTextColor(color.Value);
                else
                    gui.SetTextColor(Colors.Gray6);
                gui.SetTextFont(IconFont);
                gui.SetTextAlign(0.5f, 0f);
                gui.SetTextOffset(Vector2.Zero);
                gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
                gui.SetTextSize(size);
                gui.DrawText(icon);
            }
        }

        return layoutNode;
    }

    /// <summary>
    /// Draws a plus inside a 10-unit box and scales it by size/10 around the node center, so its
    /// arms span the node. For example, size 20 doubles the 10-unit lines to 20.
    /// </summary>
    public static LayoutNode DrawPlusIcon(this Gui gui, float size)
    {
        using (gui.Node(size).Enter())
        {
            var center = gui.CurrentNode.Rect.Center;
            gui.SetScale(size / 10f, center);
            var plus = PgRect.FromCenterPoint(center, 10);
            gui.DrawLine(plus.TopCenter, plus.BottomCenter, gui.State.TextColor);
            gui.DrawLine(plus.LeftCenter, plus.RightCenter, gui.State.TextColor);
            return gui.CurrentNode;
        }
    }

    public static void DrawCross(this Gui gui, Vector2 center, float size, float width, PgColor color)
    {
        // Size is the full extent, so halving it gives the corner offset. Size 10 draws one
        // diagonal from center-(5,5) to center+(5,5) and the other from center+(-5,5) to
        // center+(5,-5).
        size = size / 2f;
        gui.DrawLine(center + new Vector2(size), center - new Vector2(size), color, width);
        gui.DrawLine(center + new Vector2(size, -size), center + new Vector2(-size, size), color, width);
    }

    /// <summary>
    /// Three dots of radius 2, spaced 6 apart and centered on center: at x-6, x and x+6.
    /// </summary>
    public static void Draw3Dots(this Gui gui, Vector2 center, PgColor color)
    {
        gui.DrawSdCircle(center - new Vector2(6, 0), 2).SolidColor(color);
        gui.DrawSdCircle(center, 2).SolidColor(color);
        gui.DrawSdCircle(center + new Vector2(6, 0), 2).SolidColor(color);
    }

    /// <summary>
    /// These fields are assignable, but Catalog reads their values once, when it is first used, so
    /// later reassignments do not reach name lookups. Adding another public static string field
    /// adds it to the catalog under its field name.
    /// </summary>
    public static string Tags = "\uF033";
    public static string String = "\uF034";
    public static string Rating = "\uF035";
    public static string Money = "\uF036";
    public static string Integer = "\uF037";
    public static string Image = "\uF038";
    public static string Enum = "\uF039";
    public static string Dimensions = "\uF03A";
    public static string Decimal = "\uF03B";
    public static string DateTime = "\uF03C";
    public static string Boolean = "\uF03D";
    public static string Blob = "\uF03E";
    public static string SplitVertically = "\uF030";
    public static string SplitHorizontally = "\uF031";
    public static string Layout = "\uF032";
    public static string FitContent = "\uF02F";
    public static string Graph = "\uF02E";
    public static string CreateFolder = "\uF02D";
    public static string Upload = "\uF02C";
    public static string Download = "\uF02B";
    public static string Pin = "\uF02A";
    public static string Edit = "\uF029";
    public static string Undo = "\uF028";
    public static string Export = "\uF025";
    public static string Filter = "\uF01A";
    public static string Open = "\uF01B";
    public static string Refresh = "\uF01C";
    public static string Trash = "\uF01D";
    public static string OpenDetailsRight = "\uF01E";
    public static string OpenDetailsBottom = "\uF01F";
    public static string Copy = "\uF020";
    public static string Paste = "\uF021";
    public static string Unlocked = "\uF022";
    public static string Locked = "\uF023";
    public static string Minimize = "\uF024";
    public static string OpenNew = "\uF026";
    public static string Bookmark = "\uF027";
    public static string Question = "\uF019";
    public static string Sort = "\uF018";
    public static string Settings = "\uF017";
    public static string ThreeDots = "\uF016";
    public static string Import = "\uF015";
    public static string Plus = "\uF014";
    public static string Minus = "\uF013";
    public static string Cross = "\uF012";
    public static string Stub = "\uF011";
    public static string Minimap = "\uF010";
    public static string ChevronDown = "\uF00F";
    /// <summary>
    /// None is a single NUL character. Catalog excludes it, so it has no name lookup, and DrawIcon
    /// reserves space for it without drawing.
    /// </summary>
    public static string None = "\0";
    public static string ChevronLeft = "\uF00E";
    public static string ChevronRight = "\uF00D";
    public static string ChevronUp = "\uF00C";
    public static string ArrowDown = "\uF00B";
    public static string ArrowLeft = "\uF00A";
    public static string ArrowRight = "\uF009";
    public static string ArrowUp = "\uF008";
    public static string Close = "\uF007";
    public static string Error = "\uF006";
    public static string Folder = "\uF005";
    public static string Home = "\uF004";
    public static string Info = "\uF003";
    public static string Search = "\uF002";
    public static string Success = "\uF001";
    public static string Warning = "\uF000";

    /// <summary>
    /// Default shares Minimap's glyph, and Catalog keeps only one name per glyph, so just one of
    /// the two names is in the lookup. Looking up the other name falls back to Stub.
    /// </summary>
    public static string Default = Minimap;
    /// <summary>
    /// This order must match the indices from SvgIconIndex; each name is loaded as
    /// Icons/&lt;name&gt;.svg from embedded resources.
    /// </summary>
    private static readonly string[] SvgIconFiles = ["Warning", "Success", "Info", "Error", "Question", "Close"];

    /// <summary>
    /// Name/glyph catalog derived from the public static string fields of <see cref="Icons"/>.
    /// </summary>
    private static class Catalog
    {
        /// <summary>Every icon of <see cref="Icons"/> except <see cref="None"/>, once per glyph, in field order.</summary>
        public static readonly ImmutableArray<IconInfo> All = typeof(Icons).GetFields(BindingFlags.Public | BindingFlags.Static) // DO NOT CHANGE THIS WAY OF LEADING IN OR THE WHOLY THING WILL BREAK!
            .Where(field => field.FieldType == typeof(string))
            .Select(field => new IconInfo(field.Name, (string)field.GetValue(null)!))
            .Where(icon => icon.Glyph != None)
            .DistinctBy(icon => icon.Glyph)
            .ToImmutableArray();

        /// <summary>Name→icon lookup over <see cref="All"/>.</summary>
        public static readonly FrozenDictionary<string, IconInfo> ByName = All.ToFrozenDictionary(icon => icon.Name);

    }
}
