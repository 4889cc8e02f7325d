/*
 * Applying one 'name = value;' property declaration to the style or conditional modifier being
 * read: the name picks the property (or the properties a shorthand such as 'margin' sets) and the
 * parser for its value type; a constant value is stored in the scope's value slots, a dynamic one
 * has already been stored as a property program by ExpectPropertyExpression.
 */
using System.Numerics;
using RalnoNia.Internal;

namespace RalnoNia;

public unsafe partial struct StyleSheet
{
    public static unsafe partial class Parser
    {
        /// <summary>
        /// Returns false when the value fails to parse or the name is unknown. In that case an
        /// error has usually been logged already. The range from nameStart to setModeStart marks
        /// the property name in errors. For "margin-x = 4;" the name selects ApplyMargin with
        /// MarginLeft and MarginRight, and Set then stores the same value in both slots.
        /// </summary>
        internal static bool ReadAndApplyProperty(ref Reader reader, ReadOnlySpan<char> name, Reader.Position nameStart, Reader.Position setModeStart)
        {
            // Shorthands pass several flags together, and Set stores the one parsed value once for
            // each flag. So "margin" fills four slots and "padding" fills four slots.
            const StyleFlags Margins = StyleFlags.MarginLeft | StyleFlags.MarginRight | StyleFlags.MarginTop | StyleFlags.MarginBottom;
            const StyleFlags Paddings = StyleFlags.PaddingLeft | StyleFlags.PaddingRight | StyleFlags.PaddingTop | StyleFlags.PaddingBottom;
            switch (name)
            {
                // Because of the &&, Set runs only when the parse reports success, so a failed
                // value stores nothing.
                case Z_INDEX: return ParseInt32PropertyValue(ref reader, StyleFlags.ZIndex, out var zIndex) && Set(ref reader, StyleFlags.ZIndex, zIndex);
                case TEXT_SIZE: return ApplyFloat(ref reader, StyleFlags.FontSize);
                case LINE_HEIGHT: return ApplyFloat(ref reader, StyleFlags.LineHeight);
                case ROTATION: return ApplyFloat(ref reader, StyleFlags.Rotation);
                case CONTENT_ALIGN_X: return ApplyFloat(ref reader, StyleFlags.ContentAlignX);
                case CONTENT_ALIGN_Y: return ApplyFloat(ref reader, StyleFlags.ContentAlignY);
                // "content-align" takes a single float and applies it to both axes.
                case CONTENT_ALIGN: return ApplyFloat(ref reader, StyleFlags.ContentAlignX | StyleFlags.ContentAlignY);
                case CONTENT_PERCENTAGE: return ApplyFloat(ref reader, StyleFlags.ContentPercentage);
                case TEXT_COLOR: return ParseColorPropertyValue(ref reader, StyleFlags.TextColor, out var textColor) && Set(ref reader, StyleFlags.TextColor, textColor);
                case BLEND_COLOR: return ParseColorPropertyValue(ref reader, StyleFlags.BlendColor, out var blendColor) && Set(ref reader, StyleFlags.BlendColor, blendColor);
                case BG_COLOR: return ParseColorPropertyValue(ref reader, StyleFlags.BackgroundColor, out var bgColor) && Set(ref reader, StyleFlags.BackgroundColor, bgColor);
                case TEXT_ALIGN: return ApplyVector2(ref reader, StyleFlags.TextAlign);
                case TEXT_OFFSET: return ApplyVector2(ref reader, StyleFlags.TextOffset);
                case TRANSLATE: return ApplyVector2(ref reader, StyleFlags.Translate);
                case SCALE: return ApplyVector2(ref reader, StyleFlags.Scale);
                case SCALE_PIVOT: return ApplyVector2(ref reader, StyleFlags.ScalePivot);
                case ROTATION_PIVOT: return ApplyVector2(ref reader, StyleFlags.RotationPivot);
                case CLIP_CONTENT: return ParseClipContentPropertyValue(ref reader, StyleFlags.ClipContent, out var clip) && Set(ref reader, StyleFlags.ClipContent, clip);
                case WIDTH: return ApplySize(ref reader, StyleFlags.Width);
                case HEIGHT: return ApplySize(ref reader, StyleFlags.Height);
                case MIN_WIDTH: return ApplySize(ref reader, StyleFlags.MinWidth);
                case MIN_HEIGHT: return ApplySize(ref reader, StyleFlags.MinHeight);
                case MAX_WIDTH: return ApplySize(ref reader, StyleFlags.MaxWidth);
                case MAX_HEIGHT: return ApplySize(ref reader, StyleFlags.MaxHeight);
                case GAP: return ApplyGap(ref reader, StyleFlags.GapX | StyleFlags.GapY);
                case GAP_X: return ApplyGap(ref reader, StyleFlags.GapX);
                case GAP_Y: return ApplyGap(ref reader, StyleFlags.GapY);
                case MARGIN: return ApplyMargin(ref reader, Margins);
                case MARGIN_X: return ApplyMargin(ref reader, StyleFlags.MarginLeft | StyleFlags.MarginRight);
                case MARGIN_Y: return ApplyMargin(ref reader, StyleFlags.MarginTop | StyleFlags.MarginBottom);
                case MARGIN_LEFT: return ApplyMargin(ref reader, StyleFlags.MarginLeft);
                case MARGIN_RIGHT: return ApplyMargin(ref reader, StyleFlags.MarginRight);
                case MARGIN_TOP: return ApplyMargin(ref reader, StyleFlags.MarginTop);
                case MARGIN_BOTTOM: return ApplyMargin(ref reader, StyleFlags.MarginBottom);
                case PADDING: return ApplyPadding(ref reader, Paddings);
                case PADDING_X: return ApplyPadding(ref reader, StyleFlags.PaddingLeft | StyleFlags.PaddingRight);
                case PADDING_Y: return ApplyPadding(ref reader, StyleFlags.PaddingTop | StyleFlags.PaddingBottom);
                case PADDING_LEFT: return ApplyPadding(ref reader, StyleFlags.PaddingLeft);
                case PADDING_RIGHT: return ApplyPadding(ref reader, StyleFlags.PaddingRight);
                case PADDING_TOP: return ApplyPadding(ref reader, StyleFlags.PaddingTop);
                case PADDING_BOTTOM: return ApplyPadding(ref reader, StyleFlags.PaddingBottom);
                case WRAP: return ParseUInt32PropertyValue(ref reader, StyleFlags.Wrap, out var wrap) && Set(ref reader, StyleFlags.Wrap, wrap);
                case FLOW_DIR: return ParseAxisPropertyValue(ref reader, StyleFlags.FlowDir, out var axis) && Set(ref reader, StyleFlags.FlowDir, axis);
                case POSITION_TYPE: return ParsePositionTypePropertyValue(ref reader, StyleFlags.PositionType, out var positionType) && Set(ref reader, StyleFlags.PositionType, positionType);
                case POS_X: return ParseRelativePosPropertyValue(ref reader, StyleFlags.PosX, out var posX) && Set(ref reader, StyleFlags.PosX, posX);
                case POS_Y: return ParseRelativePosPropertyValue(ref reader, StyleFlags.PosY, out var posY) && Set(ref reader, StyleFlags.PosY, posY);
                case SPACING: return ParseSpacingPropertyValue(ref reader, StyleFlags.Spacing, out var spacing) && Set(ref reader, StyleFlags.Spacing, spacing);
                case CONTENT_OFFSET_X: return ParseOffsetPropertyValue(ref reader, StyleFlags.ContentOffsetX, out var offsetX) && Set(ref reader, StyleFlags.ContentOffsetX, offsetX);
                case CONTENT_OFFSET_Y: return ParseOffsetPropertyValue(ref reader, StyleFlags.ContentOffsetY, out var offsetY) && Set(ref reader, StyleFlags.ContentOffsetY, offsetY);
                // "text-content" does not go through Set. It is stored with TextContent on the
                // current style directly.
                case TEXT_CONTENT:
                    if (!ParseStringPropertyValue(ref reader, out var text))
                        return false;
                    // This check runs after the string has been parsed, so the reader is already
                    // past the value when the condition error is logged.
                    if (reader.CurrentModifier.DataPtr != null)
                    {
                        reader.LogErrorAtPositionFromTo($"'{TEXT_CONTENT}' can only be set on a style, not in a condition.", nameStart, setModeStart);
                        return false;
                    }
                    reader.CurrentStyle->TextContent(text);
                    return true;
                // The name is written here as a literal rather than as one of the name constants.
                // The shape goes through CurrentScope_SetShape, which picks the modifier or the
                // style using the same DataPtr test that Set uses. The pointer that
                // CurrentScope_SetShape returns is not kept.
                case "bg-shape":
                    if (!ParseShape(ref reader, out var shape))
                        return false;
                    reader.CurrentScope_SetShape(name, shape);
                    return true;
                default:
                    // Both the message and the list of valid names come from AllStyleProperties.
                    // The logged range is the same one used for the text-content error.
                    reader.LogErrorAtPositionFromTo($"Unknown style property '{name}'.", $"Valid properties are: {string.Join(", ", AllStyleProperties)}.", nameStart, setModeStart);
                    return false;
            }
        }

