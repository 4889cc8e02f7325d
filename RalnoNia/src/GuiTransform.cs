/*
 * Holds a planar transform matrix, its inverse, and the mouse input mapped into local space
 * through that inverse. Default builds an identity transform with raw input. CreateTransform
 * either composes a matrix with the current gui.State.Transform or uses it directly, then inverts
 * it and recomputes the input. Pixel alignment rounds a coordinate in transformed space and maps
 * it back. ToString shows a translation, scale and rotation form when the matrix decomposes into
 * one.
 */
using System.Numerics;

namespace RalnoNia
{
    public partial struct GuiTransform : IEquatable<GuiTransform>
    {
        public static GuiTransform Default(Gui gui) => new()
        {
            Transform = Matrix4x4.Identity,
            TransformInverse = Matrix4x4.Identity,
            Input = new()
            {
                MouseDelta = gui.InputSystem.UntransformedMouseDelta,
                MousePosition = gui.InputSystem.UntransformedMousePosition,
                Gui = gui,
            },
        };

        /*
        * m is row-major:
        * [M11 M12 M13 M14
        *  M21 M22 M23 M24
        *  M31 M32 M33 M34
        *  M41 M42 M43 M44]
        */

        private float scaleX
        {
            // The length of the first row gives the X axis scale whatever the rotation, since
            // rotation does not change that length.
            get
            {
                float a = Transform.M11, b = Transform.M12;
                return PgMath.Sqrt(a * a + b * b);
            }
        }

        private float scaleY
        {
            get
            {
                float c = Transform.M21, d = Transform.M22;
                return PgMath.Sqrt(c * c + d * d);
            }
        }

        private float translateX => Transform.M41;
        private float translateY => Transform.M42;

        private float invScaleX => 1f / scaleX;
        private float invScaleY => 1f / scaleY;

        /// <summary>
        /// Rounds in transformed space and maps back, using only this axis's scale and translation.
        /// For example, scale 2, translation 0.3 and x = 1.2 give 2.7, which rounds to 3, and (3 -
        /// 0.3) / 2 = 1.35.
        /// </summary>
        public float AlignToPixelsX(float x)
        {
            return (PgMath.Round(scaleX * x + translateX) - translateX) * invScaleX;
        }
        public float AlignToPixelsY(float y)
        {
            return (PgMath.Round(scaleY * y + translateY) - translateY) * invScaleY;
        }

        /// <summary>
        /// Same as the single-argument form, and also returns how far the value moved. In the
        /// example above the delta is 0.15.
        /// </summary>
        public float AlignToPixelsX(float x, out float delta)
        {
            float aligned = (PgMath.Round(scaleX * x + translateX) - translateX) * invScaleX;
            delta = aligned - x;
            return aligned;
        }

        public float AlignToPixelsY(float y, out float delta)
        {
            float aligned = (PgMath.Round(scaleY * y + translateY) - translateY) * invScaleY;
            delta = aligned - y;
            return aligned;
        }


        public Vector2 AlignToPixels(Vector2 screenPos)
        {
            screenPos.X = AlignToPixelsX(screenPos.X);
            screenPos.Y = AlignToPixelsY(screenPos.Y);
            return screenPos;
        }

        public override bool Equals(object? obj) =>
            obj is GuiTransform other && Equals(other);

        /// <summary>
        /// Succeeds only for an XY affine matrix made of translation, rotation and non-zero scale
        /// with perpendicular axes. Otherwise it returns false, with rotation 0 and default scale.
        /// The translation is always filled in, even on failure.
        /// </summary>
        public static bool TryDecomposeTRS(Matrix4x4 m, out Vector2 translation, out float rotationRad, out Vector2 scale)
        {
            // Translation from M41, M42
            translation = new Vector2(m.M41, m.M42);

            // Check for any 3D rotation / skew: we only handle XY affine TRS
            // Third row and third column must be (0,0,1,0), last column (0,0,0,1)
            if (m.M13 != 0f || m.M14 != 0f || m.M23 != 0f || m.M24 != 0f ||
                m.M31 != 0f || m.M32 != 0f || m.M33 != 1f || m.M34 != 0f ||
                m.M43 != 0f || m.M44 != 1f)
            {
                rotationRad = 0;
                scale = default;
                return false;
            }

            float m11 = m.M11, m12 = m.M12;
            float m21 = m.M21, m22 = m.M22;

            // Compute X scale from first row
            float scaleX = PgMath.Sqrt(m11 * m11 + m12 * m12);
            if (scaleX < 1e-5f)
            {
                rotationRad = 0;
                scale = default;
                return false;
            }

            // Normalize first row
            m11 /= scaleX;
            m12 /= scaleX;

            // Check second row is orthogonal
            if (PgMath.Abs(m11 * m21 + m12 * m22) > 1e-5f)
            {
                rotationRad = 0;
                scale = default;
                return false; // skewed, not pure TRS
            }

            float scaleY = PgMath.Sqrt(m21 * m21 + m22 * m22);
            if (scaleY < 1e-5f)
            {
                rotationRad = 0;
                scale = default;
                return false;
            }

            // Compute rotation angle from normalized first row
            rotationRad = PgMath.Atan2(m12, m11);

            scale = new Vector2(scaleX, m11 * m22 - m12 * m21 < 0f ? -scaleY : scaleY);
            return true;
        }

