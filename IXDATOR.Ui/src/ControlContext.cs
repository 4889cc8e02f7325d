using IXDATOR.Data;
using IXDATOR.Data.Model;
using RalnoNia;

namespace IXDATOR.Ui;

/// <summary>Per-draw-call parameters for <see cref="IControl.DrawControl"/>.</summary>
public struct ControlContext
{
    /// <summary>Vertical space this control may occupy on screen.</summary>
    public float AvailableHeight;
    /// <summary>Validation errors for this field's current value.</summary>
    public ValidationError[] Errors;
    public string? ControlData;
    public bool IsEditMode;
    public bool ReadOnly;
    public bool Focus;
    public Action<string>? SaveControlData;
    public LayoutNode EditControls;
    internal IField? FieldOrNull;
    /// <summary>The field being drawn; throws <see cref="InvalidOperationException"/> when none was set.</summary>
    public IField Field
        => FieldOrNull ?? throw new InvalidOperationException("This control was drawn without a field.");
}
