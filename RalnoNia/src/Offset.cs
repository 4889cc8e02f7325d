/*
 * Defines small value types that place a node: an offset, a parent-and-pivot relative position and
 * a gap. Offset and Gap each pair a mode with an amount, and Offset can also resolve itself to
 * pixels against a context size. RelativePos stores two fractions that can also be read together
 * as one Vector2. A bare float converts to pixels and a bare mode converts to a zero amount.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia
{
    public struct Offset
    {
        public float Value;
        public OffsetMode Type;
        /// <summary>
        /// Unlike in Margin and Gap, this field has its own storage and does not share bytes with
        /// Value.
        /// </summary>
        public int IndexOfProportions;

        public Offset(float value, OffsetMode type)
        {
            Value = value;
            Type = type;
            IndexOfProportions = 0;
        }
        /// <summary>
        /// Percentage treats Value as a fraction of the context. For example, 0.25 against 200
        /// gives 50. Every other mode returns Value unchanged, whatever the context size.
        /// </summary>
        public float Compute(float contextSize)
        {
            if (Type == OffsetMode.Percentage)
                return Value * contextSize;
            else
                return Value;
        }

        public static Offset Percentage(float percentage)
         => new(percentage, OffsetMode.Percentage);
        public static Offset Pixels(float pixels)
         => new(pixels, OffsetMode.Pixels);
        public static implicit operator Offset(float val)
         => new(val, OffsetMode.Pixels);
        public static implicit operator Offset(OffsetMode type)
         => new(0, type);

        public static bool operator ==(Offset a, Offset b)
            => a.Value == b.Value && a.Type == b.Type;
        public static bool operator !=(Offset a, Offset b)
            => a.Value != b.Value || a.Type != b.Type;
        public override string ToString()
            => $"Type: {Type}, Value: {Value}";
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct RelativePos
    {
        /// <summary>
        /// Values.X overlays ParentPercentageOffset and Values.Y overlays PivotPercentageOffset, so
        /// the equality operators compare both fractions through this one vector.
        /// </summary>
        [FieldOffset(0)]
        public Vector2 Values;
        [FieldOffset(0)]
        public float ParentPercentageOffset;
        [FieldOffset(4)]
        public float PivotPercentageOffset;

        public RelativePos(float parentPercentageOffset, float pivotPercentageOffset)
        {
            // Values is assigned first only to satisfy definite assignment. The two writes that
            // follow fill both of its halves.
            Values = new();
            ParentPercentageOffset = parentPercentageOffset;
            PivotPercentageOffset = pivotPercentageOffset;
        }


        public static bool operator ==(RelativePos a, RelativePos b)
            => a.Values == b.Values;
        public static bool operator !=(RelativePos a, RelativePos b)
            => a.Values != b.Values;
        public override string ToString()
            => $"ParentPercentageOffset: {ParentPercentageOffset}, PivotPercentageOffset: {PivotPercentageOffset}";
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct Gap
    {
        [FieldOffset(0)]
        public GapMode Type;

        [FieldOffset(4)]
        public float Value;
        /// <summary>
        /// Overlays Value, as it does in Margin, so only one of the two can hold a meaningful value
        /// at a time.
        /// </summary>
        [FieldOffset(4)]
        public int IndexOfProportions;

        public Gap(float value, GapMode type)
        {
            this.IndexOfProportions = 0;
            this.Value = value;
            this.Type = type;
        }

        public static Gap Percentage(float percentage)
         => new Gap(percentage, GapMode.Percentage);
        public static Gap Pixels(float pixels)
         => new Gap(pixels, GapMode.Pixels);
        public static implicit operator Gap(float val)
         => new Gap(val, GapMode.Pixels);
        public static implicit operator Gap(GapMode type)
         => new Gap(0, type);

        public static bool operator ==(Gap a, Gap b)
            => a.Value == b.Value && a.Type == b.Type;
        public static bool operator !=(Gap a, Gap b)
            => a.Value != b.Value || a.Type != b.Type;
        public override string ToString()
            => $"Type: {Type}, Value: {Value}";
    }
}
