/*
 * Describes one touch point: its id, phase, current and start positions, and contact radius with
 * its variance.
 */
using System.Numerics;

namespace RalnoNia;

public enum TouchPhase : int
{
    Began      = 0,
    Moved      = 1,
    Stationary = 2,
    Ended      = 3,
    Canceled   = 4,
}

public struct Touch
{
    public int        Id;
    public TouchPhase Phase;
    public Vector2    Position;
    public Vector2    StartPosition;
    public float      Radius;
    public float      RadiusVariance;
}
