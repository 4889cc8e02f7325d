namespace RalnoNia.PlatformLayer.Optional.Text;

using System.Numerics;

/// <summary>
/// A point on a shape, given by the index of its contour and a point on that contour.
/// </summary>
public struct ShapePoint
{
	/// <summary>
	/// The contour point on the shape's contour.
	/// </summary>
	public ContourPoint contourPoint;
	/// <summary>
	/// The index of the contour that this point lies on.
	/// </summary>
	public int index_contour;

	public ShapePoint(int index_contour, int index_curve, float tval)
	{
		this.contourPoint = new ContourPoint { index_curve = index_curve, tvalue = tval };
		this.index_contour = index_contour;
	}

	public ShapePoint(int index_contour, ContourPoint contourPoint)
	{
		this.contourPoint = contourPoint;
		this.index_contour = index_contour;
	}

	public static readonly ShapePoint Default = new ShapePoint { contourPoint = ContourPoint.Default, index_contour = -1 };
}
