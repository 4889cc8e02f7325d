/*
 * Shows an image field as a picture scaled to fit its layout box, and lets the user replace it by
 * choosing a local file. DrawControl, DrawTableCell and DrawLargePreview each read the field's
 * image handle from the session and pass it, with the current node's rect, to DrawImage. The two
 * editing paths start an upload through ClientData.RunAsync. They write the returned handle back
 * to the same object and field only after the upload completes, not during the draw call that
 * started it.
 */
using System;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using RalnoNia.Internal;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class ImageControl : IControl
{
    /// <summary>
    /// The field is always reported as Handled, even after a click, because the new handle is
    /// written later by the background task. Clicks do nothing when the context is read-only.
    /// </summary>
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var value = Values.BuiltInValueAccessors.GetImageHandleValue(session, objId, context.Field.Id);

        using (gui.Node(Size.Expand()).FlowX().Enter())
        {
            var rect = gui.CurrentNode.Rect;

            DrawImage(gui, value, rect);

            var interactable = gui.CurrentNode.GetInteractable();
            if (!context.ReadOnly && interactable.OnClick(MouseButtons.Left))
            {
                ClientData.RunAsync(async () =>
                {
                    var path = await FilePickerStatic.PickFile();
                    // When the picker returns no path, nothing is uploaded and the stored handle
                    // stays as it was.
                    if (path != null)
                    {
                        var handle = await ClientData.ImageService.UploadImage(path);
                        Values.BuiltInValueAccessors.SetImageHandleValue(session, objId, context.Field.Id, handle);
                    }
                });
            }
        }

        return ControlResult.Handled;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field,
        EditContext editContexts)
    {
        var imageHandle = Values.BuiltInValueAccessors.GetImageHandleValue(session, objId, field.Id);

        using (gui.Node(Size.Expand()).Enter())
        {
            var interactable = gui.CurrentNode.GetInteractable();
            interactable.OnClick(MouseButtons.Left);

            var rect = gui.CurrentNode.Rect;
            DrawImage(gui, imageHandle, rect);
        }
    }

    /// <summary>
    /// Stacks the file picker above the image with a gap of 10, and the inner node gives the image
    /// the remaining space. Always returns true.
    /// </summary>
    public bool DrawLargePreview(Gui gui, DbSession session, Guid objId, FieldDefinition field)
    {
        using (gui.Node(Size.Expand()).Gap(10).Enter())
        {
            DrawFilePicker(gui, session, objId, field.Id);

            using (gui.Node(Size.Expand()).Enter())
            {
                var rect = gui.CurrentNode.Rect;
                DrawImage(gui, Values.BuiltInValueAccessors.GetImageHandleValue(session, objId, field.Id), rect);
            }
        }

        return true;
    }


    private static void DrawImage(Gui gui, Values.ImageHandle imageHandle, PgRect rect)
    {
        // A missing handle draws nothing, so the area stays blank.
        if (imageHandle.IsMissing()) return;
        var image = ClientData.ImageService.GetTexture(imageHandle);

        // While the texture service still reports the image as loading, placeholder text is shown
        // instead. A texture that is no longer alive shows "(empty)".
        if (image.IsLoading)
        {
            gui.DrawText("Loading...");
        }
        else if (!image.PgTexture.IsAlive)
        {
            gui.DrawText("(empty)");
        }
        else
        {
            var texture = image.PgTexture;

            var size = new System.Numerics.Vector2(texture.Width, texture.Height);

            var scaleX = rect.Width / size.X;
            var scaleY = rect.Height / size.Y;

            // The smaller factor keeps the aspect ratio and fits both sides. A 400x100 texture in
            // a 200x100 rect gives scaleX 0.5 and scaleY 1, so it is drawn at 200x50, centred in
            // the rect.
            var scale = MathF.Min(scaleX, scaleY);

            var scaledSize = size * scale;
            var imageRect = PgRect.FromCenterPoint(rect.Center, scaledSize);

            gui.DrawSdRect(imageRect)
                .Texture(texture, new SdTextureArgs() { Size = scaledSize });
        }
    }

    private static void DrawFilePicker(Gui gui, DbSession session, Guid objId, Guid fldId)
    {
        // An upload starts only when the picker reports a change that carries a path.
        var filePicker = FilePickerStatic.FilePicker(gui);
        if
            (filePicker.Changed && filePicker.Value.FilePath != null)
        {
            ClientData.RunAsync(async () =>
            {
                var handle = await ClientData.ImageService.UploadImage(filePicker.Value.FilePath!);
                Values.BuiltInValueAccessors.SetImageHandleValue(session, objId, fldId, handle);
            });
        }
    }
}
