/*
 * Immediate-mode RalnoNia widgets. Each call lays out and draws one control for the current frame,
 * reads input from its node's Interactable, and returns a Control value (or bool) holding the
 * value, a Changed flag, the layout node and the interactable. Callers keep the real data and pass
 * it back every frame. Per-control memory lives in gui.Storage or in objects fetched from
 * ManagedGui: tooltip hover time, spinner angle, the focused dropdown row and field edit text.
 * Dropdowns pass through DropDown or ValueDropDown into DropDownCore, which draws the closed box
 * and toggles a popup that DropDownPopUp fills from a DropDownSnapshot. Text and number fields
 * share the stroke and error-tooltip helpers, which pick colors from the worst validation
 * severity.
 */
using IXDATOR.Data.PluginInterfaces;
using System.Numerics;
using RalnoNia;
using RalnoNia.Internal;
using IXDATOR.Ui.Host;
using RalnoNia.Text;
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using ManagedGui = IXDATOR.Ui.Host.ManagedGui;
using TextEditor = RalnoNia.Text.TextEditor;

namespace IXDATOR.Ui.Controls;

public static partial class GuiControls
{
    /// <summary>
    /// Default edge length of the square icon button; IconButtonText also uses it as its fixed
    /// height.
    /// </summary>
    public const float DefaultIconButtonSize = 22;
    /// <summary>
    /// Ratio of icon size to button size: a 22 button gets a 16 icon, and a 14 button gets an icon
    /// of about 10.2.
    /// </summary>
    private const float DefaultIconRatio = 16.0f / 22.0f;

    /// <summary>
    /// Draws the shortcut text in gray inside its own node; when the shortcut is none it draws
    /// nothing, not even the node.
    /// </summary>
    public static void DrawShortcut(this Gui gui, Shortcut shortcut)
    {
        if (shortcut.IsNone())
        {
            return;
        }

        using var _ = gui.Node().Enter();

        gui.SetTextColor(Colors.Gray7);
        gui.DrawText(GetShortcutString(shortcut));
    }

    /// <summary>
    /// Formatted text per shortcut value, so ToString runs once for each distinct shortcut instead
    /// of on every frame. Nothing in this file removes entries.
    /// </summary>
    private static Dictionary<Shortcut, string> shortcutDisplayCache = new();

    private static string GetShortcutString(Shortcut shortcut)
    {
        if (shortcutDisplayCache.TryGetValue(shortcut, out var result))
        {
            return result;
        }

        result = shortcut.ToString();
        shortcutDisplayCache.Add(shortcut, result);
        return result;
    }

    public static void OpenContextMenu(this Gui gui, params ContextMenuEntry[] entries)
        => ClientData.OpenContextMenu(gui, entries);

    public static void OpenContextMenu(this Gui gui, Action<ContextMenuBuilder> build)
    {
        // A fresh builder is filled by the callback, and only the built entry list is passed on to
        // open the menu.
        var builder = new ContextMenuBuilder();
        build(builder);
        ClientData.OpenContextMenu(gui, builder.Build());
    }

    // Convenience for the common case: object commands for the given ids.
    public static void OpenObjectContextMenu(this Gui gui, CommandContext context, params Guid[] objIds)
        => ClientData.OpenContextMenu(gui, new ContextMenuBuilder()
            .ObjectCommands(context, objIds)
            .Build());

    /// <returns>True if the button was clicked, otherwise false</returns>
    public static bool IconButtonText(this Gui gui, string icon, string text, Tooltip tooltip = default, bool disabled = false)
    {
        // The whole button is one horizontal node of fixed height with the icon and text centered,
        // and one interactable handles hover, hold and click for all of it.
        using var _ = gui.Node().FlowX().Gap(5).PaddingX(10).Height(DefaultIconButtonSize).ContentAlign(0.5f).Enter();

        Interactable button = gui.CurrentNode.GetInteractable();

        PgColor? backgroundColor = null;
        if (!disabled)
        {
            // Hold is tested after hover so a pressed button shows the darker color while it is
            // still hovered. A disabled button never gets a background.
            if (button.OnHover())
            {
                backgroundColor = Colors.Gray12;
            }

            if (button.OnHold(MouseButtons.Left))
            {
                backgroundColor = Colors.Gray11;
            }
        }
        if (backgroundColor.HasValue)
        {
            gui.DrawSdBackgroundRect(3).SolidColor(backgroundColor.Value);
        }
        gui.DrawIcon(icon, 16, disabled ? Colors.Gray9 : gui.State.TextColor);
        gui.DrawText(text);

        // The tooltip is attached even when the button is disabled, so hovering a disabled button
        // still shows its explanation.
        AddTooltip(gui, gui.CurrentNode, tooltip);

        if (!disabled && button.OnClick(MouseButtons.Left))
        {
            return true;
        }
        return false;
    }

