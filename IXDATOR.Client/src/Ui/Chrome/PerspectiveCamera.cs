using RalnoNia;
using System.Numerics;

namespace IXDATOR.Client.Ui.Chrome;

/// <summary>Perspective projection from world space to screen space.</summary>
public struct PerspectiveCamera
{
    public Vector3 Position;
    public Vector3 Target;
    public Vector3 Up;
    public float FieldOfView;
    public float Near;
    public float Far;

    public PerspectiveCamera()
    {
        Up = new Vector3(0, -1, 0);
        FieldOfView = MathF.PI / 3f;
        Near = 1;
        Far = 10_000;
    }

    /// <summary>
    /// Pulls the camera back until the screen (z = 0) fills the viewport height.
    /// </summary>
    public static PerspectiveCamera Framing(PgRect viewport, float fieldOfView = MathF.PI / 3f)
    {
        var target = new Vector3(viewport.Center, 0f);
        float distance = viewport.Height / 2f / MathF.Tan(fieldOfView / 2f);
        return new PerspectiveCamera
        {
            Position = target + new Vector3(0, 0, distance),
            Target = target,
            FieldOfView = fieldOfView,
            Far = distance * 10f,
        };
    }

    public readonly Matrix4x4 ToMatrix(PgRect viewport)
    {
        if (viewport.Width <= 0 || viewport.Height <= 0) return Matrix4x4.Identity;

        // Flip the projected y (y-up to RalnoNia's y-down screen space).
        var view = Matrix4x4.CreateLookAt(Position, Target, -Up);
        var projection = Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView, viewport.Width / viewport.Height, Near, Far);
        var transform = Matrix4x4.CreateScale(viewport.Width / 2f, viewport.Height / 2f, 1) *
                        Matrix4x4.CreateTranslation(viewport.Center.X, viewport.Center.Y, 0);
        // System.Numerics writes vectors as v * M.
        return view * projection * transform;
    }
}
