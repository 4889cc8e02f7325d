/*
 * Describes padding as a mode plus one four-byte payload that holds either a float amount or an
 * int proportion index. It is built through factories or implicit conversions, where a float means
 * pixels and a mode means a zero payload.
 */
using System.Runtime.InteropServices;

namespace RalnoNia
{
    [StructLayout(LayoutKind.Explicit)]
    public struct Padding
    {
        [FieldOffset(0)] public PaddingMode Type;

        [FieldOffset(4)] public float Value;
        /// <summary>
        /// Overlays Value at offset 4. The constructor writes it only to satisfy definite
        /// assignment, and the Value assignment that follows overwrites those bytes.
        /// </summary>
        [FieldOffset(4)] public int IndexOfProportions;

        public Padding(float value, PaddingMode type)
        {
            this.IndexOfProportions = 0;
            this.Value = value;
            this.Type = type;
        }

        public static Padding Percentage(float percentage)
         => new Padding(percentage, PaddingMode.Percentage);
        public static Padding Pixels(float pixels)
         => new Padding(pixels, PaddingMode.Pixels);
        public static implicit operator Padding(float val)
         => new Padding(val, PaddingMode.Pixels);
        public static implicit operator Padding(PaddingMode type)
         => new Padding(0, type);

        public static bool operator ==(Padding a, Padding b)
            => a.Value == b.Value && a.Type == b.Type;
        public static bool operator !=(Padding a, Padding b)
            => a.Value != b.Value || a.Type != b.Type;
        public override string ToString()
            => $"Type: {Type}, Value: {Value}";
    }
}
