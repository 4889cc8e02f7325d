/*
 * Edits and displays a money field made of an amount and a currency code. DrawControl pairs a
 * number field with a drop-down of the listed currencies. When either one changes, it writes a new
 * Money built from both current values. DrawTableCell formats the value with the client's currency
 * info when that info is available.
 */
using System;
using IXDATOR.BaseModel.FieldTypes;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class MoneyControl : IControl
{
    /// <summary>
    /// Order matters here: the first entry is the fallback shown when the stored currency is not in
    /// this list.
    /// </summary>
    private static readonly CurrencyCode[] Currencies = [new CurrencyCode('E', 'U', 'R'), new CurrencyCode('C', 'H', 'F'), new CurrencyCode('U', 'S', 'D')];

    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var value = Values.BuiltInValueAccessors.GetMoneyFldValue(session, objId, context.Field.Id);

        // A stored code outside the list is shown as EUR. Editing only the amount then also writes
        // EUR, because the write takes dropDown.Value.
        var currency = Array.IndexOf(Currencies, value.Currency) == -1 ? Currencies[0] : value.Currency;

        var hasFinished = false;

        using (gui.Node(Size.Expand(), Size.Fit).FlowX().Gap(6).Enter())
        {
            var numberControl =
                GuiControls.NumberField(gui, value.Amount, context.Errors, 60, readOnly: context.ReadOnly);

            if (context.Focus)
            {
                numberControl.ValueInteractable.RequestFocus(FocusReason.Navigation);
            }

            var dropDown = GuiControls.ValueDropDown(gui, currency, Currencies, c => c.ToString(),
                new GuiControls.DropDownOptions { MinWidth = 70, Readonly = context.ReadOnly }
            );

            if (numberControl.Changed || dropDown.Changed)
            {
                if (!context.ReadOnly)
                {
                    Values.BuiltInValueAccessors.SetMoneyFldValue(session, objId, context.Field.Id, new Money()
                    {
                        Amount = numberControl.Value,
                        Currency = dropDown.Value
                    });
                }
            }

            // Choosing a currency ends the edit at once. The amount ends the edit only when its
            // field loses focus.
            hasFinished = dropDown.Changed || numberControl.ValueInteractable.OnLostFocus();
        }

        return hasFinished ? ControlResult.Saved : ControlResult.Handled;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field, EditContext editContext)
    {
        var value = Values.BuiltInValueAccessors.GetMoneyFldValue(session, objId, field.Id);

        // Falls back to MoneyField.Format when the currency is empty or the client returns no info
        // for it.
        if (!value.Currency.IsEmpty() && ClientData.GetCurrencyInfo(value.Currency) is { } currencyInfo)
        {
            gui.DrawText(currencyInfo.Format(value.Amount));
        }
        else
        {
            gui.DrawText(MoneyField.Format(value));
        }
    }
}
