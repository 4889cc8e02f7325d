/*
 * Checks ClientOptions.Parse on INI-style text: lines starting with # or ; and blank lines are
 * skipped, and every bad input throws a FormatException naming the line or the missing option.
 */
using IXDATOR.Client.Desktop;
using Xunit;

namespace IXDATOR.Tests;

public class ClientOptionsTests
{
    [Fact]
    public void ParsesServerSkippingCommentsAndBlankLines()
    {
        var options = ClientOptions.Parse("# settings\r\n\r\n; another comment\r\nserver = http://127.0.0.1:5080\r\n");
        Assert.Equal("http://127.0.0.1:5080/", options.Server.ToString());
    }

    [Theory]
    [InlineData("# c\nnot an option", "Line 2")]
    [InlineData("server = ftp://127.0.0.1/", "Line 1")]
    [InlineData("server = http://127.0.0.1/\n\ncolour = red", "Line 3")]
    [InlineData("# only a comment", "server option is missing")]
    public void BadSettingsThrowNamingTheLine(string ini, string expected)
    {
        var error = Assert.Throws<FormatException>(() => ClientOptions.Parse(ini));
        Assert.Contains(expected, error.Message);
    }
}
