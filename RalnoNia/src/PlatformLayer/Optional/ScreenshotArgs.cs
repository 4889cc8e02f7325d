/*
 * Holds the settings for a screenshot and fills them from command-line arguments. TryParse scans
 * for --screenshot flags, each taking its value either after '=' or as the next argument. It
 * writes values through small parsers that leave the default in place when the text does not
 * parse.
 */
using System.Globalization;

namespace RalnoNia.PlatformLayer.Optional;

public struct ScreenshotArgs
{
	/// <summary>
	/// Defaults are 0 for width and height, UI scale 1, two skipped frames and a 1/60 s time step,
	/// with no crop set.
	/// </summary>
	public ScreenshotArgs()
	{
		Width = 0;
		Height = 0;
		HasCropRect = false;
		CropRect = default;
		CropTagId = null;
		OutputPath = "screenshot.png";
		UiScale = 1f;
		FramesToSkip = 2;
		DeltaTime = 1.0 / 60.0;
	}

	public string OutputPath;
	public int Width;
	public int Height;
	public float UiScale;
	public int FramesToSkip;
	public double DeltaTime;

	public bool HasCropRect;
	public PgRect CropRect;
	public string CropTagId;

	/// <summary>
	/// Parse screenshot arguments from the process command line.
	/// Returns true if any --screenshot* flag was found.
	/// </summary>
	public static bool TryParse(ReadOnlySpan<string> args, out ScreenshotArgs result)
	{
		result = new ScreenshotArgs();
		bool found = false;

		for (int i = 0; i < args.Length; i++)
		{
			string arg = args[i];
			// Arguments that do not begin with "--" are skipped, including values a flag did not
			// consume.
			if (arg == null || !arg.StartsWith("--", StringComparison.Ordinal))
				continue;

			string flag = arg;
			string eq = null;
			// A value comes from after the first '=' or, failing that, from the next argument
			// unless it begins with '-'. So "--screenshot-delta -1" sees no value.
			int eqIdx = arg.IndexOf('=');
			if (eqIdx >= 0)
			{
				flag = arg.Substring(0, eqIdx);
				eq = arg.Substring(eqIdx + 1);
			}
			else if (i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal))
				eq = args[i + 1];

			bool consumedNext = true;
			switch (flag)
			{
				case "--screenshot":
				case "--screenshot-output":
					if (eq != null) result.OutputPath = eq;
					else consumedNext = false;
					break;

				case "--screenshot-size":
				{
					if (eq == null) break;
					// "1920x1080" splits at index 4 into width 1920 and height 1080. A missing or
					// leading separator leaves both unchanged, though the flag still counts as
					// found.
					int sep = IndexOfSeparator(eq, 0);
					if (sep <= 0) break;
					TryParseInt(eq.Substring(0, sep), ref result.Width);
					TryParseInt(eq.Substring(sep + 1), ref result.Height);
				}
					break;

				case "--screenshot-width":
					TryParseInt(eq, ref result.Width);
					break;

				case "--screenshot-height":
					TryParseInt(eq, ref result.Height);
					break;

				case "--screenshot-scale":
					TryParseFloat(eq, ref result.UiScale);
					break;

				case "--screenshot-skip-frames":
					TryParseInt(eq, ref result.FramesToSkip);
					break;

				case "--screenshot-delta":
					TryParseDouble(eq, ref result.DeltaTime);
					break;

				case "--screenshot-crop":
				{
					PgRect rect;
					// Four numbers make a crop rectangle. Any other non-blank text, such as "box",
					// is kept as a tag id instead and clears the rectangle flag.
					if (TryParseRect(eq, out rect))
					{
						result.HasCropRect = true;
						result.CropRect = rect;
						result.CropTagId = null;
					}
					else if (!string.IsNullOrWhiteSpace(eq))
					{
						result.HasCropRect = false;
						result.CropTagId = eq;
					}
				}
					break;

				default:
					// Unknown "--" flags neither set found nor consume the next argument.
					continue;
			}

			// A recognised flag counts even when its value fails to parse, and its separate value
			// is still skipped.
			found = true;

			// Skip the separate value argument that was used by this flag
			if (consumedNext && eqIdx < 0 && eq != null)
				i++;
		}

		return found;
	}

	private static int IndexOfSeparator(string value, int start)
	{
		return value.IndexOfAny(new[] { ',', 'x', 'X', '*' }, start);
	}

	private static void TryParseInt(string value, ref int target)
	{
		int v;
		if (value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
			target = v;
	}

	private static void TryParseFloat(string value, ref float target)
	{
		float v;
		if (value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
			target = v;
	}

	private static void TryParseDouble(string value, ref double target)
	{
		double v;
		if (value != null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
			target = v;
	}

	private static bool TryParseRect(string value, out PgRect rect)
	{
		rect = default;
		if (string.IsNullOrWhiteSpace(value))
			return false;

		Span<float> parts = stackalloc float[4];
		int start = 0;
		for (int p = 0; p < 4; p++)
		{
			// The first three parts end at a separator and the last runs to the end of the string.
			// "10,20,300,200" gives 10, 20, 300 and 200, each trimmed before parsing.
			int comma = p < 3 ? IndexOfSeparator(value, start) : value.Length;
			if (comma < 0)
				return false;
			if (!float.TryParse(value.Substring(start, comma - start).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parts[p]))
				return false;
			start = comma + 1;
		}

		rect = new PgRect(parts[0], parts[1], parts[2], parts[3]);
		return true;
	}
}
