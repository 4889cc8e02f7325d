/*
 * Describes a margin as a mode plus one four-byte payload that holds either a float amount or an
 * int proportion index. Factories and implicit conversions build it, with a bare float meaning
 * pixels and a bare mode meaning a zero payload.
 */
using System.Runtime.InteropServices;

namespace RalnoNia
{
    [StructLayout(LayoutKind.Explicit)]
    public struct Margin
    {
        [FieldOffset(0)] public MarginMode Type;

        [FieldOffset(4)] public float Value;
        /// <summary>
        /// Shares offset 4 with Value, so writing either one overwrites the other. The constructor
        /// assigns this first only to satisfy definite assignment, and the Value write that follows
        /// replaces it.
        /// </summary>
        [FieldOffset(4)] public int IndexOfProportions;

        public Margin(float value, MarginMode type)
        {
            this.IndexOfProportions = 0;
            this.Value = value;
            this.Type = type;
        }


        public static Margin Percentage(float percentage)
         => new Margin(percentage, MarginMode.Percentage);
        public static Margin Pixels(float pixels)
         => new Margin(pixels, MarginMode.Pixels);
        public static implicit operator Margin(float val)
         => new Margin(val, MarginMode.Pixels);
        public static implicit operator Margin(MarginMode type)
         => new Margin(0, type);

        public static bool operator ==(Margin a, Margin b)
            => a.Value == b.Value && a.Type == b.Type;
        public static bool operator !=(Margin a, Margin b)
            => a.Value != b.Value || a.Type != b.Type;
        public override string ToString()
            => $"Type: {Type}, Value: {Value}";
    }
}
