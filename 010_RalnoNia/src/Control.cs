namespace RalnoNia;

public partial struct Control<T>
{
    public T Value;
    public bool Changed;
    public Interactable ValueInteractable;
    public LayoutNode ValueNode;

    public static implicit operator T(Control<T> control) => control.Value;
}

public partial struct LabeledControl<T>
{
    public T Value;

    public static implicit operator T(LabeledControl<T> control) => control.Value;
}