    /// <returns>True if the button was clicked, otherwise false</returns>
    public static bool IconButton(this Gui gui, string icon, Tooltip tooltip = default, float size = DefaultIconButtonSize, bool disabled = false, bool toggled = false, int badge = 0)
    {
        // Square node of the given size; the icon scales with it through DefaultIconRatio.
        using var _ = gui.Node(size).ContentAlign(0.5f).Enter();

        Interactable button = gui.CurrentNode.GetInteractable();

        // A toggled button keeps a blue background even without hover. An untoggled one has no
        // background until it is hovered or pressed.
        PgColor? backgroundColor = toggled ? Colors.Blue11 : null;

        if (!disabled)
        {
            if (button.OnHover())
            {
                backgroundColor = toggled ? Colors.Blue10 : Colors.Gray12;
            }

            if (button.OnHold(MouseButtons.Left))
            {
                backgroundColor = toggled ? Colors.Blue10 : Colors.Gray11;
            }
        }
        if (backgroundColor.HasValue)
        {
            gui.DrawSdBackgroundRect(3).SolidColor(backgroundColor.Value);
        }
        // Icon color is gray when disabled and light blue on the toggled background. Otherwise
        // null is passed, which leaves the color choice to DrawIcon.
        gui.DrawIcon(icon, size * DefaultIconRatio, disabled ? Colors.Gray9 : toggled ? Colors.Blue1 : null);

        // The count badge appears only for positive numbers. It is a pill at least 14 wide,
        // anchored by fractional coordinates relative to the button so it overlaps the button's
        // corner, and it grows with the number of digits.
        if (badge > 0)
        {
            using var __ = gui.Node().Height(14).MinWidth(14).PaddingX(4).ContentAlign(0.5f).PositionRelativeToParent(1f, 0f, 0.7f, 0.3f).Enter();
            gui.DrawSdBackgroundRect(7).SolidColor(Colors.Blue4);
            gui.SetTextSize(10);
            gui.SetTextFont(Fonts.FontSemiBold);
            gui.SetTextColor(Colors.White);
            gui.DrawText(badge.ToString());
        }

        AddTooltip(gui, gui.CurrentNode, tooltip);

        if (!disabled && button.OnClick(MouseButtons.Left))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Shows the tooltip in a popup to the right of the node once the pointer has rested on it for
    /// half a second. An empty tooltip returns before any storage or interactable is touched.
    /// </summary>
    public static void AddTooltip(this Gui gui, LayoutNode layoutNode, Tooltip tooltip)
    {
        if (tooltip.IsEmpty())
        {
            return;
        }

        // The named data scope gives the hover timer its own storage, so slot 0 below belongs to
        // this tooltip and not to the caller.
        using var _ = gui.EnterDataScope("tooltip");

        Interactable interactable = layoutNode.GetInteractable();

        ref float delta = ref gui.Storage.GetFloat(0);
        // Entering or leaving the node resets the timer, so every new hover waits the full delay.
        if (interactable.OnPointerEnter() || interactable.OnPointerExit())
        {
            delta = 0;
        }

        if (interactable.OnHover())
        {
            // The elapsed time accumulates only while hovered. For example, after 0.3 s a frame is
            // requested 0.2 s later, so the tooltip appears on time even when no input arrives to
            // cause a redraw.
            delta += gui.Time.DeltaTime;
            if (delta < 0.5f)
            {
                gui.RequestFrameIn(0.5f - delta);
            }
        }

        // The timer stays at or above 0.5 for as long as the hover lasts, so the popup is redrawn
        // on every frame until the pointer leaves.
        if (delta >= 0.5f)
        {
            var popup = gui.GetPopup();

            using var __ = popup.Enter(PopupPlacement.RightOf(layoutNode).Offset(3, 0));

            using var ___ = gui.Node().Height(32).PaddingX(10).ContentAlignY(0.5f).Gap(5).FlowX().Enter();
            // The shadow comes from a rect pulled in 4 at the sides and 10 at the bottom and
            // shifted 10 down, so it shows mostly below the tooltip box.
            gui.DrawSdRect(gui.CurrentNode.Rect.Expand(-4, -4, 0, -10), 4).OuterShadow(Colors.Gray12, new Vector2(0, 10), 20);
            gui.DrawSdBackgroundRect(4).SolidColor(Colors.White).Stroke(Colors.Gray12, 1);

            gui.DrawText(tooltip.Text ?? "");
            gui.DrawShortcut(tooltip.Shortcut);
        }
    }

    /// <summary>
    /// Field that shows the chosen object's display name as a link and opens a picker for the given
    /// entity definition. The result starts as the incoming value with Changed false and the outer
    /// node, and a completed pick replaces it.
    /// </summary>
    public static Control<T?> ObjPickerControl<T>(this Gui gui, T? value, EntityDefinition entityDefinition) where T : struct, ITransactionObject
    {
        LayoutNode outerLayoutNode = gui.Node().Padding(9, 6).MinWidth(200)
            .FlowDir(Axis.X)
            .ContentAlignY(0.5f);
        Control<T?> result = default;
        result.Value = value;
        result.Changed = false;
        result.LayoutNode = outerLayoutNode;

        using var _ = outerLayoutNode.Enter();

        // Making the node focusable with OnInteract lets both a click and keyboard activation open
        // the picker.
        Interactable interactable = gui.CurrentNode.GetInteractable().MakeFocusable(Interactions.PointerDown);
        var picker = gui.GetPicker<RootEntity>();
        if (interactable.OnInteract())
        {
            picker.Open(ClientData.Pick(entityDefinition, _ => {}));
        }

        // The object context menu needs an object id, so a right-click does nothing while the
        // field is empty.
        if (interactable.OnContextClick() && value.HasValue)
        {
            gui.OpenObjectContextMenu(CommandContext.Default, [value.Value.ObjId]);
        }

        // A finished pick loads the object from the picked session and marks the result changed.
        // The drawing below still uses the incoming value, so the new name appears once the caller
        // passes it back on the next frame.
        if (picker.TryGetPicked(out var picked))
        {
            Console.WriteLine("picked");
            result.Value = picked.DbSession.GetObjFromGuid<T>(picked.ObjId);
            result.Changed = true;
        }

        var effect = gui.DrawSdBackgroundRect(4).SolidColor(Colors.White);
        if (interactable.HasFocus())
        {
            effect.Stroke(Colors.Blue, 2);
        }
        else
        {
            effect.Stroke(Colors.BorderGray);
        }

        using (gui.Node().Width(Size.Expand()).Enter())
        {
            // Clipping to the text area keeps a long display name from drawing over the dots slot
            // beside it.
            gui.SetClipRect(gui.CurrentNode.Rect);

            if (value.HasValue)
            {
                gui.SetTextColor(Colors.Blue2);
                var text = gui.DrawText(value.Value.DisplayName);
                Interactable textInteractable = text.LayoutNode.GetInteractable();
                // Hovering gives the name a link look: darker blue, a 1-pixel underline at the
                // text's bottom edge, and a pointer cursor.
                if (textInteractable.OnHover())
                {
                    gui.SetTextColor(Colors.Blue3);
                    gui.DrawSdRect(text.LayoutNode.Rect.BottomCenter, text.LayoutNode.Rect.Width, 1).SolidColor(Colors.Blue3);
                    gui.SetCursor(PgCursor.Pointer);
                }

                // Clicking the name opens the object itself, in the mode that OnOpenClick reports.
                if (textInteractable.OnOpenClick(gui, out var mode))
                {
                    ClientData.Open(value.Value.ObjId, new OpenOptions { Mode = mode });
                }
            }
            else
            {
                gui.DrawText("");
            }
        }

        // 15 by 15 slot for the three-dots mark, with a light gray circle behind it while the
        // field is hovered or focused.
        using (gui.Node(15, 15).Enter())
        {
            if (interactable.OnHover() || interactable.HasFocus())
            {
                gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 10).SolidColor(Colors.Gray12);
            }

            Icons.Draw3Dots(gui, gui.CurrentNode.Rect.Center, Colors.Gray7);
        }

        return result;
    }

    /// <summary>
    /// The rotation angle is kept in storage and grows by 300 degrees per second of frame time,
    /// which turns a 290-degree arc of width 1.5. At 60 frames per second each frame adds 5
    /// degrees.
    /// </summary>
    public static void DrawSpinner(this Gui gui, float size = 15)
    {
        using var _  = gui.Node(size).Enter();
        ref float accumulatedRotationAmount = ref gui.Storage.GetFloat(0);
        accumulatedRotationAmount += gui.Time.DeltaTime * 300;

        gui.DrawSdShape(gui.CurrentNode.Rect.Center,
                SdShape.Arc(size / 2, 1.5f, Angle.FromDegrees(accumulatedRotationAmount), Angle.FromDegrees(290)))
            .SolidColor(Colors.Black);
    }

    /// <summary>
    /// Dropdown for reference types. A null selection counts as no selection, and picking the None
    /// row returns null through default!.
    /// </summary>
    public static Control<T> DropDown<T>(this Gui gui, T selectedOption, ReadOnlySpan<T> options,
            Func<T, string> toString, DropDownOptions dropDownOptions = default,
            Func<T, string>? toIcon = null, Func<T, int>? toGroup = null, Func<T, string>? toDetail = null) where T : class
    {
        bool hasSelectedOption = selectedOption != null;
        T selected = selectedOption;
        var (changed, layoutNode, interactable) = DropDownCore(gui, ref hasSelectedOption, ref selected, options, toString, dropDownOptions, toIcon, toGroup, toDetail);
        return new Control<T>
        {
            Value = hasSelectedOption ? selected : default!,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = layoutNode
        };
    }

    /// <summary>
    /// A plain struct always has a value, so AllowNone is forced off and the None row never
    /// appears. The result is always an option the user chose or the incoming value.
    /// </summary>
    public static Control<T> ValueDropDown<T>(this Gui gui, T selectedOption, ReadOnlySpan<T> options,
            Func<T, string> toString, DropDownOptions dropDownOptions = default, Func<T, string>? toIcon = null)
            where T : struct
    {
        bool hasSelectedOption = true;
        T selected = selectedOption;
        var (changed, layoutNode, interactable) = DropDownCore(gui, ref hasSelectedOption, ref selected, options, toString, dropDownOptions with { AllowNone = false }, toIcon);
        return new Control<T>
        {
            Value = selected,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = layoutNode
        };
    }

    /// <summary>
    /// Nullable variant: null maps to no selection and the caller's AllowNone is honored, so
    /// choosing the None row returns null.
    /// </summary>
    public static Control<T?> ValueDropDown<T>(this Gui gui, T? selectedOption, ReadOnlySpan<T> options,
            Func<T, string> toString, DropDownOptions dropDownOptions = default, Func<T, string>? toIcon = null)
            where T : struct
    {
        bool hasSelectedOption = selectedOption.HasValue;
        T selected = selectedOption.GetValueOrDefault();
        var (changed, layoutNode, interactable) = DropDownCore(gui, ref hasSelectedOption, ref selected, options, toString, dropDownOptions, toIcon);
        return new Control<T?>
        {
            Value = hasSelectedOption ? selected : null,
            Changed = changed,
            ValueInteractable = interactable,
            LayoutNode = layoutNode
        };
    }

    public static ScrollViewScope EnterScrollView(this Gui gui, LayoutNode container, ScrollViewArgs args = default)
    {
        // An args struct whose memory equals the default value counts as not given, so a caller
        // that passes nothing gets a vertical scroll view.
        if (IXDATOR.Data.SpanExtensions.MemoryEquals(ref args, default(ScrollViewArgs)))
        {
            args = ScrollViewArgs.Vertical();
        }

        // The container's interactable is fetched before the node is entered, and it is then
        // handed to the scroll view setup. The returned scope holds the entered node and the
        // scroll view together.
        Interactable outerInteractable = gui.GetInteractable(container);
        EnteredLayoutNodeScope nodeScope = container.Enter();
        ScrollView scrollView = gui.SetupScrollView(container, outerInteractable, args);

        return new ScrollViewScope
        {
            NodeScope = nodeScope,
            ScrollView = scrollView,
            Gui = gui
        };
    }