        /// <summary>
        /// Each helper passes the same flags to the parser and to Set. A shorthand's combined flags
        /// therefore reach both the parse and the store.
        /// </summary>
        static bool ApplyFloat(ref Reader reader, StyleFlags flags) => ParseFloatPropertyValue(ref reader, flags, out var value) && Set(ref reader, flags, value);
        static bool ApplyVector2(ref Reader reader, StyleFlags flags) => ParseVector2PropertyValue(ref reader, flags, out var value) && Set(ref reader, flags, value);
        static bool ApplySize(ref Reader reader, StyleFlags flags) => ParseSizePropertyValue(ref reader, flags, out var value) && Set(ref reader, flags, value);
        static bool ApplyGap(ref Reader reader, StyleFlags flags) => ParseGapPropertyValue(ref reader, flags, out var value) && Set(ref reader, flags, value);
        static bool ApplyMargin(ref Reader reader, StyleFlags flags) => ParseMarginPropertyValue(ref reader, flags, out var value) && Set(ref reader, flags, value);
        static bool ApplyPadding(ref Reader reader, StyleFlags flags) => ParsePaddingPropertyValue(ref reader, flags, out var value) && Set(ref reader, flags, value);

        /// <summary>Stores the value for every property in flags, in the modifier being read or else the style.</summary>
        static bool Set<T>(ref Reader reader, StyleFlags flags, T value) where T : unmanaged
        {
            StyleFlags flag;
            // The loop visits each set bit from lowest to highest. Clearing the visited bit ends
            // the loop once no bits remain, and a flags value of 0 stores nothing.
            for (var remaining = flags; remaining != 0; remaining &= ~flag)
            {
                // In two's complement, ~x + 1 equals -x, so the AND keeps only the lowest set bit.
                // For example, remaining 0b1100 gives flag 0b0100.
                flag = remaining & (~remaining + 1);
                // This is the number of value slots that the flag's data takes up.
                var slots = StyleFlagInfo.GetByteSizeOfFlag(flag) / StyleFlagInfo.BytesPerSlot;
                // This builds a mask of "slots" consecutive bits starting at the flag's own bit.
                // For a flag at bit 3 with 2 slots: (1 << 2) - 1 = 0b11, and shifting it left by 3
                // gives 0b11000.
                var slotBits = ((1UL << slots) - 1) << BitOperations.TrailingZeroCount((ulong)flag);
                // These are all the bits below the flag. For flag 0b1000 the value is 0b0111.
                var lowerBits = (ulong)flag - 1;
                // Inside a condition the value goes to the modifier being read. Otherwise it goes
                // to the current style.
                if (reader.CurrentModifier.DataPtr != null)
                {
                    reader.CurrentModifier.GetOrCreateValue<T>(flag, slotBits, lowerBits, slots).Value = value;
                    // The version of the modifier's owning style is bumped, not the version of
                    // CurrentStyle.
                    reader.CurrentModifier.DataPtr->OwningStyle->IncrementVersion();
                }
                else
                {
                    var style = reader.CurrentStyle;
                    ref var data = ref style->Values.GetOrCreate<T>(flag, slotBits, lowerBits, slots, style->AllocationContext);
                    // The style path sets both BaseValue and RuntimeValue, while the modifier path
                    // sets only Value.
                    data.BaseValue = value;
                    data.RuntimeValue = value;
                    style->IncrementVersion();
                }
            }
            // Set itself never reports failure, so a false result from the Apply helpers comes
            // only from the parse step.
            return true;
        }
    }
}
