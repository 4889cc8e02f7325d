/*
 * Parses style sheets from text and checks what the parser builds and reports. The issues and
 * styles are read through raw pointers, so the class is unsafe. One test also applies a parsed
 * style in a GUI frame; the others check that syntax errors become issues with file, line and
 * column instead of exceptions, and that constant conditions are settled while the sheet is read.
 */
using RalnoNia;
using RalnoNia.Memory;
using Xunit;

namespace IXDATOR.Tests;

public unsafe class StyleSheetTests
{
    /// <summary>
    /// Each issue title is copied into a managed string so the assertions do not hold pointers into
    /// the sheet.
    /// </summary>
    static string[] IssueTexts(StyleSheet sheet)
    {
        var issues = sheet.DataPtr->IssueContext.Ptr->Issues;
        var texts = new string[issues.Count];
        for (var i = 0; i < issues.Count; i++)
            texts[i] = issues[i].MessageTitle.AsSpan().ToString();
        return texts;
    }

    [Fact]
    public void SelectorVariableAndHoverRuleParseAndAMatchingNodeGetsTheProperty()
    {
        // The platform core is started before TestGui builds a frame.
        TestPlatform.Core();
        var sheet = StyleSheet.CreateFromString("""
            $accent = #FF0000FF;
            button {
                text-color = $accent;
                :hover(0.2s) { text-color = #00FF00FF; }
            }
            """, "test.pss");
        Assert.Empty(IssueTexts(sheet));
        Assert.True(sheet.TryGetStyle((TagId)"button", out var style));
        Assert.Equal(1, style.StylePtr->ConditionalModifiers.Count);
        Assert.Equal(ConditionType.OnHover, style.StylePtr->ConditionalModifiers[0].Type);

        using var test = new TestGui(sheet);
        PgColor color = default;
        test.Frame(g =>
        {
            using var entered = g.EnterStyledNode((TagId)"button");
            color = g.State.TextColor;
        }, 200, 100);

        // The node is not hovered in that frame, so the text color is red from $accent and not the
        // green of the hover rule.
        Assert.Equal(new PgColor(1, 0, 0, 1), color);
    }

    [Fact]
    public void ASyntaxErrorIsReportedWithItsLineAndColumn()
    {
        var sheet = StyleSheet.CreateFromString("button {\n    text-color : red;\n}\n", "broken.pss");

        var issue = Assert.Single(IssueTexts(sheet));
        Assert.Contains("broken.pss(2,", issue);
        Assert.Contains("Expected '='", issue);
    }

    [Fact]
    public void AnUnclosedBlockAndADurationOfOnlyADotAreReportedNotThrown()
    {
        var open = StyleSheet.CreateFromString("button {\n    text-color = #FF0000FF;\n", "open.pss");
        Assert.Contains(IssueTexts(open), t => t.Contains("Expected '}'"));
        var dot = StyleSheet.CreateFromString("button {\n    :hover(.) { text-color = #00FF00FF; }\n}\n", "dot.pss");
        Assert.NotEmpty(IssueTexts(dot));
    }

    [Fact]
    public void ConstantConditionsArrayReadsAndConstMacrosAreSettledWhileReadingAndARuntimeConditionIsReported()
    {
        var sheet = StyleSheet.CreateFromString("""
            @const gap = [4, 8.5, 16][1];
            $a = (2 > 1) ? @gap : 20;
            $b = ($a >= 1) ? 1 : 2;
            """, "conditions.pss");

        Assert.True(sheet.DataPtr->Variables.TryGetVariable((TagId)"a", out var a));
        // Index 1 of the array gives 8.5 for @gap, and 2 > 1 selects it.
        Assert.Equal(8.5f, a->Value.Float);
        var issue = Assert.Single(IssueTexts(sheet));
        Assert.Contains("conditions.pss(3,", issue);
    }
}
