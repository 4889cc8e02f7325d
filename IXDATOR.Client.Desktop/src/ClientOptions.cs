/*
 * Turns the settings text into a ClientOptions with one absolute http or https server address,
 * scanning lines in order and throwing FormatException at the first bad entry with its one-based
 * line number.
 */
using System;

namespace IXDATOR.Client.Desktop;

internal sealed record ClientOptions(Uri Server)
{
    public static ClientOptions Parse(string ini)
    {
        Uri? server = null;
        var lines = ini.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // Trim also drops a trailing '\r' left by CRLF line endings, since the split is on
            // '\n' only.
            var text = lines[i].Trim();
            if (text.Length == 0 || text[0] is '#' or ';') continue;

            var equals = text.IndexOf('=');
            if (equals < 0)
            {
                throw new FormatException($"Line {i + 1}: expected 'key = value', got '{text}'.");
            }

            var key = text[..equals].Trim();
            var value = text[(equals + 1)..].Trim();
            switch (key)
            {
                case "server":
                    // A trailing slash makes Uri resolve the API paths below the path it points at.
                    if (!Uri.TryCreate(value.EndsWith('/') ? value : value + "/", UriKind.Absolute,
                            out server)
                        || server.Scheme is not ("http" or "https"))
                    {
                        throw new FormatException(
                            $"Line {i + 1}: server has to be an http or https URL, got '{value}'.");
                    }

                    break;
                default:
                    throw new FormatException($"Line {i + 1}: unknown option '{key}'.");
            }
        }

        // A repeated server line overwrites the earlier one, so the last one wins.
        return new ClientOptions(server ?? throw new FormatException("The server option is missing."));
    }
}
