/*
 * Font vertical metrics in pixels. Line height is ascent plus gap minus descent, so 12, 2 and -4
 * give 18.
 */
namespace RalnoNia.Text
{
    /// <summary>
    /// NOTE: Values are pixel adjusted.
    /// </summary>
    public struct PgFontVerticalMetrics
    {
        public float Scale;
        public float AscentPx;
        public float DescentPx;
        public float LineGapPx;
        public float XHeightPx;

        public float CalculateLineHeight()
        {
            return AscentPx + LineGapPx - DescentPx;
        }
    }
}
