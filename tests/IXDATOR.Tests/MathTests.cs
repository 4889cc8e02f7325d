/*
 * Checks the value types with no Gui: PgRect clipping, containment and insetting, PgMath plane
 * transforms and their inverse, PgColor and PgColor4B hex and JSON conversion and lerp, and TagId
 * lookup from strings.
 */
using System.Numerics;
using System.Text.Json;
using RalnoNia;
using Xunit;

namespace IXDATOR.Tests;

public class MathTests
{
    [Fact]
    public void RectClipContainAndInset()
    {
        var a = new PgRect(0, 0, 100, 50);
        var b = new PgRect(80, 40, 100, 100);

        // a spans 0..100 × 0..50 and b spans 80..180 × 40..140; their shared part is 80..100 ×
        // 40..50, i.e. (80, 40, 20, 10).
        Assert.Equal(new PgRect(80, 40, 20, 10), a.ClipTo(b));
        Assert.True(a.Overlaps(b));
        var apart = a.ClipTo(new PgRect(200, 0, 10, 10));
        // Clipping to a rect that lies apart yields a non-positive width or height rather than one
        // fixed empty rect, so only the sign is checked.
        Assert.True(apart.Width <= 0 || apart.Height <= 0);
        // Edges that merely touch at x = 100 do not count as overlapping.
        Assert.False(a.Overlaps(new PgRect(100, 0, 10, 10)));

        Assert.True(a.Contains(new Vector2(0, 0)));
        // Contains includes the left edge (0, 0) but not the right edge at x = 100.
        Assert.False(a.Contains(new Vector2(100, 25)));

        // The first argument moves the left edge in by 1 and the other three edges by 3: X 1, Y 3,
        // width 100 − 4 = 96, height 50 − 6 = 44.
        Assert.Equal(new PgRect(1, 3, 96, 44), a.Padding(1, 3, 3, 3));
        Assert.Equal(new PgRect(-2, -2, 104, 54), a.Expand(2));
        // A strip 2 px high along the bottom edge, starting at 50 − 2 = 48.
        Assert.Equal(new PgRect(0, 48, 100, 2), a.AlignBottom(2));

        var rest = a;
        // TakeFromRight returns the 10 px strip and shrinks the rect it is called on, as the next
        // assertion on rest shows.
        Assert.Equal(new PgRect(90, 0, 10, 50), rest.TakeFromRight(10));
        Assert.Equal(new PgRect(0, 0, 90, 50), rest);
    }

    [Fact]
    public void RectTransformAndPlaneInverseRoundTrip()
    {
        // A rotation, a plane perspective and a translation combined; the round trip below must
        // return the point to within three decimals.
        var m = Matrix4x4.CreateRotationX(0.4f) * PgMath.CreatePlanePerspective(500) * Matrix4x4.CreateTranslation(30, 20, 0);
        Assert.True(PgMath.InvertPlaneTransform(m, out var inverse));
        var p = new Vector2(12, -7);
        var back = PgMath.TransformPoint(PgMath.TransformPoint(p, m), inverse);
        Assert.Equal(p.X, back.X, 3);
        Assert.Equal(p.Y, back.Y, 3);

        // A zero scale on X cannot be inverted, so InvertPlaneTransform reports false.
        Assert.False(PgMath.InvertPlaneTransform(Matrix4x4.CreateScale(0, 1, 1), out _));
        // A quarter turn about Z maps 0..100 × 0..50 onto −50..0 × 0..100; AlignPixels is applied
        // before comparing, as the rotated corners carry float error.
        Assert.Equal(new PgRect(-50, 0, 50, 100), PgRect.Transform(new PgRect(0, 0, 100, 50), Matrix4x4.CreateRotationZ(MathF.PI / 2)).AlignPixels());
    }

    [Fact]
    public void ColourHexParsingAndLerp()
    {
        PgColor green = 0x4CAF50FF;
        // A uint converts implicitly and is read as RRGGBBAA, matching the parsed six-digit
        // string.
        Assert.Equal(new PgColor4B("#4CAF50").Rgba, ((PgColor4B)green).Rgba);
        Assert.Equal(0x4CAF50FFu, PgColor.ToRGBAUint(green));
        // Serialised as a quoted hex string with a leading '#', and the input is accepted without
        // one.
        Assert.Equal("\"#4CAF5080\"", JsonSerializer.Serialize(new PgColor4B("4CAF5080")));
        // A six-digit hex string deserialises with alpha FF.
        Assert.Equal(new PgColor4B("#102030FF").Rgba, JsonSerializer.Deserialize<PgColor4B>("\"#102030\"").Rgba);

        // Halfway from Black (alpha 1) to (1, 0.5, 0, 0) gives (0.5, 0.25, 0, 0.5), so the alpha
        // is lerped too.
        var mid = PgColor.Lerp(PgColor.Black, new PgColor(1, 0.5f, 0, 0), 0.5f);
        Assert.Equal(new PgColor(0.5f, 0.25f, 0, 0.5f), mid);
    }

    [Fact]
    public void TagIdsFromEqualStringsAreEqual()
    {
        // A string, a span and an explicit cast of the same text all give an equal TagId, and
        // GetString maps it back to the text.
        var a = TagId.FromString("panel.search");
        Assert.Equal(a, TagId.FromString("panel.search".AsSpan()));
        Assert.Equal(a, (TagId)"panel.search");
        Assert.NotEqual(a, TagId.FromString("panel.table"));
        Assert.Equal("panel.search", TagId.GetString(a));
        Assert.Equal(TagId.Wildcard, TagId.FromString("*"));
    }
}
