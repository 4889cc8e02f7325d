/*
 * Replays recorded property deltas to rebuild the glyph layout or visual properties in effect at a
 * given state index. It also defines the transformed unit quad that places one glyph. Each reader
 * keeps the properties built so far and the index of the next delta to apply. Callers repeat
 * AdvanceOneTowards until it returns false, and after that Properties holds the state for the
 * requested index. GlyphRect encodes a rectangle as a matrix that maps the unit square, and it
 * measures the axis-aligned bounds of that matrix after any transform.
 */
using RalnoNia.Internal;
using System.Numerics;

namespace RalnoNia
{
    public unsafe ref struct GlyphLayoutPropertyDeltaReader
    {
        public GlyphLayoutProperties Properties;
        View<GlyphLayoutPropertyDelta> PropertyDeltas;
        /// <summary>
        /// Number of deltas applied so far, which is also the index of the next delta to read.
        /// </summary>
        int CurrentPropertyStateIndex;

        public static GlyphLayoutPropertyDeltaReader Create(View<GlyphLayoutPropertyDelta> propertyDeltas)
         => new GlyphLayoutPropertyDeltaReader() { PropertyDeltas = propertyDeltas, CurrentPropertyStateIndex = 0 };
    
        /// <summary>
        /// Applies exactly one delta per call and returns true, or returns false once the target is
        /// reached. A target behind the current index resets to index 0 with default properties
        /// instead of stepping back. For example, going from 3 to 1 takes three calls: a reset,
        /// then applying delta 0, then false. The out type is None on false and on a reset. Delta
        /// types without a case still advance the index.
        /// </summary>
        public bool AdvanceOneTowards(int propertyStateIndex, out GlyphLayoutPropertyDelta.GlyphLayoutPropertyType type)
        {
            type = GlyphLayoutPropertyDelta.GlyphLayoutPropertyType.None;
            if (propertyStateIndex == CurrentPropertyStateIndex)
                return false;
            if (propertyStateIndex < CurrentPropertyStateIndex)
            {
                CurrentPropertyStateIndex = 0;
                Properties = default;
                return true;
            }
            var propertyNode = PropertyDeltas.GetPtr(CurrentPropertyStateIndex);
            type = propertyNode->Type;
            switch (type)
            {
                case GlyphLayoutPropertyDelta.GlyphLayoutPropertyType.Font:
                    Properties.Font = propertyNode->Font;
                    break;
                case GlyphLayoutPropertyDelta.GlyphLayoutPropertyType.UserData:
                    Properties.UserData = propertyNode->UserData;
                    break;

            }
            // Advancing even for unhandled types keeps the index aligned with the delta list.
            CurrentPropertyStateIndex++;
            return true; ;
        }
    }

    public unsafe ref struct GlyphVisualPropertyDeltaReader
    {
        public GlyphVisualProperties Properties;
        View<GlyphVisualPropertyDelta> PropertyDeltas;
        int CurrentPropertyStateIndex;

        public static GlyphVisualPropertyDeltaReader Create(View<GlyphVisualPropertyDelta> propertyDeltas)
         => new GlyphVisualPropertyDeltaReader() { PropertyDeltas = propertyDeltas, CurrentPropertyStateIndex = 0 };

        /// <summary>
        /// Works like the layout reader, resetting when the target is behind and applying one
        /// color, effect-range or user-data delta per call until the indices match.
        /// </summary>
        public bool AdvanceOneTowards(int propertyStateIndex, out GlyphVisualPropertyDelta.GlyphVisualPropertyType type)
        {
            type = GlyphVisualPropertyDelta.GlyphVisualPropertyType.None;
            if (propertyStateIndex == CurrentPropertyStateIndex)
                return false;
            if (propertyStateIndex < CurrentPropertyStateIndex)
            {
                CurrentPropertyStateIndex = 0;
                Properties = default;
                return true;
            }
            var propertyNode = PropertyDeltas.GetPtr(CurrentPropertyStateIndex);
            type = propertyNode->Type;
            switch (type)
            {
                case GlyphVisualPropertyDelta.GlyphVisualPropertyType.Color:
                    Properties.Color = propertyNode->Color;
                    break;
                case GlyphVisualPropertyDelta.GlyphVisualPropertyType.EffectRange:
                    Properties.EffectRange = propertyNode->EffectRange;
                    break;
                case GlyphVisualPropertyDelta.GlyphVisualPropertyType.UserData:
                    Properties.UserData = propertyNode->UserData;
                    break;
            }
            CurrentPropertyStateIndex++;
            return true;
        }
    }

    public struct GlyphRect
    {
        public Matrix4x4 Transform;
        public ushort FontGlyphIndex;
        public ushort RunPropIndex;
        /// <summary>
        /// Puts the width and height on the diagonal and the position in the translation row. This
        /// maps the unit square onto the rectangle. For example, with x 10, y 20, w 5 and h 8, the
        /// corner (1,1) lands on (15,28).
        /// </summary>
        public static Matrix4x4 AxisAlignedRect(float x, float y, float w, float h)
        {
            Matrix4x4 rect = Matrix4x4.Identity;
            rect.M11 = w;
            rect.M22 = h;
            rect.M41 = x;
            rect.M42 = y;
            return rect;
        }
        /// <summary>
        /// Transforms the four unit-square corners through Transform and takes their min and max.
        /// The result encloses the glyph even when the matrix rotates or skews it.
        /// </summary>
        public readonly PgRect GetWorldBounds()
        {
            Vector2 tl = PgMath.TransformPoint(new(0, 0), Transform);
            Vector2 tr = PgMath.TransformPoint(new(1, 0), Transform);
            Vector2 br = PgMath.TransformPoint(new(1, 1), Transform);
            Vector2 bl = PgMath.TransformPoint(new(0, 1), Transform);
            float minX = PgMath.Min(PgMath.Min(tl.X, tr.X), PgMath.Min(br.X, bl.X));
            float minY = PgMath.Min(PgMath.Min(tl.Y, tr.Y), PgMath.Min(br.Y, bl.Y));
            float maxX = PgMath.Max(PgMath.Max(tl.X, tr.X), PgMath.Max(br.X, bl.X));
            float maxY = PgMath.Max(PgMath.Max(tl.Y, tr.Y), PgMath.Max(br.Y, bl.Y));

            return new(minX, minY, maxX - minX, maxY - minY);
        }
        public override string ToString()
            => $"gid:{FontGlyphIndex} rp:{RunPropIndex} xf:{Transform}";
    }
}
