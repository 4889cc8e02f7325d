/*
 * Lists primitive signed-distance shapes followed by operations on shapes.
 */
namespace RalnoNia;

public enum SdfShapeType : int
{
    Circle = 0,
    Rectangle = 1,
    RectangleRounded = 2,
    Arc = 3,
    Pie = 4,
    Triangle = 5,
    Ellipse = 6,
    
    /// <summary>
    /// Union onward are numbered implicitly from 7 to 18, so inserting a member shifts every value
    /// after it.
    /// </summary>
    Union,
    Intersect,
    Subtract,
    UnionSmooth,
    Expand,
    Inverse,
    Move,
    Rotate,
    Onion,
    Mix,
    Transform,
    Scale,
}
