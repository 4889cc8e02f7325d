/*
 * Shows an object's validation results in the GUI, in two forms. CustomizeTab draws small
 * per-severity count pills. DrawControl draws a bordered panel that lists each message. Both draw
 * from two sources: Validation objects whose ids are stored on the given field, and the session's
 * ErrorsByObject messages for the object. ValidationMessageFromValidation turns a stored
 * Validation into a ValidationMessage; if the object is not loaded yet, it requests it from
 * ClientData and returns a placeholder.
 */
using System;
using System.Runtime.InteropServices;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using static RalnoNia.LayoutNodeExtensions;
using static RalnoNia.SdfEffectBuilderExtensions;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class ValidationControl : IControl
{
    public void CustomizeTab(Gui gui, DbSession session, Guid objId, IField? field)
    {
        // The stored validation ids are looked up by field id, so there is nothing to count
        // without a field.
        if (field is null)
            return;
        
        // validationIds is allocated in this scope's arena, so it is used only until the method
        // returns.
        using var scope = session.Arena.Scope();
        var validationIds = session.GetAsoValues(objId, field.Id, scope.Arena);
        
        var errorCount = 0;
        var warningCount = 0;
        var infoCount = 0;
        // An id whose Validation object is not loaded yet is requested and left out of the counts
        // this time, so the counts can grow after it arrives.
        foreach (var validationId in validationIds)
        {
            if (session.TryGetObjFromGuid<Validation>(validationId, out var validation))
            {
                if (validation.Severity == Validation.SeverityEnum.Error)
                    errorCount++;
                if (validation.Severity == Validation.SeverityEnum.Warning)
                    warningCount++;
                if (validation.Severity == Validation.SeverityEnum.Info)
                    infoCount++;
            }
            else
            {
                ClientData.RequestObj(validationId);
            }
        }
        
        // Session messages add to the same three counters, and a severity outside the three
        // handled values throws instead of being ignored.
        var messages = session.ErrorsByObject.GetValueOrDefault(objId, []);
        foreach (var validationMessage in messages)
        {
            switch (validationMessage.ValidationMessage.Severity)
            {
                case Severity.Info:
                    infoCount++;
                    break;
                case Severity.Warning:
                    warningCount++;
                    break;
                case Severity.Error:
                    errorCount++;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        // The local function captures isFirst, so only the first pill that actually draws gets a
        // background. For example, with 0 errors and 2 warnings, the warning pill gets the Yellow7
        // background and a following info pill gets none.
        var isFirst = true;
        using (Enter(gui.Node().Height((Size)16).FlowX()))
        {
            DrawPillForSeverity(Icons.Error, Colors.Red1, Colors.Red9, errorCount);
            DrawPillForSeverity(Icons.Warning, Colors.Yellow1, Colors.Yellow7, warningCount);
            DrawPillForSeverity(Icons.Info, Colors.Blue1, Colors.Blue12, infoCount);
            // This return ends the block before the local function declaration, and the Enter
            // scope is still disposed.
            return;

            void DrawPillForSeverity(string icon, PgColor textColor, PgColor backgroundColor, int count)
            {
                // A severity with a zero count draws no node at all, so no space is taken for it.
                if (count == 0)
                    return;
                
                const float iconSize = 16f;
                using (Enter(gui.Node().Height(iconSize).FlowX().Gap(4).ContentAlignY(0.5f).PaddingX(4)))
                {
                    if (isFirst)
                    {
                        isFirst = false;
                        gui.DrawSdBackgroundRect(4).SolidColor(backgroundColor);
                    }
                    var textSize = 10f;
                    gui.SetTextSize(ref textSize);
                    Icons.DrawIcon(gui, icon, 10);
                    gui.SetTextColor(ref textColor);
                    gui.DrawText(count.ToString());
                }
            }
        }
    }

    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        // validationIds lives in this scope's arena and is read only inside this method.
        using var scope = session.Arena.Scope();
        
        var messages = session.ErrorsByObject.GetValueOrDefault(objId, []);
        var validationIds = session.GetAsoValues(objId, context.Field.Id, scope.Arena);
        // Only when there are no messages, no stored ids and the control is not in edit mode does
        // it return without drawing. The method returns Unhandled on both paths.
        if (messages.Length == 0 && validationIds.Length == 0 && !context.IsEditMode)
            return ControlResult.Unhandled;

        // The panel fills the width and fits its content, but is never shorter than
        // context.AvailableHeight.
        using (Enter(gui.Node(Size.Expand(), Size.Fit).MinHeight(context.AvailableHeight)))
        {
            gui.DrawSdBackgroundRect(4).SolidColor(Colors.White);
            
            using (Enter(gui.Node(Size.Expand(), 30).FlowX().ContentAlignY(0.5f).PaddingX(10).Gap(10)))
            {
                gui.SetTextFont(Fonts.FontMedium);
                gui.DrawText("Validation");
                gui.SetTextFont(Fonts.FontRegular);
                
                // This empty expanding node pushes the timestamp and button that follow it to the
                // right edge.
                gui.Node().Width(Size.Expand());
                
                gui.SetTextColor(ref Colors.Gray7);
                gui.DrawText($"Checked 12:04");
                
                GuiControls.IconButtonText(gui, Icons.Refresh, "Re-run");
                
                // Draws a 1-pixel line along the header's bottom edge. For a rect with Bottom 30,
                // the line sits at y 29.
                var rect = gui.CurrentNode.Rect;
                gui.DrawRect(rect.X, rect.Bottom - 1, rect.Width, 1, ref Colors.Gray12);
            }

            using (Enter(gui.Node(Size.Expand(), Size.Fit)))
            {
                // Stored validations are listed before session messages, and each one is wrapped
                // with the current objId so that "Go to field" opens this object.
                foreach (var validationGuid in validationIds)
                    DrawValidation(gui, new ValidationError()
                    {
                        ObjId = objId,
                        ValidationMessage = ValidationMessageFromValidation(session, validationGuid)
                    });

                foreach (var validation in messages)
                    DrawValidation(gui, validation);
            }
            
            // The border stroke is drawn after the children, on the same panel node.
            gui.DrawSdBackgroundRect(4).Stroke(Colors.BorderGray, 1);
        }
        
        return ControlResult.Unhandled;
    }

    public static ValidationMessage ValidationMessageFromValidation(DbSession session, Guid validationGuid)
    {
        // Any SeverityEnum value other than Warning or Error maps to Info. An empty FieldGuid
        // becomes null, and a non-empty one must parse as a Guid or Guid.Parse throws.
        if (session.TryGetObjFromGuid<Validation>(validationGuid, out var validation))
        {
            var severity = Severity.Info;
            if (validation.Severity == Validation.SeverityEnum.Warning)
                severity = Severity.Warning;
            else if (validation.Severity == Validation.SeverityEnum.Error)
                severity = Severity.Error;
            return new ValidationMessage()
            {
                FieldGuid = string.IsNullOrEmpty(validation.FieldGuid) ? null : Guid.Parse(validation.FieldGuid),
                Message = validation.Message,
                RuleCode = validation.RuleCode,
                Severity = severity
            };
        }
        
        // The placeholder has no FieldGuid, so DrawValidation shows no "Go to field" button for it
        // until the object loads.
        ClientData.RequestObj(validationGuid);
        return new ValidationMessage()
        {
            FieldGuid = null,
            Message = $"Loading...",
            RuleCode = "",
            Severity = Severity.Info
        };
    }

    private void DrawValidation(Gui gui, ValidationError validation)
    {
        using (Enter(gui.Node().FlowX().PaddingX(10).PaddingY(5).Gap(10).ContentAlignY(0.5f).Width(Size.Expand())))
        {
            // The row is highlighted while the pointer hovers over it.
            var interactable = gui.CurrentNode.GetInteractable();
            if (interactable.OnHover())
                gui.DrawSdBackgroundRect().SolidColor(Colors.Gray13);
            
            using (Enter(gui.Node().FlowX()))
            {
                Icons.DrawIcon(gui, IconFromSeverity(validation.ValidationMessage.Severity), 16);
            }
            
            using (Enter(gui.Node().Width(Size.Expand())))
                gui.DrawText(validation.ValidationMessage.Message);
            
            // The button appears only when the message names a field; clicking it opens the object
            // with that field focused.
            if (validation.ValidationMessage.FieldGuid != null)
            {
                if (GuiControls.Button(gui, "Go to field"))
                {
                    ClientData.Open(validation.ObjId, new OpenOptions()
                    {
                        FocusField = validation.ValidationMessage.FieldGuid
                    });
                }
            }
        }
    }

    /// <summary>
    /// Only the three known severities have an icon; any other value throws.
    /// </summary>
    private string IconFromSeverity(Severity validationSeverity) => validationSeverity switch
    {
        Severity.Info => Icons.Info,
        Severity.Warning => Icons.Warning,
        Severity.Error => Icons.Error,
        _ => throw new ArgumentOutOfRangeException(nameof(validationSeverity), validationSeverity, null)
    };
}