    public static void BlockInputBehindPopup(this Gui gui)
    {
        // An expanding node positioned against the root covers the whole window. Its interactable
        // stops input from reaching the controls under the popup.
        LayoutNode blockerNode = gui.Node(Size.Expand()).PositionRelativeToRoot();

        // This doesn't handle mouse up as that is handled by the surrounding container who made the
        // popup. This of course assumes the popup is also covering the area of the container and thus
        // will receive the down event.
        blockerNode.GetInteractable(TagId.FromString("PopupBlocker"))
            .PreventInputPropagation();
    }

    /// <summary>
    /// Draws the shadow, fill and 1-pixel border of a popup panel, and returns the panel's rounded
    /// shape shrunk by 1 so that it matches the area inside the border.
    /// </summary>
    public static SdShape DrawPopupBackgroundBorderAndShadow(this Gui gui, LayoutNode layoutNode, bool grayBackground = true)
    {
        // The shadow rect's bottom is pulled in by 15 and shifted 20 down, so the shadow falls
        // mostly below the panel.
        gui.DrawSdRect(layoutNode.Rect.Expand(0, 0, 0, -15), 8).OuterShadow(Colors.Gray12, new Vector2(0, 20), 20);
        gui.DrawSdRect(layoutNode.Rect, 8).SolidColor(grayBackground ? Colors.Gray13 : Colors.White)
            .Stroke(Colors.BorderGray, 1);

        return SdShape.RectangleRounded(layoutNode.Rect.Size, 8).Expand(-1);
    }

    /// <returns>true if the button was clicked</returns>
    public static Control<bool> Button(this Gui gui, string text, bool primary = false, bool disabled = false, string? icon = null)
    {
        // The button is at least 72 wide and 28 high, with the text and an optional icon in a row.
        // With an icon, the right padding drops from 15 to 7 so the trailing icon sits nearer the
        // edge.
        using var _ = gui.Node(Size.Fit, Size.Fit).MinWidth(72).Height(28).FlowX()
            .Gap(7).PaddingX(15).ContentAlign(0.5f, 0.5f).Enter();
        if (icon != null)
        {
            gui.CurrentNode.PaddingRight(7);
        }

        gui.SetTextFont(Fonts.FontMedium);

        Interactable button = gui.CurrentNode.GetInteractable();
        // A disabled button is not made focusable, so keyboard focus skips it.
        if (!disabled)
        {
            button.MakeFocusable(Interactions.PointerDown);
        }

        PgColor effectColor = PgColor.TransparentWhite;
        var effect = gui.BuildEffect();
        // Primary style is a solid blue fill that changes on hover and again on hold. Focus adds a
        // 2-wide stroke in the current fill color.
        if (primary)
        {
            effectColor = Colors.Blue;
            if (button.OnHover())
            {
                effectColor = Colors.HoverBlue;
            }

            if (button.OnHold(MouseButtons.Left))
            {
                effectColor = Colors.Blue2;
            }

            if (button.HasFocus())
            {
                effect.Stroke(effectColor, 2, 2);
            }

            gui.SetTextColor(PgColor.White);
        }
        else
        {
            // Secondary style is a transparent fill with a border that darkens on hover and on
            // hold. Focus replaces that border with a 2-wide blue one.
            PgColor strokeColor = Colors.BorderGray;
            if (button.OnHover())
            {
                strokeColor = Colors.BorderHoverGray;
            }

            if (button.OnHold(MouseButtons.Left))
            {
                strokeColor = Colors.Gray7;
            }

            if (button.HasFocus())
            {
                effect.Stroke(Colors.Blue, 2);
            }
            else
            {
                effect.Stroke(strokeColor);
            }

            gui.SetTextColor(PgColor.Black);
        }
        // Disabled overrides both styles: the effect is rebuilt empty, which drops any stroke, the
        // fill becomes gray and the text gray.
        if (disabled)
        {
            effectColor = Colors.Gray12;
            effect = gui.BuildEffect();
            gui.SetTextColor(Colors.Gray8);
        }

        gui.DrawSdBackgroundRect(5).SolidColor(effectColor).AddEffect(effect);

        using (gui.Node().Enter())
        {
            gui.SetTextSize(13);
            gui.DrawText(text);
        }

        if (icon != null)
        {
            gui.DrawIcon(icon, 14f, primary ? Colors.White : null);
        }

        // Value is true only on the frame an enabled button is activated by click or keyboard.
        // Changed is always false for buttons.
        return new Control<bool>
        {
            Value = (!disabled) && button.OnInteract(),
            Changed = false,
            ValueInteractable = button,
            LayoutNode = gui.CurrentNode
        };
    }

