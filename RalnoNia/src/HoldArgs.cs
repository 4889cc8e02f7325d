/*
 * Records where and when a mouse hold began, which button is held and how far the pointer has
 * moved. Position adds the delta to the start point.
 */
using System.Numerics;
using RalnoNia.Debugging;

namespace RalnoNia;

public struct HoldArgs
{
    public Vector2 HoldStartPosition;
    public Vector2 HoldMouseDelta;
    public float TotalMouseDeltaDistance;
    public float HoldStartTime;
    public MouseButtons MouseButton;
    public Vector2 Position => HoldStartPosition + HoldMouseDelta;
}
