namespace RalnoNia.PlatformLayer.Optional.Text;

using System.Numerics;
using System.Runtime.CompilerServices;

/// <summary>
/// Contour point
/// </summary>
public struct ContourPoint
{
	/// <summary>
	/// The curve index of the curve within its contour
	/// </summary>
	public int index_curve;
	/// <summary>
	/// Parameter on the curve (0 -> 1)
	/// </summary>
	public float tvalue;

	public ContourPoint(int index_curve, float tval)
	{
		this.index_curve = index_curve;
		this.tvalue = tval;
	}
	public static readonly ContourPoint Default = new ContourPoint { index_curve = -1, tvalue = 0 };
}

public struct Contour
{
	/// <summary>
	/// Control points of consecutive quadratic curves (start, middle, end); adjacent curves share an end point
	/// </summary>
	public required View<Vector2> Points;
	public readonly int Curvecount => (int)(Points.Count - 1) / 2;

	public Curve_Quadratic GetCurve(int index)
	{
		int baseIdx = index * 2;
		return new Curve_Quadratic(Points[baseIdx], Points[baseIdx + 1], Points[baseIdx + 2]);
	}

	public Winding ComputeWinding()
	{
		int curveCount = Curvecount;

		switch (curveCount)
		{
			case 1:
				// Single curve: sample three points along it
				var curve = GetCurve(0);
				var p0 = curve.Evaluate(0.0f);
				var p1 = curve.Evaluate(0.33333334f);
				var p2 = curve.Evaluate(0.6666667f);
				return (Winding)PgMath.Sign(Shoelace(p0, p1) + Shoelace(p1, p2) + Shoelace(p2, p0));
			case 2:
				// Two curves: sample start and midpoint of each
				var curve_a = GetCurve(0);
				var curve_b = GetCurve(1);

				var c0 = curve_a.Evaluate(0.0f);
				var c05 = curve_a.Evaluate(0.5f);
				var c10 = curve_b.Evaluate(0.0f);
				var c15 = curve_b.Evaluate(0.5f);

				return (Winding)PgMath.Sign(Shoelace(c0, c05) + Shoelace(c05, c10) + Shoelace(c10, c15) + Shoelace(c15, c0));
			default:
				{
					float total = 0f;

					// Assume the contour is closed: first curve's start == last curve's end
					var curve_first = GetCurve(Curvecount - 1);
					var prev = curve_first.Evaluate(0.0f);

					for (int f = 0; f < Curvecount; f++)
					{
						var curve_f = GetCurve(f);
						var p = curve_f.Evaluate(0.0f);
						total += Shoelace(prev, p);
						prev = p;
					}

					return (Winding)PgMath.Sign(total);
				}
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static float Shoelace(Vector2 a, Vector2 b)
	{
		return (b.X - a.X) * (a.Y + b.Y);
	}

	public float EstimateLength(int sampleCount)
	{
		float totalLength = 0;
		for (int i = 0; i < Curvecount; i++)
		{
			var curve = GetCurve(i);
			totalLength += curve.EstimateLength(sampleCount);
		}
		return totalLength;
	}
}