    /// <summary>
    /// Draws the open option list below the anchor and handles mouse, arrow keys, Enter and the
    /// filter. A choice is written through the ref parameters and the popup is closed. Returns
    /// whether the option changed and whether the popup closed on this frame, and returns (false,
    /// false) at once when the popup is not open.
    /// </summary>
    public static (bool OptionChanged, bool Close) DropDownPopUp<T>(this Gui gui, Popup popup, LayoutNode anchorNode, ReadOnlySpan<T> options,
        ref T selectedOption, ref bool hasSelectedOption, Func<T, string> toString, DropDownOptions dropDownOptions = default,
        Func<T, string>? toIcon = null, Func<T, int>? toGroup = null, Func<T, string>? toDetail = null)
    {
        bool optionChanged = false;
        bool close = false;
        if (popup.IsOpen())
        {
            // Keyboard-focused position in the displayed row list, kept across frames in storage.
            // It is clamped once the rows are known.
            ref int focusedIndex = ref gui.Storage.GetInt(0);

            // The snapshot stores labels, icons, groups and details computed once when it is
            // fresh, so the mapping callbacks do not run on every frame while the list is open.
            // Options passed on later frames are not reread while that snapshot lives.
            DropDownSnapshot<T> snapshot = ManagedGui.Instance.GetObj<DropDownSnapshot<T>>(out bool fresh);
            if (fresh)
            {
                snapshot.HasIcons = toIcon != null;
                snapshot.HasGroups = toGroup != null;
                snapshot.AllowNone = dropDownOptions.AllowNone;
                foreach (var option in options)
                {
                    snapshot.Options.Add(new DropDownOption<T>(option, toString(option),
                        toIcon != null ? toIcon(option) : null,
                        toGroup != null ? toGroup(option) : 0,
                        toDetail != null ? toDetail(option) : null));
                }
                snapshot.UpdateRows();
            }

            // Source index of the current selection. With no selection it is -1, the None row's
            // index, so None is highlighted. A selection missing from the options gives
            // int.MinValue, which matches no row.
            int highlightedIndex = hasSelectedOption ? snapshot.IndexOf(selectedOption) : -1;

            using var popupScope = popup.Enter(PopupPlacement.Below(anchorNode));
            Interactable popupActable = popupScope.Interactable;
            // On the first frame the popup takes focus, so arrow keys and Enter work without
            // clicking it first.
            if (fresh)
            {
                popupActable.RequestFocus(FocusReason.Navigation);
            }
            bool popupHasFocus = popupActable.HasFocus();

            bool focusChanged = false;
            // Arrow keys only step the index here, and it may go to -1 or past the end. The clamp
            // below fixes it: at row 0, Up gives -1, which is clamped back to 0.
            if (popupHasFocus && popupActable.OnKeyDownWithRepeat(Key.ArrowDown))
            {
                focusedIndex++;
                focusChanged = true;
            }
            if (popupHasFocus && popupActable.OnKeyDownWithRepeat(Key.ArrowUp))
            {
                focusedIndex--;
                focusChanged = true;
            }
            bool enter = popupHasFocus && popupActable.OnKeyDown(Key.KeypadEnter);

            using (gui.Node().MinWidth(Size.PercentOf(anchorNode, 1)).MarginY(2).Padding(0, 0, 6, 6).Enter())
            {
                gui.DrawSdRect(gui.CurrentNode.Rect.Expand(0, 0, 0, -15), 8).OuterShadow(Colors.Gray12, new Vector2(0, 20), 20);
                gui.DrawSdBackgroundRect(4).SolidColor(PgColor.White).Stroke(Colors.BorderGray, 1);

                // While a filter is active the panel is pinned to the size recorded while
                // unfiltered, so a shrinking row list does not make the popup jump.
                bool filtering = snapshot.Filter.Length > 0;
                if (filtering)
                {
                    gui.CurrentNode.Width(snapshot.UnfilteredSize.X).Height(snapshot.UnfilteredSize.Y);
                }
                else
                {
                    snapshot.UnfilteredSize = gui.CurrentNode.Rect.Size;
                }

                // A changed filter rebuilds the rows and moves keyboard focus to the first match.
                if (dropDownOptions.Filter != DropDownFilterMode.Never &&
                    DrawDropDownFilter(gui, popupActable, ref snapshot.Filter, dropDownOptions.Filter == DropDownFilterMode.Always, snapshot.Rows.Count == 0))
                {
                    snapshot.UpdateRows();
                    focusedIndex = 0;
                }

                List<int> rows = snapshot.Rows;
                if (rows.Count > 0)
                {
                    focusedIndex = Math.Clamp(focusedIndex, 0, rows.Count - 1);
                }

                // The maximum height animates from 0 to 200 after opening. While it is still below
                // 200 the vertical bar is forced visible, and it switches to Auto once the height
                // reaches 200.
                float maxPopupHeight = gui.SmoothLerp(0, 200, 15);

                // With no rows, because the filter matched nothing and there is no None row, a
                // gray notice is drawn and the method returns early. Nothing can be chosen on this
                // frame.
                if (rows.Count == 0)
                {
                    using (gui.Node().Width(Size.Expand()).Height(Size.Expand()).PaddingX(9).PaddingY(2).ContentAlign(0.5f, 0.5f).Enter())
                    {
                        gui.SetTextColor(Colors.Gray7);
                        DrawDropDownEntry(gui, "Nothing to show", null, false, null);
                    }

                    return (false, false);
                }

                // The list fits its content normally, but while filtering it expands to fill the
                // pinned panel width. It is never narrower than the anchor box.
                LayoutNode layoutNode = gui.Node().Width(filtering ? Size.Expand() : Size.Fit).MinWidth(Size.PercentOf(anchorNode, 1)).MaxHeight(Size.Pixels(maxPopupHeight));
                using ScrollViewScope scrollView = gui.EnterScrollView(layoutNode, new ScrollViewArgs { VerticalBarVisibility = maxPopupHeight < 200 ? ScrollBarVisibility.Always : ScrollBarVisibility.Auto });
                for (int i = 0; i < rows.Count; i++)
                {
                    int sourceIndex = rows[i];

                    // Draw seperator between groups
                    if (snapshot.HasGroups && i > 0 && snapshot.GroupOf(rows[i - 1]) != snapshot.GroupOf(sourceIndex))
                    {
                        using (gui.Node().Width(Size.Expand()).Height(1).MarginX(6).MarginY(3).Enter())
                        {
                            gui.DrawBackgroundRect(Colors.Gray12);
                        }
                    }

                    using (gui.Node().Width(Size.Expand()).MinWidth(Size.Fit).PaddingX(9).PaddingY(2).FlowX().Gap(8).ContentAlignY(0.5f).Enter())
                    {
                        // The row's hit area spans the full width of the list, not just the row
                        // content. The highlight uses the same span inset by 6 on each side.
                        PgRect localRect = gui.CurrentNode.Rect;
                        localRect.X = layoutNode.Rect.X;
                        localRect.Width = layoutNode.Rect.Width;
                        PgRect highlightRect = localRect.HorizontalPadding(6, 6);
                        Interactable optionInteractable = gui.GetInteractable(localRect);

                        // Hover moves keyboard focus only when the mouse has actually moved, so a
                        // pointer resting over the list does not fight arrow-key navigation.
                        if (optionInteractable.OnHover() && gui.Input.MouseDelta != Vector2.Zero)
                        {
                            focusedIndex = i;
                        }

                        // A click, or Enter on the focused row, commits that row. The None row,
                        // with source index -1, clears the selection instead of assigning a value.
                        if (optionInteractable.OnClick(MouseButtons.Left) || (enter && i == focusedIndex))
                        {
                            hasSelectedOption = sourceIndex >= 0;
                            if (hasSelectedOption)
                            {
                                selectedOption = snapshot.Options[sourceIndex].Value;
                            }
                            optionChanged = true;
                            popup.Close();
                            close = true;
                        }

                        // The selected row takes the blue highlight in preference to the gray
                        // focus highlight.
                        bool isHighlighted = sourceIndex == highlightedIndex;
                        if (isHighlighted)
                        {
                            gui.DrawSdRect(highlightRect, 2).SolidColor(Colors.BlueHighlightedEntry);
                        }
                        else if (i == focusedIndex)
                        {
                            gui.DrawSdRect(highlightRect, 2).SolidColor(Colors.Gray12);
                        }

                        // The view scrolls, with 20 of margin, only after a key moved the focus,
                        // so scrolling with the mouse is not pulled back to the focused row.
                        if (i == focusedIndex && focusChanged)
                        {
                            scrollView.ScrollView.ScrollLeastAmountToMakeRectVisible(gui.CurrentNode.Rect, 20, 20);
                        }

                        if (isHighlighted)
                        {
                            gui.SetTextFont(Fonts.FontMedium);
                            gui.SetTextColor(Colors.Blue1);
                        }

                        // The None row has gray text unless it is the current selection, and it
                        // shows only its label.
                        if (sourceIndex < 0)
                        {
                            if (!isHighlighted)
                            {
                                gui.SetTextColor(Colors.Gray7);
                            }
                            DrawDropDownEntry(gui, "None", null, snapshot.HasIcons);
                            continue;
                        }

                        var option = snapshot.Options[sourceIndex];
                        DrawDropDownEntry(gui, option.Label, option.Icon, snapshot.HasIcons);

                        // An empty expanding node pushes the smaller gray detail text to the right
                        // end of the row.
                        if (option.Detail != null)
                        {
                            gui.Node().Width(Size.Expand());
                            gui.SetTextFont(Fonts.FontRegular);
                            gui.SetTextSize(12);
                            gui.SetTextColor(Colors.Gray8);
                            gui.DrawText(option.Detail);
                        }
                    }
                }
            }
        }

        return (optionChanged, close);
    }

    // Draws the filter field at the top of the open dropdown. Returns true if the filter text changed.
    private static bool DrawDropDownFilter(Gui gui, Interactable popupActable, ref string filter, bool alwaysVisible, bool noMatches)
    {
        // The field is visible in Always mode or once text has been typed. Otherwise the row is
        // laid out with zero height but still processed, so typing while the popup has focus feeds
        // the editor and a non-empty filter makes the field appear.
        bool visible = alwaysVisible || filter.Length > 0;
        bool filterModified;

        LayoutNode filterNode = gui.Node().Width(Size.Expand()).FlowX().Gap(6).ContentAlignY(0.5f);
        using (filterNode.Enter())
        {
            if (visible)
            {
                gui.CurrentNode.Padding(9, 4, 0, 2).MarginBottom(5);
            }
            else
            {
                gui.CurrentNode.Height(0);
            }

            // Clipping to the row's rect keeps the zero-height hidden field from drawing anything.
            gui.SetClipRect(gui.CurrentNode.Rect);
            gui.SetTextSize(13);
            Icons.DrawIcon(gui, Icons.Search, 12f, Colors.Gray7);

            using (gui.Node().Width(Size.Expand()).FlowX().ContentAlignY(0.5f).Enter())
            {
                // Red text shows that the filter removed every row.
                if (noMatches)
                {
                    gui.SetTextColor(Colors.ErrorRed);
                }

                // The editor runs on the popup's interactable rather than on its own, so the
                // filter receives keys while focus stays on the popup.
                filter = DrawEditableText2(gui, filter, gui.CurrentNode, popupActable, out filterModified);
                if (filter.Length == 0)
                {
                    gui.SetTextColor(Colors.Gray8);
                    gui.DrawText("Filter...");
                }
            }

            // The clear button appears only while there is text. Clearing flags the change and
            // requests another pass so the rows are rebuilt.
            if (filter.Length > 0)
            {
                if (gui.IconButton(Icons.Cross, new Tooltip("Clear filter"), 14))
                {
                    filter = "";
                    filterModified = true;
                    gui.RequestPass("Dropdown filter cleared");
                }
            }
        }

        if (visible)
        {
            PgRect rect = filterNode.Rect;
            gui.DrawRect(PgRect.FromCenterPoint(rect.BottomCenter, new Vector2(rect.Width - 16, 1)), Colors.BorderGray);
        }

        return filterModified;
    }

