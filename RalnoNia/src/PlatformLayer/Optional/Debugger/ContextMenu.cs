/*
 * Draws a debugger context menu on top of a DebuggerPopup, which holds all open and closed state.
 * Open and Close switch that popup. Each frame, TryEnter enters the popup, raises its z-index,
 * advances a stored fade-in opacity, draws the framed backdrop and hands back a Scope wrapping the
 * popup scope. While inside it, Item and Divider stack rows. Item asks about hover and click
 * first, then enters its node and paints the highlight before the icon and label, so the text sits
 * on top.
 */
using System.Numerics;

namespace RalnoNia.PlatformLayer.Optional.Debugger;

/// <summary>
/// A debugger-style context menu. Compose <see cref="Open"/>/<see cref="TryEnter"/>, several <see cref="Item"/> rows with <see cref="Divider"/> between groups,
/// then <see cref="Close"/> when the user picks an item or dismisses. The menu owns no selection state.
/// </summary>
public partial struct ContextMenu
{
    public const float ItemHeight = 26f;
    public const float DividerHeight = 10f;
    public const float Radius = 4f;
    public const float MenuWidth = 160f;
    public const float IconWidth = 18f;
    public const float IconGap = 6f;
    public const float Padding = 5f;

    public DebuggerPopup Popup;

    /// <summary>Opens the menu.</summary>
    public void Open(Gui gui) => Popup.Open(gui);

    /// <summary>Closes the menu.</summary>
    public void Close() => Popup.Close();

    /// <summary>Enters the menu, then fades it in. Returns <see langword="false"/> while closed.</summary>
    public bool TryEnter(Gui gui, out Scope scope) =>
        TryEnter(gui, new ContextMenuEnterArgs
        {
            Width = Size.Pixels(MenuWidth),
            Height = Size.Fit,
        }, out scope);

    /// <summary>Enters the menu, then fades it in. Returns <see langword="false"/> while closed.</summary>
    public bool TryEnter(Gui gui, in ContextMenuEnterArgs args, out Scope scope)
    {
        // The popup's padding of 5 matches the Padding constant, and the id is the same fixed
        // string for every instance.
        if (!Popup.TryEnter(gui, new DebuggerPopupEnterArgs
        {
            Id = "Debugger.ContextMenu",
            Width = args.Width,
            Height = args.Height,
            Padding = 5,
            MaxHeight = args.MaxHeight,
        }, out var popupScope))
        {
            // A closed menu yields a default scope, so callers must check the result before using
            // it.
            scope = default;
            return false;
        }

        // 998000 sorts the menu above any node with a lower z-index.
        gui.SetZIndex(998_000);

        // The float persists in per-node storage, starting at 0. SmoothLerp eases it toward 1 at
        // speed 10, so the menu fades in rather than appearing at full opacity.
        ref var opacity = ref gui.Storage.GetFloat(0f);
        Animations.SmoothLerp(gui, ref opacity, 1f, 10f);
        gui.SetOpacity(opacity);

        DrawMenuBackground(gui, popupScope.Node.Rect);

        scope = new Scope { PopupScope = popupScope };
        return true;
    }

    /// <summary>
    /// Surface-filled, ring-bordered, drop-shadowed backdrop.
    /// </summary>
    public static void DrawMenuBackground(Gui gui, PgRect rect)
    {
        // The shadow is offset 2 pixels down with zero blur and spread, giving a hard
        // strong-border edge under the panel, plus a 1-pixel stroke.
        gui.DrawSdRect(rect, Radius)
            .SolidColor(gui.GetDebuggerColors().surface)
            .OuterShadow(gui.GetDebuggerColors().borderStrong, new Vector2(0, 2), 0f, 0f)
            .Stroke(gui.GetDebuggerColors().borderStrong, 1f);
    }

    /// <summary>Places a menu row that returns <see langword="true"/> on the frame it is clicked. Entered inside <see cref="TryEnter"/>.</summary>
    public static bool Item(Gui gui, string label, bool enabled = true) =>
        Item(gui, new ContextMenuItemArgs { Label = label, Disabled = !enabled });

    /// <summary>Places a menu row that returns <see langword="true"/> on the frame it is clicked. Entered inside <see cref="TryEnter"/>.</summary>
    public static bool Item(Gui gui, in ContextMenuItemArgs args)
    {
        var node = gui.Node(Size.Expand(), Size.Pixels(ItemHeight))
            .FlowX()
            .PaddingX(8)
            .ContentAlignY(0.5f);

        // A disabled row short-circuits both queries, so it never highlights and never returns
        // true.
        var interactable = node.GetInteractable();
        var enabled = !args.Disabled;
        var hovered = enabled && interactable.OnHover();
        var clicked = enabled && interactable.OnClick(MouseButtons.Left);
        using (node.Enter())
        {
            // The highlight must be drawn before the contents, or it would cover the text.
            HoverHighlight(gui, hovered);
            DrawItemContents(gui, args, hovered);
        }
        return clicked;
    }

    /// <summary>Places a thin separator line. Entered inside <see cref="TryEnter"/>.</summary>
    public static void Divider(Gui gui)
    {
        var node = gui.Node(Size.Expand(), Size.Pixels(DividerHeight));
        // Only a 1-pixel band centred in the 10-pixel node is filled, leaving blank space above
        // and below the line.
        Drawing.DrawRect(gui, node.Rect.AlignCenterY(1f), gui.GetDebuggerColors().divider);
    }

    /// <summary>Paints a hover-highlight under item content already drawn in the current node. No-op when not hovered.</summary>
    public static void HoverHighlight(Gui gui, bool hovered)
    {
        if (!hovered) return;
        gui.DrawSdRect(gui.CurrentNode.Rect, Radius)
            .SolidColor(gui.GetDebuggerColors().rowHover);
    }

    /// <summary>Draws the icon glyph and label of an already-entered item, per <paramref name="args"/>' enabled/hover state.</summary>
    public static void DrawItemContents(Gui gui, in ContextMenuItemArgs args, bool hovered)
    {
        var enabled = !args.Disabled;
        // The icon value is cast to a single char glyph. It sits in an 18-pixel column followed by
        // a 6-pixel gap, so the label starts 24 pixels after the row padding.
        if (args.Icon is { } icon)
        {
            using (gui.Node(Size.Pixels(IconWidth), Size.Expand()).ContentAlign(0.5f, 0.5f).Enter())
            using (gui.EnterStateScope())
            {
                gui.SetTextFont(args.IconFont);
                gui.SetTextSize(11);
                // A disabled row always uses textDisabled, even when hovered. An enabled row uses
                // textPrimary on hover and textSecondary otherwise.
                gui.SetTextColor(enabled
                    ? hovered ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textSecondary
                    : gui.GetDebuggerColors().textDisabled);
                gui.DrawText(((char)icon).ToString());
            }
            gui.Node(Size.Pixels(IconGap), Size.Expand());
        }

        // Size and colour are set again because the icon's settings ended with its scope.
        // NoWrapAndNoBreak keeps a long label on one line instead of growing the 26-pixel row.
        gui.SetTextSize(11);
        gui.SetTextColor(enabled
            ? hovered ? gui.GetDebuggerColors().textPrimary : gui.GetDebuggerColors().textSecondary
            : gui.GetDebuggerColors().textDisabled);
        gui.SetWordWrap(WordWrap.NoWrapAndNoBreak);
        gui.DrawText(args.Label);
    }
}
