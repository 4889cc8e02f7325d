/*
 * A shape as a list of contours, with tests for whether any contour holds a curve and for the box
 * around all control points.
 */
namespace RalnoNia.PlatformLayer.Optional.Text;

using System.Numerics;

/// <summary>
/// 2D shape made of contours.
/// </summary>
public struct Shape
{
	public required View<Contour> Contours;

	/// <summary>An empty shape, with no contours.</summary>
	[System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
	public Shape() => Contours = default;

	public bool HasGeometry()
	{
		if (Contours.Count == 0)
			return false;
		for (int i = 0; i < Contours.Count; i++)
		{
			// A contour needs three points to hold one curve.
			if (Contours[i].Curvecount > 0)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Control points enclose each quadratic curve, so the box contains the curves. With no points
	/// at all, it returns false.
	/// </summary>
	public bool GetBounds(out Vector2 min, out Vector2 max)
	{
		min = new Vector2(float.MaxValue);
		max = new Vector2(float.MinValue);
		bool found = false;
		for (int i = 0; i < Contours.Count; i++)
		{
			var contour = Contours[i];
			for (int j = 0; j < contour.Points.Count; j++)
			{
				var p = contour.Points[j];
				min = Vector2.Min(min, p);
				max = Vector2.Max(max, p);
				found = true;
			}
		}
		return found;
	}
}