    /// <summary>
    /// A "View" button toggles a popup of checkboxes. Each entry's Checked is written back through
    /// the caller's span, so the caller reads the new states after the call.
    /// </summary>
    public static void MultiDropdown(this Gui gui, Span<MultiDropdownEntry> entries)
    {
        var popup = gui.GetPopup();

        var control = gui.Button("View");
        if (control.Value)
        {
            if (popup.IsOpen())
            {
                popup.Close();
            }
            else
            {
                popup.Open();
            }
        }

        if (popup.IsOpen())
        {
            using var popupScope = popup.Enter(PopupPlacement.Below(control.LayoutNode));

            using var _ = gui.Node().Padding(10).MinWidth(200).MarginTop(5)
                .Gap(10).Enter();

            DrawPopupBackgroundBorderAndShadow(gui, gui.CurrentNode, false);

            for (int i = 0; i < entries.Length; i++)
            {
                ref MultiDropdownEntry entry = ref entries[i];

                using (gui.Node().Gap(10).FlowX().Enter())
                {
                    Control<bool> c = gui.Checkbox(entry.Checked, entry.Disabled);
                    entry.Checked = c;

                    gui.DrawText(entry.Name);
                }
            }
        }
    }

    private static void DrawDropDownEntry(Gui gui, string text, string? icon, bool hasIcons, string? detail = null)
    {
        using var _ = gui.Node().FlowX().Gap(6).ContentAlignY(0.5f)
            .Enter();

        // When any option has an icon, rows without one draw Icons.None so that the labels line up
        // across the list.
        if (hasIcons)
        {
            gui.DrawIcon(icon ?? Icons.None, 14);
        }

        gui.DrawText(text);

        if (detail != null)
        {
            gui.SetTextSize(12);
            gui.SetTextColor(Colors.Gray8);
            gui.DrawText(detail);
        }
    }

    /// <summary>
    /// Draws the closed dropdown box and its arrow, toggles the popup, and delegates the open list
    /// to DropDownPopUp, which updates the ref selection. Returns whether the choice changed, the
    /// outer node and the box's interactable.
    /// </summary>
    private static (bool Changed, LayoutNode LayoutNode, Interactable Interactable) DropDownCore<T>(this Gui gui, ref bool hasSelectedOption, ref T selectedOption,
        ReadOnlySpan<T> options, Func<T, string> toString, DropDownOptions dropDownOptions,
        Func<T, string>? toIcon, Func<T, int>? toGroup = null, Func<T, string>? toDetail = null)
    {
        bool optionChanged = false;

        // A read-only box is not focusable, gets a gray fill with no border and no hover feedback,
        // and force-closes any popup that is still open.
        bool readOnly = dropDownOptions.Readonly;
        using var _ = gui.Node().MinWidth(dropDownOptions.MinWidth ?? 200).FlowX().Enter();

        LayoutNode outerLayoutNode = gui.CurrentNode;

        Interactable combobox = outerLayoutNode.GetInteractable(TagId.FromString("dropdown"));

        if (!readOnly)
        {
            combobox.MakeFocusable(Interactions.PointerDown);
        }

        var effect = gui.DrawSdBackgroundRect(4).SolidColor(readOnly ? Colors.Gray12 : Colors.White);
        if (!readOnly)
        {
            if (combobox.HasFocus())
            {
                effect.Stroke(Colors.Blue, 2);
            }
            else
            {
                var strokeColor = Colors.BorderGray;
                if (combobox.OnHover())
                {
                    strokeColor = Colors.BorderHoverGray;
                }
                effect.Stroke(strokeColor);
            }
        }

        using (gui.Node().Padding(9, 6).Width(Size.Expand()).Enter())
        {
            gui.SetClipRect(gui.CurrentNode.Rect);
            gui.SetTextColor(readOnly ? Colors.Gray5 : PgColor.Black);
            gui.SetTextSize(13);
            if (hasSelectedOption)
            {
                DrawDropDownEntry(gui, toString(selectedOption), toIcon != null ? toIcon(selectedOption) : null, toIcon != null, toDetail != null ? toDetail(selectedOption) : null);
            }
            else
            {
                DrawDropDownEntry(gui, "", null, toIcon != null);
            }
        }

        // Square arrow area, as wide as it is high, separated from the text by a 1-pixel line.
        using (gui.Node().Height(Size.Expand()).Width(Size.Ratio(1)).Enter())
        {
            PgRect localRect = gui.CurrentNode.Rect;
            PgColor triangleColor = readOnly ? Colors.Gray9 : Colors.Gray7;

            gui.DrawRect(new PgRect(localRect.LeftCenter, 1, localRect.Height), readOnly ? Colors.Gray11 : Colors.BorderGray);

            // The arrow is two thin rounded bars, 1x7 and 7x1, meeting at a corner and rotated 45
            // degrees about the area's center. They are nudged by one scaled unit, and the state
            // scope undoes the transform afterwards.
            using (gui.EnterStateScope())
            {
                Vector2 localTriangleTopRight = localRect.Center;

                gui.SetRotation(float.Pi / 4, localTriangleTopRight, multiplyInCurrentTransform: true);
                gui.SetTranslation(new Vector2(1, 1) * gui.GetScale(), multiplyInCurrentTransform: true);
                const float roundedness = 0.5f;
                gui.DrawSdRect(PgRect.FromCenterPoint(localTriangleTopRight, new Vector2(1, 7)), roundedness).SolidColor(triangleColor);
                gui.DrawSdRect(PgRect.FromCenterPoint(localTriangleTopRight + new Vector2(-3, 3), new Vector2(7, 1)), roundedness).SolidColor(triangleColor);
            }
        }

        Popup popup = gui.GetPopup();
        if (readOnly)
        {
            if (popup.IsOpen())
            {
                popup.Close();
            }
        }
        else
        {
            // Activating the box toggles the popup, and closing it this way also removes focus
            // from the box.
            if (combobox.OnInteract())
            {
                if (popup.IsOpen())
                {
                    popup.Close();
                    combobox.RemoveFocus();
                }
                else
                {
                    popup.Open();
                }
            }
        }

        (optionChanged, bool close) = DropDownPopUp(gui, popup, outerLayoutNode, options, ref selectedOption,
            ref hasSelectedOption, toString, dropDownOptions, toIcon, toGroup, toDetail);

        // After a choice closes the popup, focus returns to the box so keyboard use can continue
        // from there.
        if (close)
        {
            combobox.RequestFocus(FocusReason.Navigation);
        }

        return (optionChanged, outerLayoutNode, combobox);
    }

        /// <summary>
        /// Checkbox followed by a small gray label in one row. The checkbox result is returned as
        /// is, so clicking the label does not toggle the box.
        /// </summary>
        public static Control<bool> DrawLabeledCheckbox(Gui gui, string label, bool value, bool disabled = false)
        {
            using var _ = gui.Node().Width(Size.Expand()).FlowX().Gap(8).ContentAlignY(0.5f).Enter();
            var toggleResult = gui.Checkbox(value, disabled);

            gui.SetTextSize(12);
            gui.SetTextColor(Colors.Gray4);
            gui.DrawText(label);

            return toggleResult;
        }

