using System.Runtime.InteropServices;
using RalnoNia.Memory;
/// <summary>
/// Tells a node how it should AutoMeasure itself given an available size on a specific axis.
///<code>================
/// SizeMode Summary
/// ================
/// Pixels: Takes up a fixed number of pixels.
/// Ratio: Relation of width to height.
/// Percentage: Takes up a subset of the available parent size.
/// FitContent: Tries to fit into the available parent size.
/// Expand: Takes all the available parent size.</code>
/// </summary>
namespace RalnoNia
{
    [StructLayout(LayoutKind.Explicit)]
    public struct Size
    {
        public const int SIZE = 8;

        #region Fields
        [FieldOffset(0)] public SizeMode Type;

        [FieldOffset(4)] public float Value;
        [FieldOffset(4)] public int IndexOfProportions;
        #endregion

        #region ConstructorsFactories
        public Size(float value, SizeMode type)
        {
            this.IndexOfProportions = 0;
            this.Value = value;
            this.Type = type;
        }

        #endregion

        #region SizeFactory
        public static Size Fit => new Size(1, SizeMode.FitContent);
        public static Size Expand()
            => new Size(1, SizeMode.Expand);

        public static Size Expand(float weight)
            => new Size(weight, SizeMode.Expand);
        public static Size Percentage(float percentage)
            => new Size(percentage, SizeMode.Percentage);
        public static Size Pixels(float pixels)
            => new Size(pixels, SizeMode.Pixels);
        public static Size Ratio(float ratio)
            => new Size(ratio, SizeMode.Ratio);
        public static unsafe Size PercentOf(LayoutNode node, float percentage)
        {
            ref var entries = ref node.DataPtr->System->NodeData.PercentOfEntries;
            int sourceEntryIndex = (int)entries.Count;
            entries.Add(new() { TargetNode = node.DataPtr, Percentage = percentage });
            return new(0, SizeMode.PercentOf) { IndexOfProportions = sourceEntryIndex };
        }

        #endregion

        public static implicit operator Size(float val)
            => new Size(val, SizeMode.Pixels);
        public static implicit operator Size(SizeMode type)
            => new Size(0, type);

        public static bool operator ==(Size a, Size b)
            => a.Value == b.Value && a.Type == b.Type;
        public static bool operator !=(Size a, Size b)
            => a.Value != b.Value || a.Type != b.Type;
        public override string ToString()
        {
            return Type switch
            {
                SizeMode.Expand => $"Expand {Value}",
                SizeMode.FitContent => $"FitContent",
                SizeMode.Percentage => $"Percentage {Value}",
                SizeMode.Pixels => $"Pixels {Value}",
                SizeMode.Ratio => $"Ratio {Value}",
                SizeMode.FitLargestContentElement => $"FitLargestContentElement {Value}",
                SizeMode.Blend => $"Blend {Value}",
                SizeMode.PercentOf => $"PercentOf {IndexOfProportions}",
                _ => throw new Exception()
            };
        }
    }
}
