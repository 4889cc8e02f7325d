/*
 * Describes one insert or delete of a number of codepoints at a codepoint index. Once it has been
 * applied, AdjustLaterCursorsAndModifications moves the cursors and the other pending
 * modifications that lie after it, so they keep pointing at the same text.
 */
using RalnoNia.Debugging;
using RalnoNia.Memory;
using RalnoNia.Text;
using System;

namespace RalnoNia.Text
{
    public struct TextModification
    {
        public TextModificationType Type;
        public StringView Text;
        public long CodepointIndex;
        public long CodepointCount;

        public void AdjustLaterCursorsAndModifications(View<Cursor> allCursors, View<TextModification> allModifications)
        {
            for (int i = 0; i < allCursors.Count; i++)
            {
                ref Cursor cursor = ref allCursors[i];
                var cursorStart = cursor.Start.ResolveIndex();
                var cursorEnd = cursor.End.ResolveIndex();

                if (Type == TextModificationType.Delete)
                {
                    // A delete moves back only the positions strictly past the index, using the
                    // resolved index. For example, deleting 3 at 5 moves a cursor at 9 to 6 and
                    // leaves one at 5 unchanged.
                    if (cursorStart > CodepointIndex) cursor.Start.CharIndex -= Math.Min(CodepointCount, cursorStart - CodepointIndex);
                    if (cursorEnd > CodepointIndex) cursor.End.CharIndex -= Math.Min(CodepointCount, cursorEnd - CodepointIndex);
                }
                else if (Type == TextModificationType.Insert)
                {
                    // An insert moves positions at or past the index, so a caret sitting at the
                    // insertion point ends up after the new text. A trailing caret is also turned
                    // into a leading caret on the next char. For example, inserting 2 at 4 turns a
                    // trailing caret at 4 into a leading caret at 7.
                    if (cursorStart >= CodepointIndex)
                    {
                        cursor.Start.CharIndex += CodepointCount;
                        if (cursor.Start.CaretPosition == CaretPosition.Trailing)
                        {
                            cursor.Start.CharIndex += 1;
                            cursor.Start.CaretPosition = CaretPosition.Leading;
                        }
                    }
                    if (cursorEnd >= CodepointIndex)
                    {
                        cursor.End.CharIndex += CodepointCount;
                        if (cursor.End.CaretPosition == CaretPosition.Trailing)
                        {
                            cursor.End.CharIndex += 1;
                            cursor.End.CaretPosition = CaretPosition.Leading;
                        }
                    }
                }
            }

            for (int i = 0; i < allModifications.Count; i++)
            {
                ref TextModification mod = ref allModifications[i];
                // The comparison is strict, so a modification at the same index, including this
                // one if it is in the list, is left where it is.
                if (mod.CodepointIndex > this.CodepointIndex)
                {
                    if (Type == TextModificationType.Insert) mod.CodepointIndex += CodepointCount;
                    else if (Type == TextModificationType.Delete)
                    {
                        // A later delete that starts inside this one lands at its index and loses the part already deleted.
                        long shift = Math.Min(CodepointCount, mod.CodepointIndex - CodepointIndex);
                        if (mod.Type == TextModificationType.Delete)
                            mod.CodepointCount = Math.Max(0, mod.CodepointCount - (CodepointCount - shift));
                        mod.CodepointIndex -= shift;
                    }
                }
            }
        }
    }
}
