/*
 * Builds log message text from an interpolated string only when the message's flags overlap the
 * globally enabled Logging.LogFlags. The compiler-generated calls go constructor, then
 * AppendLiteral and AppendFormatted for each piece, then GetFormattedText. When disabled, no
 * StringBuilder exists and every append is skipped.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace IXDATOR.Data;

/// <summary>
/// Creates a zero-allocation string if there are no listeners, only taking the hit of evaluating string format arguements
/// </summary>
[InterpolatedStringHandler]
internal struct LogInterpolatedStringHandler
{
    /// <summary>
    /// We dont allocate a string if this is disabled
    /// </summary>
    private bool isEnabled;

    /// <summary>
    /// This will only contain a valid value if enabled
    /// </summary>
    private StringBuilder? _stringBuilder;

    /// <summary>
    /// literalLength and formattedCount are compiler-supplied and unused; logFlags comes from the
    /// logging call, and any shared bit enables it, so a message tagged with two flags logs if
    /// either is on.
    /// </summary>
    public LogInterpolatedStringHandler(int literalLength, int formattedCount, LogFlags logFlags)
    {
        _stringBuilder = null;
        isEnabled = (Logging.LogFlags & logFlags) != 0;
        if (isEnabled)
        {
            _stringBuilder = new StringBuilder();
        }
    }

    public void AppendLiteral(string s)
    {
        if (isEnabled)
        {
            _stringBuilder!.Append(s);
        }
    }

    public void AppendFormatted(ReadOnlySpan<char> ros)
    {
        if (isEnabled)
        {
            _stringBuilder!.Append(ros);
        }
    }
    
    public void AppendFormatted<T>(T t)
    {
        if (isEnabled)
        {
            _stringBuilder!.Append(t);
        }
    }

    public string GetFormattedText()
    {
        if (isEnabled)
            return _stringBuilder!.ToString();
        // A disabled handler yields an empty string, not null.
        return string.Empty;
    }
}
