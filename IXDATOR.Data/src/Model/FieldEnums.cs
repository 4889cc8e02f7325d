/*
 * Enums for a field's size kind and reference cardinality.
 */
namespace IXDATOR.Data.Model;

public enum FieldSize
{
    Static,
    Dynamic,
}

public enum ReferenceSupport
{
    Single,
    Multiple,
}
