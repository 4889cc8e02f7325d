using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using RalnoNia;
using static IXDATOR.BaseModel.Ui.Controls.ChipAso;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class DropdownAso : IControl
{
}
