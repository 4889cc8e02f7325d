/*
 * Enums and small structs for table queries: sort direction, the kinds of query values, grouping
 * and sorting by field id, and whether results come back grouped.
 */
using IXDATOR.Data.Model;

namespace IXDATOR.Data.Querying;

public enum Dir { Ascending, Descending }

internal enum QueryValueKind
{
    Null,
    String,
    Integer,
    Decimal,
    DateTime,
    Boolean,
    Guid,
    Enum,
    ObjectId
}

internal struct TableQueryGroup
{
    public Guid FieldId;
}

internal struct TableQuerySort
{
    public Guid FieldId;
    public Dir Direction;
}

internal enum QueryResultKind
{
    UngroupedObjects,
    Groups,
}
