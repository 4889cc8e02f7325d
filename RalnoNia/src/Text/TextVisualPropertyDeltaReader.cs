/*
 * Rebuilds the text colour in effect at a state index by replaying colour deltas in order. Like
 * the layout reader, it moves forward from its last index and resets to defaults when asked for an
 * earlier one.
 */
using RalnoNia.Memory;

namespace RalnoNia.Text
{
    public ref struct TextVisualPropertyDeltaReader
    {
        public TextVisualProperties Properties;
        private View<TextVisualPropertyDelta> Deltas;
        private int CurrentStateIndex;

        public static TextVisualPropertyDeltaReader Create(View<TextVisualPropertyDelta> deltas)
        {
            return new TextVisualPropertyDeltaReader
            {
                Deltas = deltas,
                CurrentStateIndex = 0,
            };
        }

        public unsafe void UpdateProperties(int stateIndex)
        {
            // With no deltas the call returns before touching anything, so Properties stays at its
            // default and the index stays 0.
            if (Deltas.Count == 0)
                return;

            // A colour delta cannot be undone, so an earlier index resets to defaults and replays
            // from 0.
            if (stateIndex < CurrentStateIndex)
            {
                CurrentStateIndex = 0;
                Properties = default;
            }
            // NOTE: We do not use View.Slice(start, end) since that is always relative to the 0th item, but we already have a pointer here
            // so its faster to just do the arithmetic.
            var start = Deltas.GetPtr(CurrentStateIndex);
            var end = Deltas.GetPtr(stateIndex);
            // Inclusive of both ends, so stateIndex must address an existing delta. Types other
            // than Color are ignored.
            for (var delta = start; delta <= end; delta++)
            {
                switch (delta->Type)
                {
                    case TextVisualPropertyDelta.TextVisualPropertyType.Color:
                        Properties.TextColor = delta->Color;
                        break;
                    default:break;
                }
            }
            CurrentStateIndex = stateIndex;
        }
    }
}
