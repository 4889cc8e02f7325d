/*
 * Names a class by its full type name; T is never stored, so equality and ToString rest on that
 * string alone.
 */
namespace IXDATOR.Data.Model;

public readonly record struct ClassReference<T>
{
    public ClassReference(string FullyQualifiedName)
    {
        this.FullyQualifiedName = FullyQualifiedName;
    }

    public string FullyQualifiedName { get; init; }

    public static ClassReference<T> FromType(Type type)
    {
        // FullName is null for generic type parameters, which throw here instead.
        return new ClassReference<T>(type.FullName
            ?? throw new ArgumentException("Type has no fully qualified name.", nameof(type)));
    }

    public override string ToString()
    {
        return FullyQualifiedName;
    }

    public void Deconstruct(out string FullyQualifiedName)
    {
        FullyQualifiedName = this.FullyQualifiedName;
    }
}
