using System.Numerics;

namespace RalnoNia
{
    public struct ScrollViewArgs
    {
        // have shortcuts for vertical, horizontal, and both
        ///<summary>
        ///Flags that determine scroll view behavior.
        ///</summary>
        public ScrollViewFlags Flags;

        ///<summary>
        ///Vertical scroll bar visibility settings. (hidden, auto-visible, always visible, always hidden)
        ///</summary>
        public ScrollBarVisibility VerticalBarVisibility = ScrollBarVisibility.Auto;
        ///<summary>
        ///Horizontal scroll bar visibility settings. (hidden, auto-visible, always visible, always hidden)
        ///</summary>
        public ScrollBarVisibility HorizontalBarVisibility = ScrollBarVisibility.Auto;

        ///<summary>
        ///The speed at which the scrollbar smoothly scrolls to the target value.
        ///</summary>
        public float SmoothScrollSpeed = 14f;

        ///<summary>
        ///Flags that determine for which scroll sources the smooth scrolling speed applies.
        ///Each can have different (custom) speeds, or no speed.
        ///</summary>
        public ScrollSource SmoothScrollFor =
            ScrollSource.WheelScroll |
            ScrollSource.VerticalScrollbarTrack | ScrollSource.HorizontalScrollbarTrack |
            ScrollSource.ChildScrollPropagation |
            ScrollSource.ScrollToPositionApi | ScrollSource.ScrollToRectApi | ScrollSource.ScrollLeastAmountToMakeRectVisibleApi |
            ScrollSource.ScrollToEndAndStickApi | ScrollSource.SpaceKey;

        public ScrollViewArgs()
        {
            Flags = ScrollViewFlags.Horizontal | ScrollViewFlags.Vertical | ScrollViewFlags.ShowScrollBars | ScrollViewFlags.AutoStickToEnd | ScrollViewFlags.PropagateScrollThroughParents;
        }

        public static ScrollViewArgs Vertical()
        {
            return new()
            {
                Flags = ScrollViewFlags.Vertical | ScrollViewFlags.ShowScrollBars | ScrollViewFlags.AutoStickToEnd | ScrollViewFlags.PropagateScrollThroughParents,
            };
        }
        public static ScrollViewArgs Horizontal()
        {
            return new()
            {
                Flags = ScrollViewFlags.Horizontal | ScrollViewFlags.ShowScrollBars | ScrollViewFlags.AutoStickToEnd | ScrollViewFlags.PropagateScrollThroughParents,
            };
        }
        public static ScrollViewArgs Both()
        {
            return new();
        }

    }
}
