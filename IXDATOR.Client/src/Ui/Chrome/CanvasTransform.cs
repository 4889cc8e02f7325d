using System;
using System.Numerics;
using RalnoNia;

namespace IXDATOR.Client.Ui.Chrome;

/// <summary>
/// The user's desired view state: offset, zoom and the orbit angles of the camera.
/// </summary>
internal struct CanvasView
{
    public Vector2 Offset;      // World to screen, in world (pixel) units.
    public float ZoomFactor;    // 1.0 = unscaled
    public float Heading;       // Radians anti clockwise about +Z, around the current focus.
    public float Pitch;         // Radians of tilt away from the top-down view.

    public static CanvasView Default => new() { ZoomFactor = 1.0f };

    public readonly PerspectiveCamera ToCamera(PgRect viewport)
    {
        const float fov = MathF.PI / 3.0f;

        // Starts from the default framing camera, scales its distance by the zoom factor
        // and orbits it around the offset target by pitch and heading.
        var rotation = Matrix4x4.CreateRotationX(-Pitch) * Matrix4x4.CreateRotationZ(Heading);
        var camera = PerspectiveCamera.Framing(viewport, fov);
        float distance = Vector3.Distance(camera.Position, camera.Target) * ZoomFactor;
        camera.Target += new Vector3(Offset, 0f);
        camera.Position = camera.Target + Vector3.TransformNormal(new Vector3(0f, 0f, distance), rotation);
        camera.Up = Vector3.TransformNormal(new Vector3(0f, -1f, 0f), rotation);
        camera.Far = distance * 10.0f;
        return camera;
    }
}

/// <summary>
/// Interpolates the canvas's rendered projection toward the current target.
/// </summary>
internal struct CanvasTransform()
{
    public bool IsInitialized;
    public Matrix4x4 Current;           // The interpolated value.
    public PerspectiveCamera Target;    // The resulting camera target and ultimate destination of the transform.
    public CanvasView TargetView;       // The view state on which the target camera is based.
    public float SmoothSpeed;
    public PgRect LastViewport;         // Can only interpolate between same sized viewports.

    /// <summary>
    /// Scales the zoom factor by <paramref name="scale"/>, keeping the ground point under
    /// <paramref name="screenOrigin"/> in place. The zoom factor is clamped so the camera
    /// never gets closer than twice its near plane.
    /// </summary>
    public void Zoom(float scale, Vector2 screenOrigin, PgRect viewport)
    {
        float distance = FramingDistance(viewport);
        float zoomFactor = MathF.Max(TargetView.ZoomFactor * (2f - scale), Target.Near * 2.0f / distance);
        var point = PointOnGround(screenOrigin, viewport);

        // Adjusting the offset so that the point scaled around remains fixed visually.
        float factor = zoomFactor / TargetView.ZoomFactor;
        if(point is { } origin)
        {
            var scaledPoint = origin + (Target.Target - origin) * factor;
            TargetView.Offset = new Vector2(scaledPoint.X, scaledPoint.Y) - viewport.Center;
        }
        TargetView.ZoomFactor = zoomFactor;
    }

    /// <summary>
    /// Intersection between the view ray of <paramref name="screen"/> and the <c>z=0</c> ground plane,
    /// in world space, or <see langword="null"/> if the ray is parallel to (or pointing away from) the ground.
    /// </summary>
    readonly Vector3? PointOnGround(Vector2 screen, PgRect viewport)
    {
        if(!Matrix4x4.Invert(Target.ToMatrix(viewport), out var inv))
            return null;
        var near = Unproject(new Vector3(screen, 0f), inv);
        var far = Unproject(new Vector3(screen, 1f), inv);
        var direction = far - near;

        if(MathF.Abs(direction.Z) < 1e-6f)
            return null;

        float t = -near.Z / direction.Z;
        if(t < 0f)
            return null;

        return near + direction * t;

        static Vector3 Unproject(Vector3 point, Matrix4x4 inverse)
        {
            var result = Vector4.Transform(new Vector4(point, 1f), inverse);
            return new Vector3(result.X, result.Y, result.Z) / result.W;
        }
    }

    /// <summary>
    /// Pans in screen space, accounting for zoom and heading.
    /// </summary>
    public void Pan(Vector2 delta)
    {
        TargetView.Offset -= Vector2.TransformNormal(delta * TargetView.ZoomFactor, Matrix3x2.CreateRotation(TargetView.Heading));
    }

    /// <summary>
    /// Orbits/tilts the view: horizontal drag turns bearing, vertical drag tilts pitch.
    /// </summary>
    public void Tilt(Vector2 delta)
    {
        TargetView.Heading += delta.X * 0.005f;
        TargetView.Pitch = Math.Clamp(TargetView.Pitch - delta.Y * 0.005f, 0f, MathF.PI / 2f - 0.05f);
    }

    /// <summary>
    /// Resets the view back to default position.
    /// </summary>
    public void Reset()
    {
        TargetView = CanvasView.Default;
    }

    /// <summary>
    /// Lerps towards the current view target, used to ease moments.
    /// </summary>
    public void Update(Gui gui, PgRect viewport)
    {
        // Build the target camera from the target view.
        Target = TargetView.ToCamera(viewport); 
        var targetMatrix = Target.ToMatrix(viewport);

        if(viewport != LastViewport)
        {
            LastViewport = viewport;
            Current = targetMatrix;
            return;
        }

        // Lerp exponentially towards the target.
        Current = targetMatrix + (Current - targetMatrix) * MathF.Exp(-SmoothSpeed * gui.Time.DeltaTime);

        // If close enough, snap exactly onto the target.
        var delta = Current - targetMatrix;
        float maxDelta = MathF.Max(MathF.Max(MathF.Abs(delta.M11), MathF.Abs(delta.M12)), MathF.Max(MathF.Abs(delta.M21), MathF.Abs(delta.M22)));
        float maxTranslation = MathF.Max(MathF.Max(MathF.Abs(delta.M41), MathF.Abs(delta.M42)), MathF.Max(MathF.Abs(delta.M14), MathF.Abs(delta.M24)));
        if(MathF.Max(maxDelta, maxTranslation) < 0.001f)
            Current = targetMatrix;
    }

    /// <summary>
    /// Distance between a new <see cref="PerspectiveCamera"/> and its target.
    /// </summary>
    static float FramingDistance(PgRect viewport)
    {
        var framing = PerspectiveCamera.Framing(viewport, MathF.PI / 3.0f);
        return Vector3.Distance(framing.Position, framing.Target);
    }
}
