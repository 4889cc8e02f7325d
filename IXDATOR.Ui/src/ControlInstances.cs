using System.IO;
using System.Runtime.CompilerServices;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Host;

namespace IXDATOR.Ui;

public static class ControlInstances
{
    /// <summary>
    /// The <see cref="IControl"/> instance behind <paramref name="control"/>'s control class, resolved through the
    /// collection's field type resolver on first use and cached per <see cref="Control"/> instance. Falls back to an
    /// <see cref="UnavailableControl"/> when the type can't be resolved; throws <see cref="InvalidDataException"/>
    /// when the resolved type doesn't implement <see cref="IControl"/>.
    /// </summary>
    extension(Control control)
    {
        public IControl ControlInstance
            => Instances.GetValue(control, Create);
    }

    private static IControl Create(Control control)
    {
        string fullName = control.ControlClass.FullyQualifiedName;
        Type? type = control.Model.Collection.FieldTypeResolver.Resolve(control.Model.Key, fullName);
        if (type == null)
            return new UnavailableControl(control.FullKey, fullName);
        if (!typeof(IControl).IsAssignableFrom(type))
            throw new InvalidDataException($"Type '{type.FullName}' behind '{control.FullKey}' does not implement {nameof(IControl)}.");
        return (IControl)Activator.CreateInstance(type)!;
    }

    private static readonly ConditionalWeakTable<Control, IControl> Instances = new();
}
