using IXDATOR.Data;
using RalnoNia;

namespace IXDATOR.Ui.Controls;

/// <summary>
/// The editors of a search condition's filter, drawn in one row by a field's control
/// (<see cref="IControl.DrawSearchFilter"/>); each edits the filter object in place.
/// </summary>
public static class SearchFilterControls
{
    /// <summary>How the text matches, and the text.</summary>
    public static void DrawStringFilter(Gui gui, StringSearchFilter filter)
    {
        using var _ = gui.Node().FlowX().Gap(6).ContentAlignY(0.5f).Enter();
        var type = gui.ValueDropDown(filter.Type, Enum.GetValues<StringMatchType>(), x => x.ToString());
        if (type.Changed)
            filter.Type = type.Value;
        var value = gui.TextInput(filter.Value);
        if (value.Changed)
            filter.Value = value.Value;
    }

    /// <summary>Whether the value must be set or unset.</summary>
    public static void DrawBooleanFilter(Gui gui, BooleanSearchFilter filter)
    {
        using var _ = gui.Node().FlowX().ContentAlignY(0.5f).Enter();
        var value = gui.Checkbox(filter.Value);
        if (value.Changed)
            filter.Value = value.Value;
    }

    /// <summary>The operator and its bound, and the upper bound for <see cref="RangeOperator.Between"/>, each
    /// bound drawn by <paramref name="drawValue"/>.</summary>
    public static void DrawRangeFilter<T>(Gui gui, RangeSearchFilter<T> filter, Func<Gui, T, Control<T>> drawValue)
        where T : unmanaged, IComparable<T>
    {
        using var _ = gui.Node().FlowX().Gap(6).ContentAlignY(0.5f).Enter();
        var op = gui.ValueDropDown(filter.Operator, Enum.GetValues<RangeOperator>(), x => x.ToString());
        if (op.Changed)
            filter.Operator = op.Value;
        var from = drawValue(gui, filter.From);
        if (from.Changed)
            filter.From = from.Value;
        if (filter.Operator != RangeOperator.Between)
            return;
        gui.DrawText("and");
        var to = drawValue(gui, filter.To);
        if (to.Changed)
            filter.To = to.Value;
    }
}
