/*
 * Supplies the "New …" entries for a reference list by offering one entry per type that the
 * field's target entity allows to be created. Each type takes one of two paths. If the primary
 * name field is its only mandatory field, the object is created and linked at once, and the user
 * then names it inline. Otherwise an asynchronous dialog collects the values and links the object
 * through a callback. In both paths, context.OnCreated is told about the new object.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Commands;

internal class CreateObjectCommands : IListCommandProvider
{
    public IEnumerable<ContextMenuEntry> GetEntries(RootEntity owner, ReferenceField field, CommandContext context)
    {
        foreach (var created in field.OtherEntity.GetCreatableTypes())
        {
            // A non-null result means only a name is needed, so no dialog is required; the "..."
            // suffix on the other branch marks entries that open a dialog.
            var nameField = NameOnlyField(created);
            if (nameField != null)
            {
                yield return new ContextMenuEntry
                {
                    Title = "New " + created.Name,
                    Icon = created.Icon ?? Icons.Plus,
                    Execute = () => CreateInline(owner, field, created, nameField, context),
                    Group = Group.NewGroup,
                };
            }
            else
            {
                yield return new ContextMenuEntry
                {
                    Title = "New " + created.Name + "...",
                    Icon = created.Icon ?? Icons.Plus,
                    Execute = () => CreateWithDialog(owner, field, created, context),
                    Group = Group.NewGroup
                };
            }
        }
    }

    /// <summary>
    /// Returns the primary name field only when no other field is mandatory. For example, a type
    /// with a mandatory name and a mandatory code gives null. A type without a primary name field
    /// also gives null.
    /// </summary>
    private static FieldDefinition? NameOnlyField(EntityDefinition type)
    {
        var nameField = type.PrimaryNameField;
        if (nameField == null)
            return null;
        foreach (var fld in type.GetAllFieldDefinitions())
        {
            if (fld.IsMandatory && fld != nameField)
                return null;
        }
        return nameField;
    }

    private static void CreateInline(RootEntity owner, ReferenceField field, EntityDefinition type,
        FieldDefinition nameField, CommandContext context)
    {
        var session = owner.DbSession;
        // The object is created and linked before the user types a name. Cancelling the inline
        // edit deletes it, so no unnamed object is left behind.
        var objId = session.CreateObj(type.Id);
        session.LinkAso(owner.ObjId, field.Id, objId, field.OtherId);
        // If the new ID cannot be resolved to an entity, the object stays created and linked, but
        // no edit is requested and OnCreated is not raised.
        if (!session.TryGetObjFromGuid(objId, out RootEntity newObj))
            return;
        context.OnCreated?.Invoke(newObj);
        context.RequestInlineEdit(newObj, nameField.Id,
            onCancel: () => session.DeleteObj(objId));
    }

    private static void CreateWithDialog(RootEntity owner, ReferenceField field, EntityDefinition type,
        CommandContext context)
    {
        ClientData.RunAsync(async () =>
        {
            // Linking happens inside the callback handed to the dialog, so only an object the
            // dialog actually creates gets linked to the owner.
            var newObj = await ClientData.PickCreateObject(type,
                newObj => { newObj.DbSession.LinkAso(owner.ObjId, field.Id, newObj.ObjId, field.OtherId); });
            if (newObj is { } created)
                context.OnCreated?.Invoke(created);
        });
    }
}
