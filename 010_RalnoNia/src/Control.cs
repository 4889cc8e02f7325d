namespace RalnoNia;

public partial struct Control<T>
{
    public static implicit operator T(Control<T> control) => control.Value;
}

public partial struct LabeledControl<T>
{
    public static implicit operator T(LabeledControl<T> control) => control.Value;
}
