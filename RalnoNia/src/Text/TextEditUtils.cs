/*
 * Builds a cursor context for laid-out text from the node's interactable, the top-left of the text
 * bounds and the text layout.
 */
using System.Numerics;
using RalnoNia.PlatformLayer;
using RalnoNia.Text;

namespace RalnoNia.Text
{
    public static partial class TextEditUtils
    {
        public static unsafe CursorContext GetTextCursorContext(this Gui gui, ref TextLayoutDataLayouted result)
        {
            return gui.GetTextCursorContext(result.LayoutNode.GetInteractable(), result.TextData.TextBounds.TopLeft, result.TextData.TextLayout);
        }
    }
}