        public override string ToString()
        {
            Matrix4x4 m = Transform;

            if (TryDecomposeTRS(m, out Vector2 t, out float rot, out Vector2 s))
            {
                // Exact comparisons, so a decomposed scale of 0.9999 is not reported as identity.
                if (t == default && s == new Vector2(1) && rot == 0)
                    return "Identity";

                string result = "";
                // Zero parts are left out. For example, translation (10,5) with unit scale and no
                // rotation gives "P:(10, 5)", and the rotation is printed in radians.
                if (t != default) result += $"P:({t.X:0.##}, {t.Y:0.##})";
                if (s != new Vector2(1, 1))
                {
                    if (result.Length > 0) result += ", ";
                    result += $"S({s.X:0.##}, {s.Y:0.##})";
                }
                if (rot != 0)
                {
                    if (result.Length > 0) result += ", ";
                    result += $"R:{rot:0.##}";
                }
                return result;
            }
            else
            {
                // fallback to raw matrix print
                return m.ToString();
            }
        }


        /// <summary>
        /// Also compares the perspective fields, while the hash uses only Transform and Input.
        /// Equal values therefore still hash alike.
        /// </summary>
        public bool Equals(GuiTransform other) =>
           Transform.Equals(other.Transform) &&
           Input.Equals(other.Input) &&
           PerspectiveDistance == other.PerspectiveDistance &&
           PerspectiveOrigin == other.PerspectiveOrigin;

        public override int GetHashCode() =>
            HashCode.Combine(Transform, Input);

        public static bool operator ==(GuiTransform left, GuiTransform right) => left.Equals(right);

        public static bool operator !=(GuiTransform left, GuiTransform right) => !left.Equals(right);

        public Vector2 ComputePixelSize() => PgMath.ComputeAxisScalesAt(TransformInverse, PerspectiveOrigin);
        /// <summary>
        /// Maps the local position through Transform first, then measures axis scales of the
        /// inverse at that point, unlike ComputePixelSize, which measures at PerspectiveOrigin.
        /// </summary>
        public Vector2 ComputePixelSizeAt(Vector2 position) => PgMath.ComputeAxisScalesAt(TransformInverse, PgMath.TransformPoint(position, Transform));

        public void ComputeTransformedInput(Gui gui)
        {
            Input.Gui = gui;

            Input.MousePosition = PgMath.TransformPoint(gui.InputSystem.UntransformedMousePosition, TransformInverse);
            // The untransformed position is passed with the delta so that the mapping of motion
            // can depend on where it took place.
            Input.MouseDelta = PgMath.TransformDelta(gui.InputSystem.UntransformedMouseDelta, gui.InputSystem.UntransformedMousePosition, TransformInverse);
        }

        public static GuiTransform CreateTransform(Gui gui, Matrix4x4 mtx, bool multiplyInCurrentTransform = true)
        {
            GuiTransform transform = default;

            transform.PerspectiveDistance = gui.State.Transform.PerspectiveDistance;
            transform.PerspectiveOrigin = gui.State.Transform.PerspectiveOrigin;

            // In the System.Numerics row-vector convention, a point is multiplied by the current
            // matrix before mtx.
            if (multiplyInCurrentTransform)
                transform.Transform = gui.State.Transform.Transform * mtx;
            else transform.Transform = mtx;

            // Invert affine
            if (!PgMath.InvertPlaneTransform(transform.Transform, out transform.TransformInverse))
                transform.TransformInverse = new Matrix4x4 { M41 = float.MaxValue, M42 = float.MaxValue, M44 = 1 };

            // Must run after the inverse is set, since the local mouse values are derived from it.
            transform.ComputeTransformedInput(gui);
            return transform;
        }
    }

    public partial struct TransformedInput : IEquatable<TransformedInput>
    {
        /// <summary>
        /// Returns a reference into the live input system, so queries read current device state
        /// rather than a copy.
        /// </summary>
        public ref InputDevices Devices => ref Gui.InternalData.InputSystem.Devices;

        /// <summary>
        /// Scroll and key and button queries go straight to the devices, without the transform.
        /// Only MousePosition and MouseDelta are mapped to local space.
        /// </summary>
        public Vector2 ScrollDelta => Devices.Mouse.ScrollDelta;

        public bool OnKeyUp(Key key) => Devices.Keyboard.OnKeyUp(key);
        public bool OnKeyDown(Key key) => Devices.Keyboard.OnKeyDown(key);
        public bool OnKeyHold(Key key) => Devices.Keyboard.OnKeyHold(key);
        public bool OnKeyDownWithRepeat(Key key) => Devices.Keyboard.OnKeyDownWithRepeat(key);

        public bool OnMouseDown(MouseButtons button) => Devices.Mouse.OnButtonDown(button);
        public bool OnMouseUp(MouseButtons button) => Devices.Mouse.OnButtonUp(button);
        public bool OnMouseHold(MouseButtons button) => Devices.Mouse.OnButtonHold(button);

        public bool OnMouseDown(int button) => Devices.Mouse.OnButtonDown(button);
        public bool OnMouseUp(int button) => Devices.Mouse.OnButtonUp(button);
        public bool OnMouseHold(int button) => Devices.Mouse.OnButtonHold(button);

        /// <summary>
        /// Equality and hashing consider only the mapped mouse position and delta, not Gui.
        /// </summary>
        public bool Equals(TransformedInput other) =>
            MousePosition.Equals(other.MousePosition) &&
            MouseDelta.Equals(other.MouseDelta);

        public override bool Equals(object? obj) =>
            obj is TransformedInput other && Equals(other);

        public override int GetHashCode() =>
            HashCode.Combine(MousePosition, MouseDelta);

        public static bool operator ==(TransformedInput left, TransformedInput right) => left.Equals(right);
        public static bool operator !=(TransformedInput left, TransformedInput right) => !left.Equals(right);
    }
}
