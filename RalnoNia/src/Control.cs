namespace RalnoNia;

/// <summary>What a control returns: its value, whether this frame changed it, and the interactable and node it was drawn with.</summary>
public partial struct Control<T>
{
    public T Value;
    public bool Changed;
    public Interactable ValueInteractable;
    public LayoutNode LayoutNode;

    public static implicit operator T(Control<T> control) => control.Value;
}

public partial struct LabeledControl<T>
{
    public T Value;

    public static implicit operator T(LabeledControl<T> control) => control.Value;
}
