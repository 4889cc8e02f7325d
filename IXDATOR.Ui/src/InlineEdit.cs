/*
 * Names the object and field being edited in place, with an optional cancel callback.
 */
using System.Runtime.InteropServices;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Data.Model;

namespace IXDATOR.Ui;

public sealed class InlineEdit {
    public required Guid ObjId { get; init; }
    public required Guid FldId { get; init; }
    public Action? OnCancel { get; init; }
}
