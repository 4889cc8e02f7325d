/*
 * Byte-sized enum naming each kind of model edit: update, add and remove for entities, fields and
 * references, and add, remove and update for models.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IXDATOR.Data.Model;

internal enum ModelEditKind : byte
{
    UpdateEntity,
    AddEntity,
    RemoveEntity,
    UpdateField,
    AddField,
    RemoveField,
    UpdateReference,
    AddReference,
    RemoveReference,
    AddModel,
    RemoveModel,
    UpdateModel,
}