        /// <summary>
        /// 16-pixel square that flips the value when activated while enabled and reports Changed
        /// only on that frame.
        /// </summary>
        public static Control<bool> Checkbox(this Gui gui, bool value, bool disabled = false)
        {
            bool changed = false;

            using var layoutNodeScope = gui.Node(Size.Pixels(16)).Enter();

            Interactable checkbox = gui.CurrentNode.GetInteractable();

            if (!disabled)
            {
                checkbox.MakeFocusable(Interactions.PointerDown);

                if (checkbox.OnInteract())
                {
                    changed = true;
                    value = !value;
                }
            }

            PgColor effectColor = PgColor.TransparentWhite;
            EffectBuilder effect = gui.BuildEffect();
            if (value)
            {
                effectColor = Colors.Blue;
                if (checkbox.OnHover())
                {
                    effectColor = Colors.HoverBlue;
                }

                if (checkbox.HasFocus())
                {
                    effect.Stroke(effectColor, 2, 2);
                }
            }
            else
            {
                if (checkbox.HasFocus())
                {
                    effect.Stroke(Colors.Blue, 2);
                }
                else
                {
                    effect.Stroke(checkbox.OnHover() ? Colors.BorderHoverGray : Colors.BorderGray);
                }
            }

            // When disabled, an unchecked box shows only a gray border, while a checked box keeps
            // its stroke and gets a gray fill.
            if (disabled)
            {
                if (!value)
                {
                    effect = gui.BuildEffect().Stroke(Colors.DisabledGray);
                }
                else
                {
                    effectColor = Colors.DisabledGray;
                }
            }

            gui.DrawSdBackgroundRect(3).SolidColor(effectColor).AddEffect(effect);

            // completion eases toward 1 when checked and toward 0 when not; the tick is drawn only
            // while completion is above zero.
            float completion = gui.SmoothLerp(value ? 1 : 0, 15);
            if (completion > 0)
            {
                using (gui.EnterStateScope())
                {
                    gui.SetRotation(float.Pi / 4, gui.CurrentNode.Rect.Center, multiplyInCurrentTransform: true);
                    gui.SetTranslation(new Vector2(1, 0) * gui.GetScale(), multiplyInCurrentTransform: true);

                    gui.DrawSdRect(PgRect.FromCenterPoint(gui.CurrentNode.Rect.Center, new Vector2(2, 10)), 1).SolidColor(PgColor.White);
                    gui.DrawSdRect(PgRect.FromCenterPoint(gui.CurrentNode.Rect.Center + new Vector2(-1.5f, 4), new Vector2(5, 2)), 1).SolidColor(PgColor.White);
                }

                // A bar in the fill color covers the span from X plus W times completion to X plus
                // W. At 0 it hides the whole inner box, at 0.5 the right half, and at 1 nothing,
                // so the tick is revealed left to right when checking and covered again when
                // unchecking.
                PgRect barArea = gui.CurrentNode.Rect.Expand(-2);
                gui.DrawSdRect(barArea.X + PgMath.Lerp(0, barArea.Width, completion), barArea.Y, PgMath.Lerp(barArea.Width, 0, completion), barArea.Height).SolidColor(effectColor);
            }

            return new Control<bool>
            {
                Value = value,
                Changed = changed,
                ValueInteractable = checkbox,
                LayoutNode = gui.CurrentNode
            };
        }

        public static Control<string> DrawReadonlyLabeledInput(Gui gui, string label, string value)
        {
            return DrawLabeledInput(gui, label, value, new TextInputOptions { Readonly = true });
        }

        /// <summary>
        /// Label above the field in a full-width column; the field's own result is returned.
        /// </summary>
        public static Control<string> DrawLabeledInput(this Gui gui, string label, string value, TextInputOptions textInputOptions = default)
        {
            using var _ = gui.Node().Width(Size.Expand()).Gap(5).Enter();

            DrawFieldLabel(gui, label);

            return gui.TextInput(value, textInputOptions);
        }

        /// <summary>
        /// Label above the dropdown. The dropdown's node is widened to the full column after it is
        /// built, overriding its default minimum-width sizing.
        /// </summary>
        public static Control<T> DrawLabeledDropDown<T>(this Gui gui, string label, T value, ReadOnlySpan<T> options, Func<T, string> toString, DropDownOptions dropDownOptions = default, Func<T, string>? toIcon = null) where T : class
        {
            using var _ = gui.Node().Width(Size.Expand()).Gap(5).Enter();

            DrawFieldLabel(gui, label);

            var result = gui.DropDown(value, options, toString, dropDownOptions, toIcon);
            result.LayoutNode.Width(Size.Expand());
            return result;
        }

        public static Control<T?> DrawLabeledValueDropDown<T>(this Gui gui, string label, T? value, ReadOnlySpan<T> options, Func<T, string> toString, DropDownOptions dropDownOptions = default, Func<T, string>? toIcon = null) where T : struct
        {
            using var _ = gui.Node().Width(Size.Expand()).Gap(5).Enter();

            DrawFieldLabel(gui, label);

            Control<T?> result = gui.ValueDropDown(value, options, toString, dropDownOptions, toIcon);
            result.LayoutNode.Width(Size.Expand());
            return result;
        }

        public static Control<T> DrawLabeledValueDropDown<T>(this Gui gui, string label, T value, ReadOnlySpan<T> options, Func<T, string> toString, DropDownOptions dropDownOptions = default, Func<T, string>? toIcon = null) where T : struct
        {
            using var _ = gui.Node().Width(Size.Expand()).Gap(5).Enter();

            DrawFieldLabel(gui, label);

            Control<T> result = gui.ValueDropDown(value, options, toString, dropDownOptions, toIcon);
            result.LayoutNode.Width(Size.Expand());
            return result;
        }

        public static LayoutNode DrawFieldLabel(this Gui gui, string label)
        {
            // The state scope keeps the label's size and color from carrying over to the control
            // drawn after it.
            using var _ = gui.EnterStateScope();
            gui.SetTextSize(12);
            gui.SetTextColor(Colors.Gray7);
            return gui.DrawText(label).LayoutNode;
        }

        /// <summary>
        /// Draws a rounded gray panel with an uppercase title bar and a divider, then returns a
        /// padded content node that has not been entered. The caller enters that node to place the
        /// group's controls inside the panel.
        /// </summary>
        public static LayoutNode ControlGrouping(this Gui gui, string title)
        {
            using var _ = gui.Node().Width(Size.Expand()).Enter();

            gui.DrawSdBackgroundRect(6).SolidColor(Colors.Gray13);

            using (gui.Node().Width(Size.Expand()).Height(28).PaddingX(10).ContentAlignY(0.5f).Enter())
            {
                gui.SetTextFont(Fonts.FontSemiBold);
                gui.SetTextSize(11);
                gui.SetTextColor(Colors.Gray5);
                gui.DrawText(title.ToUpperInvariant());
            }

            using (gui.Node().Width(Size.Expand()).Height(1).Enter())
            {
                gui.DrawBackgroundRect(Colors.Gray12);
            }

            return gui.Node().Width(Size.Expand()).Padding(10).Gap(10);
        }

        public static Control<string> TextInput(this Gui gui, string textInput, TextInputOptions options = default)
        {
            return gui.TextInput(textInput, [], options);
        }

        /// <summary>
        /// Keeps the errors that match one object id and field id. A null input counts as empty, no
        /// list is allocated until the first match, and an empty array comes back when nothing
        /// matches.
        /// </summary>
        public static ValidationError[] GetErrorsForFld(ValidationError[] errorsToDisplay, Guid obj, Guid fldId)
        {
            List<ValidationError>? res = null;
            foreach (var validationError in errorsToDisplay ?? [])
            {
                if (validationError.ObjId == obj && fldId == validationError.ValidationMessage.FieldGuid)
                {
                    res ??= [];
                    res.Add(validationError);
                }
            }

            return res?.ToArray() ?? [];
        }

        public static Control<string> TextInput(this Gui gui, string textInput, ValidationError[] errors, TextInputOptions options = default)
        {
            // The read-only form is not focusable, is 28 high with gray fill and text clipped to
            // the inner rect, and always reports Changed false.
            if (options.Readonly)
            {
                using var _ = gui.Node().Width(Size.Expand()).Height(28).PaddingX(9).ContentAlignY(0.5f).Enter();

                Interactable control = gui.CurrentNode.GetInteractable();

                gui.DrawSdBackgroundRect(4).SolidColor(Colors.Gray12);

                gui.SetClipRect(gui.CurrentNode.ComputeInnerRect());
                gui.SetTextSize(13);
                gui.SetTextColor(Colors.Gray5);
                gui.DrawText(textInput);

                return new Control<string>
                {
                    Changed = false,
                    Value = textInput,
                    LayoutNode = gui.CurrentNode,
                    ValueInteractable = control,
                };
            }

            // The editable form has a minimum width from the options or 200, plus an optional
            // fixed width.
            using var __ = gui.Node().Padding(9, 6).MinWidth(options.MinWidth ?? 200).Enter();

            if (options.Width is {} width)
            {
                gui.CurrentNode.Width(width);
            }

            // Multiline fields fit their height to the text, with at least MinHeight, or 48 when
            // MinHeight is 0 or less. They wrap anywhere and align text to the top left.
            if (options.Multiline)
            {
                gui.CurrentNode.Height(Size.Fit).MinHeight(options.MinHeight > 0 ? options.MinHeight : 48);
                gui.SetWordWrap(WordWrap.Letter);
                gui.SetTextAlign(0, 0);
            }

            Interactable textInputInteractable = gui.CurrentNode.GetInteractable().MakeFocusable(Interactions.PointerDown);
            if (textInputInteractable.OnHover())
            {
                gui.SetCursor(PgCursor.Text);
            }

            // The border reflects focus and the worst error severity. The error messages pop up
            // only while the field is focused.
            ApplyStroke(gui.DrawSdBackgroundRect(4), textInputInteractable.HasFocus(), errors, options.DontDrawBorderWhenNotFocused);
            if (textInputInteractable.HasFocus())
            {
                DrawErrorTooltip(gui, errors);
            }

            gui.SetClipRect(gui.CurrentNode.Rect);
            // An icon or a placeholder turns the node into a row, so the icon sits left of the
            // text and the placeholder follows the editor on the same line.
            if (options.Icon != null || options.Placeholder != null)
            {
                gui.CurrentNode.FlowX().ContentAlignY(0.5f);
                if (options.Icon != null)
                {
                    Icons.DrawIcon(gui, options.Icon, 13f, Colors.Gray6).MarginRight(8);
                }
            }

            textInput = DrawEditableText2(gui, textInput, gui.CurrentNode, textInputInteractable, out bool changed, Interactions.PointerDown, false, true, options.Multiline, options.Password);
            // The placeholder is drawn in gray and only while the text is empty.
            if (options.Placeholder != null && textInput.Length == 0)
            {
                gui.SetTextColor(Colors.Gray7);
                gui.DrawText(options.Placeholder);
            }

            return new Control<string>
            {
                Value = textInput,
                Changed = changed,
                ValueInteractable = textInputInteractable,
                LayoutNode = gui.CurrentNode,
            };
        }

