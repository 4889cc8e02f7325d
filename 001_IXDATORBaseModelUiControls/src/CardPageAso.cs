using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class CardPageAso : IControl
{
}
