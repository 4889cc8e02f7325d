/*
 * Sums up the outcome of a text edit. Two helpers reduce the list of modifications to the lowest
 * codepoint index touched and the highest end reached.
 */
using RalnoNia.Debugging;
using System;

namespace RalnoNia.Text
{
    public struct TextEditResult
    {
        /// <summary>
        /// When null, no modifications happened.
        /// </summary>
        public View<TextModification> Modifications;
        public bool Changed;

        public long MinChangedCodepointIndex()
        {
            // Both helpers return -1 when the list is empty, since no modification replaces the
            // starting value.
            var min = -1L;
            for (int i = 0; i < Modifications.Count; i++)
            {
                var idx = Modifications[i].CodepointIndex;
                if (min < 0 || idx < min) min = idx;
            }
            return min;
        }

        public long MaxChangedCodepointEnd()
        {
            var max = -1L;
            for (int i = 0; i < Modifications.Count; i++)
            {
                // Only a delete reaches past its index. An insert counts as ending at its own
                // index. For example, deleting 3 at 10 and inserting at 20 gives 20.
                var end = Modifications[i].CodepointIndex + (Modifications[i].Type == TextModificationType.Delete ? Modifications[i].CodepointCount : 0);
                if (end > max) max = end;
            }
            return max;
        }
    }
}
