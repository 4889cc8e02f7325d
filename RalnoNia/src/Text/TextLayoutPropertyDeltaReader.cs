/*
 * Rebuilds the layout properties in effect at a given state index by replaying an ordered list of
 * deltas, each of which sets one property. The reader remembers how far it has replayed. Moving
 * forward applies only the deltas from there to the target, while moving backward starts again
 * from defaults. Calls made in rising index order therefore cost the least. As a ref struct it
 * lives only on the stack of the code walking the text.
 */
using RalnoNia.Memory;
using System;
using System.Numerics;

namespace RalnoNia.Text
{
    public ref struct TextLayoutPropertyDeltaReader
    {
        /// <summary>
        /// Holds the result of the last UpdateProperties call, and default before the first one.
        /// </summary>
        public TextLayoutProperties Properties;

        /// <summary>
        /// A borrowed view; the reader neither copies nor frees it.
        /// </summary>
        private View<TextLayoutPropertyDelta> PropertyDeltas;

        /// <summary>
        /// Index of the last delta applied. The loop starts from it, so that delta is applied again
        /// on the next call, which is harmless because it only assigns the same value again.
        /// </summary>
        private int CurrentPropertyStateIndex;

        public static TextLayoutPropertyDeltaReader Create(View<TextLayoutPropertyDelta> propertyDeltas)
        {
            return new TextLayoutPropertyDeltaReader
            {
                PropertyDeltas = propertyDeltas,
                CurrentPropertyStateIndex = 0,
            };
        }

        public unsafe void UpdateProperties(int propertyStateIndex)
        {
            // Deltas only overwrite fields and cannot be undone, so going back means resetting to
            // defaults and replaying from 0. For example, at 10 asking for 3 resets and applies
            // deltas 0 to 3.
            if (propertyStateIndex < CurrentPropertyStateIndex)
            {
                CurrentPropertyStateIndex = 0;
                Properties = default;
            }
            // NOTE: We do not use View.Slice(start, end) since that is always relative to the 0th item, but we already have a pointer here
            // so its faster to just do the arithmetic.
            var start = PropertyDeltas.GetPtr(CurrentPropertyStateIndex);
            // The end is inclusive, so propertyStateIndex must address an existing delta. From 2
            // to 5 the loop applies 2, 3, 4 and 5; asking for the current index reapplies that
            // single delta.
            var end = PropertyDeltas.GetPtr(propertyStateIndex);
            for (var delta = start; delta <= end; delta++)
            {
                // Each delta's type says which single field it sets. A later delta of the same
                // type overwrites an earlier one, so the last delta of each type up to the target
                // wins. Unknown types change nothing.
                switch (delta->Type)
                {
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.Font:
                        Properties.Font = delta->Font;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.FontSize:
                        Properties.FontSize = delta->FontSize;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.ParagraphAdvanceAlign:
                        Properties.ParagraphAdvanceAlign = delta->ParagraphAdvanceAlign;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.ParagraphCrossAlign:
                        Properties.ParagraphCrossAlign = delta->ParagraphCrossAlign;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.TextAdvanceOffset:
                        Properties.TextAdvanceOffset = delta->TextAdvanceOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.TextCrossOffset:
                        Properties.TextCrossOffset = delta->TextCrossOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.GlyphAdvanceOffset:
                        Properties.GlyphAdvanceOffset = delta->GlyphAdvanceOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.WhitespaceAdvanceOffset:
                        Properties.WhitespaceAdvanceOffset = delta->WhitespaceAdvanceOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.BaselineCrossOffset:
                        Properties.BaselineCrossOffset = delta->BaselineCrossOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.ParagraphFirstLineAdvanceOffset:
                        Properties.ParagraphFirstLineAdvanceOffset = delta->ParagraphFirstLineAdvanceOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.ParagraphBodyLineAdvanceOffset:
                        Properties.ParagraphBodyLineAdvanceOffset = delta->ParagraphBodyLineAdvanceOffset;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.TabAdvanceSize:
                        Properties.TabAdvanceSize = delta->TabAdvanceSize;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.ParagraphCrossGap:
                        Properties.ParagraphCrossGap = delta->ParagraphCrossGap;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.ParagraphJustifyMode:
                        Properties.ParagraphJustifyMode = delta->ParagraphJustifyModeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.LineCrossSize:
                        Properties.LineCrossSize = delta->LineCrossSizeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.LineLeadingTrimMode:
                        Properties.LineLeadingTrimMode = delta->LineLeadingTrimModeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.LineTruncation:
                        Properties.LineTruncation = delta->LineTruncationValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.LineOverflowMode:
                        Properties.LineOverflowMode = delta->LineOverflowModeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.LineBreakMode:
                        Properties.LineBreakMode = delta->LineBreakModeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.LineFeedMode:
                        Properties.LineFeedMode = delta->LineFeedModeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.TextCaseMode:
                        Properties.TextCaseMode = delta->TextCaseModeValue;
                        break;
                    case TextLayoutPropertyDelta.TextLayoutPropertyType.TextFrame:
                        Properties.TextFrame = delta->TextFrameValue;
                        break;
                    default:
                        break;
                }
            }
            // Saved so that the next call going forward starts here instead of at 0.
            CurrentPropertyStateIndex = propertyStateIndex;
        }
    }
}
