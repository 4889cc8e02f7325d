/*
 * Positional record holding an object list's columns, sort field and sort direction.
 */
using System;

namespace IXDATOR.Ui.Controls;

internal sealed record ObjectListState(ObjectListColumn[] Columns, Guid? SortFieldId, bool SortDescending);