        /// <summary>
        /// With focus, the stroke is 2 wide in the error color or blue. Without focus, it is the
        /// default width in the dimmer error color or border gray, or there is no stroke at all
        /// when DontDrawBorderWhenNotFocused is set.
        /// </summary>
        private static void ApplyStroke(EffectBuilder eb, bool hasFocus, ValidationError[] errors, bool dontDrawBorderWhenNotFocused)
        {
            if (hasFocus)
            {
                eb.Stroke(ComputeErrorColor(errors, hasFocus) ?? Colors.Blue, 2);
            }
            else if (!dontDrawBorderWhenNotFocused)
            {
                eb.Stroke(ComputeErrorColor(errors, hasFocus) ?? Colors.BorderGray);
            }
        }

        /// <summary>
        /// Takes the largest Severity value among the errors by comparison. Info alone gives null,
        /// so the normal color is used. For example, Warning plus Error resolves to Error, which is
        /// red when focused and Red9 otherwise. Any other severity throws.
        /// </summary>
        private static PgColor? ComputeErrorColor(ValidationError[] errors, bool hasFocus)
        {
            if (errors.Length == 0)
            {
                return null;
            }
            Severity severity = Severity.Info;
            foreach (var validationError in errors)
            {
                if (validationError.ValidationMessage.Severity > severity)
                {
                    severity = validationError.ValidationMessage.Severity;
                }
            }
            return severity switch
            {
                Severity.Info => null,
                Severity.Warning => hasFocus ? Colors.Yellow : Colors.Yellow7,
                Severity.Error => hasFocus ? Colors.Red : Colors.Red9,
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        public static void TextInput(this Gui gui, StorageString textInput)
        {
            // Edits a StorageString in place by passing its text through a plain text field and
            // storing the result back.
            var text = textInput.ToString();
            text = gui.TextInput(text);
            textInput.Set(text);
        }

        /// <summary>
        /// Measures how long one unit along X becomes under the current transform at the node's
        /// center: 1 with no scaling, 2 at double scale. The checkbox and the dropdown arrow
        /// multiply their pixel nudges by it.
        /// </summary>
        public static float GetScale(this Gui gui)
        {
            Matrix4x4 transform = gui.State.Transform.Transform;
            Vector2 center = gui.CurrentNode.Rect.Center;
            return Vector2.Distance(PgMath.TransformPoint(center, ref transform), PgMath.TransformPoint(center + Vector2.UnitX, ref transform));
        }

        /// <summary>TryParse in the current culture, the one the number fields format with.</summary>
        public static bool TryParseNumber<T>(ReadOnlySpan<char> text, out T result) where T : INumber<T>
            => T.TryParse(text, null, out result);

        /// <summary>TryParse for a number held in a StringView.</summary>
        public static bool TryParseNumber<T>(StringView text, out T result) where T : INumber<T>
            => TryParseNumber(AsChars(text), out result);

        /// <summary>
        /// UTF-16 views are read in place as chars, two bytes each, without copying, so the span is
        /// only usable while those bytes stay unchanged. Other encodings are converted into a new
        /// string.
        /// </summary>
        private static unsafe ReadOnlySpan<char> AsChars(StringView text)
        {
            if (text.Encoding == TextEncoding.Utf16)
            {
                return new ReadOnlySpan<char>((void*)text.Bytes.Ptr, (int)(text.Bytes.Count / 2));
            }

            return text.ToString().AsSpan();
        }

        /// <summary>
        /// Number field that formats with ToString and parses with TryParseNumber, built on
        /// ParsedField.
        /// </summary>
        public static Control<T> NumberField<T>(this Gui gui, T number, ValidationError[] errors, float minWidth = 200, bool readOnly = false) where T : unmanaged, INumber<T>
            => gui.ParsedField<T>(number, n => n.ToString() ?? "", (ReadOnlySpan<char> text, out T value) => TryParseNumber(text, out value), errors, minWidth, readOnly);

        /// <summary>Self-contained text field that parses input while editing.</summary>
        public static unsafe Control<T> ParsedField<T>(this Gui gui, T current, Func<T, string> format, TextParser<T> tryParse, ValidationError[] errors, float minWidth = 200, bool readOnly = false)
        {
            // The read-only form shows the formatted value in a read-only text input and returns
            // the current value unchanged.
            if (readOnly)
            {
                Control<string> roResult = gui.TextInput(format(current), new TextInputOptions { Readonly = true });
                return new Control<T>
                {
                    Value = current,
                    Changed = false,
                    ValueInteractable = roResult.ValueInteractable,
                    LayoutNode = roResult.LayoutNode
                };
            }

            // The returned value starts as the caller's value; only a successful parse of edited
            // text replaces it.
            T value = current;

            bool changed = false;

            using var _ = gui.Node(Size.Expand(), Size.Fit).Padding(9, 6).MinWidth(minWidth).Enter();

            Interactable interactable = gui.CurrentNode.GetInteractable().MakeFocusable(Interactions.PointerDown);
            if (interactable.OnHover())
            {
                gui.SetCursor(PgCursor.Text);
            }

            EffectBuilder shape = gui.DrawSdBackgroundRect(4).SolidColor(Colors.White);

            TextLayoutDataLayouted prepared;
            // The edit text lives in UTF-16 storage so that it survives across frames and AsChars
            // can read it without converting.
            StorageString textStorage = gui.Storage.GetString(64, TextEncoding.Utf16, out bool isNew);
            // The text is reset from the current value when the storage is new or the field just
            // gained focus, so each edit session starts from the value the caller holds.
            if (isNew || interactable.OnGainedFocus())
            {
                textStorage.Set(format(current));
            }

            if (interactable.HasFocus())
            {
                // The editor's storage is the field's own, so what follows keeps its storage when focus leaves.
                using var editorScope = gui.EnterDataScope(interactable.Id);
                shape.Stroke(Colors.Blue, 2);
                prepared = gui.PrepareTextLayouted(textStorage);
                TextEditor textEditor = gui.GetTextEditor(interactable, ref prepared);
                textEditor.cursorColor = PgColor.Black;
                textEditor.selectionColor = Colors.BlueHighlightedEntry;
                var textEdit = textEditor.HandleTextEditing();
                textEditor.ApplyTextEditToStorageString(textEdit, textStorage, out var textModifiedByEditor);
                // Every edit sets Changed, even when the text does not parse. If the caller holds
                // 12 and the text becomes "12a", the parse fails and 12 is returned with Changed
                // true.
                if (textModifiedByEditor)
                {
                    changed = true;
                    if (tryParse(AsChars(textStorage.AsStringView()), out var edited))
                    {
                        value = edited;
                    }
                    gui.RequestPass("ParsedField text modified");
                    // Bumping the version makes the prepared layout treat the stored text as new,
                    // so the edited string is laid out again.
                    prepared.TextData.CrossPassLayout->NativeStringVersionId++;
                }
                DrawErrorTooltip(gui, errors);
            }
            else
            {
                // Without focus the field shows the formatted current value and not the stored
                // text, so unparsable leftover text disappears once focus leaves.
                shape.Stroke(Colors.BorderGray);
                prepared = gui.PrepareTextLayouted(format(current));
            }

            gui.DrawText(ref prepared.TextData);

            return new Control<T>
            {
                Value = value,
                Changed = changed,
                LayoutNode = gui.CurrentNode,
                ValueInteractable = interactable
            };
        }

        /// <summary>
        /// Stacks one colored box per error next to the current node, above other content. The
        /// field's z index is read before the base state scope is entered, so the stack can be
        /// placed 10 above it. Each box then takes the control-popup z index. An unknown severity
        /// throws.
        /// </summary>
        public static void DrawErrorTooltip(Gui gui, ValidationError[] errors)
        {
            if (errors.Length == 0)
            {
                return;
            }
            var zIndex = gui.State.ZIndex;
            using var _ = gui.EnterStateScope(gui.State.BaseState);
            gui.SetZIndex(zIndex + 10);

            using var __ = gui.Node().PositionRelativeTo(gui.CurrentNode, 0.5f, 0, 0.5f, 1f)
                .SelfOffsetY(-3).Enter();
            foreach (var validationError in errors)
            {
                using var ___ = gui.Node().Padding(9, 6).Enter();
                gui.SetZIndex(ZIndexes.GetControlPopup(gui));
                switch (validationError.ValidationMessage.Severity)
                {
                    case Severity.Info:
                        gui.DrawSdBackgroundRect(4).SolidColor(Colors.Blue12).Stroke(Colors.Blue10);
                        break;
                    case Severity.Warning:
                        gui.DrawSdBackgroundRect(4).SolidColor(Colors.Yellow10).Stroke(Colors.Yellow6);
                        break;
                    case Severity.Error:
                        gui.DrawSdBackgroundRect(4).SolidColor(Colors.Red10).Stroke(Colors.Red6);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
                gui.DrawText(validationError.ValidationMessage.Message);
            }
        }

        /// <summary>
        /// The default means an editable single-line field with a border and a 200 minimum width.
        /// </summary>
        public struct TextInputOptions
        {
            public bool DontDrawBorderWhenNotFocused;
            public bool Multiline;
            public float MinHeight;
            public bool Readonly;
            public string? Icon;
            public string? Placeholder;
            public Size? Width;
            public float? MinWidth;
            public bool Password;
        }

        /// <summary>
        /// Returns true and sets value when the text parsed. ParsedField keeps the previous value
        /// when it returns false.
        /// </summary>
        public delegate bool TextParser<T>(ReadOnlySpan<char> text, out T value);

        /// <summary>
        /// The default means no None row, editable, a 200 minimum width, and a Filter of OnDemand
        /// because that is the first enum member.
        /// </summary>
        public struct DropDownOptions
        {
        public bool AllowNone;
        public bool Readonly;
        public float? MinWidth;
        public DropDownFilterMode Filter;
    }

    public enum DropDownFilterMode
    {
        /// <summary>Filter field only while typing, or when the filter removed all options</summary>
        OnDemand,
        /// <summary>Filter field always visible above the options - for long lists</summary>
        Always,
        /// <summary>No filter field, typing does nothing</summary>
        Never
    }

    /// <summary>
    /// One option's value with its label, icon, group and detail precomputed when the snapshot is
    /// filled.
    /// </summary>
    private readonly record struct DropDownOption<T>(T Value, string Label, string? Icon, int Group, string? Detail);

	/// <summary>
	/// State of one open dropdown list: the captured options, the current filter text and the
	/// display rows built from them.
	/// </summary>
	private sealed class DropDownSnapshot<T>
	{
        public readonly List<DropDownOption<T>> Options = [];
        public bool HasIcons;
        public bool HasGroups;
        public bool AllowNone;

        // Indices into Options, in display order
        public readonly List<int> Rows = [];
        public string Filter = "";
        // Panel size while unfiltered, kept while filtering to stop the layout from jumping
        public Vector2 UnfilteredSize;

        /// <summary>
        /// Rebuilds Rows from Filter. The None row, as -1, comes first only when AllowNone is set
        /// and the filter is empty. Options follow if their label contains the filter, ignoring
        /// case. Filter "ar" over Bar, Car and Dog gives rows 0 and 1 with no None row.
        /// </summary>
        public void UpdateRows()
        {
            ReadOnlySpan<char> filter = Filter.AsSpan();
            Rows.Clear();

            if (AllowNone && filter.Length == 0)
            {
                Rows.Add(-1);
            }

            for (int i = 0; i < Options.Count; i++)
            {
                if (filter.Length > 0 && !Options[i].Label.AsSpan().Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Rows.Add(i);
            }
        }

        /// <summary>
        /// -1 (the None row) maps to int.MinValue so it never shares a group with a real option.
        /// </summary>
        public int GroupOf(int index) => index < 0 ? int.MinValue : Options[index].Group;

        /// <summary>
        /// Returns the first index whose value is equal under default equality. If no option
        /// matches it returns int.MinValue, which never equals a row index, not even -1.
        /// </summary>
        public int IndexOf(T value)
        {
            for (int i = 0; i < Options.Count; i++)
            {
                if (EqualityComparer<T>.Default.Equals(Options[i].Value, value))
                {
                    return i;
                }
            }

            return int.MinValue;
        }
	}

        public struct MultiDropdownEntry
        {
            public string Name;
            public bool Checked;
            public bool Disabled;
            public bool Changed;

            public MultiDropdownEntry(string name, bool @checked, bool disabled = false)
            {
                Changed = false;
                Name = name;
                Checked = @checked;
                Disabled = disabled;
            }
        }

        // Banners are for prominent messages that may not be exactly towards the status of the object but
        // should stand out while being able to direct the user options for progress etc.
        public struct BannerTypeInfo
        {
            public string Icon;
            public PgColor BackgroundColor;
            public PgColor BorderColor;
        }

        /// <summary>
        /// DrawBanner indexes BannerTypeInfos by this enum's numeric value, so the two must stay in
        /// the same order.
        /// </summary>
        public enum BannerType
        {
            Info,
            Error,
            Warning,
            Success,
            Message
        }

        /// <summary>
        /// One entry per BannerType, in enum order: Info, Error, Warning, Success, Message.
        /// </summary>
        public static readonly BannerTypeInfo[] BannerTypeInfos =
        [
            new BannerTypeInfo { Icon = Icons.Info, BackgroundColor = Colors.Blue13, BorderColor = Colors.Blue10 },
            new BannerTypeInfo { Icon = Icons.Error, BackgroundColor = Colors.Red11, BorderColor = Colors.Red9 },
            new BannerTypeInfo { Icon = Icons.Info, BackgroundColor = Colors.Yellow10, BorderColor = Colors.Yellow6 },
            new BannerTypeInfo { Icon = Icons.Success, BackgroundColor = Colors.Green11, BorderColor = Colors.Green9 },
            new BannerTypeInfo { Icon = Icons.Info, BackgroundColor = Colors.Gray13, BorderColor = Colors.Gray10 },
        ];

        /// <summary>
        /// Draws a full-width strip 40 high with the type's fill and 1-pixel top and bottom border
        /// lines, then the type icon, the text, and a cross icon pushed to the right end by an
        /// expanding spacer node.
        /// </summary>
        public static void DrawBanner(Gui gui, BannerType bannerType, string text)
        {
            BannerTypeInfo info = BannerTypeInfos[(int)bannerType];
            using var _ = gui.Node().Width(Size.Expand()).Height(40).ContentAlignY(0.5f).Gap(10).FlowX().PaddingX(13).Enter();

            gui.DrawBackgroundRect(info.BackgroundColor);
            gui.DrawRect(new PgRect(gui.CurrentNode.Rect.TopLeft, new Vector2(gui.CurrentNode.Rect.Width, 1)), info.BorderColor);
            gui.DrawRect(new PgRect(gui.CurrentNode.Rect.BottomLeft - new Vector2(0, 1), new Vector2(gui.CurrentNode.Rect.Width, 1)), info.BorderColor);

            gui.DrawIcon(info.Icon, 16f);
            gui.SetTextSize(14);
            gui.SetTextFont(Fonts.FontMedium);
            gui.DrawText(text);
            gui.Node().Width(Size.Expand());
            gui.DrawIcon(Icons.Cross, 15f);
        }
}
