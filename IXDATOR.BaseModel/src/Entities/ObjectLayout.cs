/*
 * Gives typed access to one stored layout object: an instance holds only a database session and an
 * object id, and every property reads or writes its value through that session, keyed by an id
 * from the nested Fields class. A new object is created through the session constructor, while a
 * deserialized or cast instance is rebuilt from an existing id. Casts from RootEntity check the
 * stored type id against TypId first. Two instances are equal only when they share the same
 * session and id.
 */
#pragma warning disable
#nullable disable

using System;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Querying;
using MemoryPack;

namespace IXDATOR.BaseModel.Entities;

[MemoryPackable(GenerateType.Object)]
public partial struct ObjectLayout : IWithObjId, ITransactionObject, global::System.IEquatable<ObjectLayout>
{
    /// <summary>
    /// Wraps a Guid so kinds compare by id; a default KindEnum holds Guid.Empty and equals none of
    /// the three named kinds.
    /// </summary>
    public struct KindEnum(global::System.Guid id) : global::System.IEquatable<KindEnum>
    {
        public global::System.Guid Id = id;

        public static bool operator ==(KindEnum a, KindEnum b) => a.Id == b.Id;
        public static bool operator !=(KindEnum a, KindEnum b) => a.Id != b.Id;
        public bool Equals(KindEnum other) => this == other;
        public override bool Equals(object? obj) => obj is KindEnum c ? Equals(c) : false;
        public override int GetHashCode() => Id.GetHashCode();
        public static KindEnum Detail = new KindEnum(new global::System.Guid(new byte[] { 24, 244, 14, 244, 251, 156, 78, 79, 191, 221, 53, 102, 196, 215, 152, 39 }));
        public static KindEnum CreateNew = new KindEnum(new global::System.Guid(new byte[] { 229, 17, 132, 252, 83, 69, 27, 78, 151, 32, 183, 155, 246, 202, 91, 13 }));
        public static KindEnum Sidecar = new KindEnum(new global::System.Guid(new byte[] { 188, 103, 186, 218, 152, 159, 67, 69, 141, 242, 122, 49, 219, 170, 219, 130 }));
    }

    #region Database Members

    /// <summary>
    /// MemoryPack ignores this, so a deserialized instance has a null session until one is
    /// assigned, and every property access fails until then.
    /// </summary>
    private DbSession dbSession;
    ///<inheritdoc/>
    [MemoryPackIgnore]
    public DbSession DbSession
    {
        readonly get => dbSession;
        set => dbSession = value;
    }

    private Guid objId;
    ///<inheritdoc/>
    public Guid ObjId
    {
        readonly get => objId;
        set => objId = value;
    }
    #endregion
    #region Constructors

    /// <summary>
    /// MemoryPack uses this constructor; it only clears both fields and creates nothing in the
    /// database.
    /// </summary>
    [MemoryPackConstructor]
    public ObjectLayout()
    {
        objId = default;
        dbSession = null!;
    }

    /// <summary>
    /// The session is assigned before CreateObj because the getter on the next line reads it;
    /// CreateObj then supplies the id of a freshly created object of this type.
    /// </summary>
    public ObjectLayout(DbSession dbSession)
    {
        this.dbSession = null!;
        this.DbSession = dbSession;
        ObjId = DbSession.CreateObj(TypId);
    }
    #endregion

    /// <summary>
    /// Starts a query rooted at this type's TypId.
    /// </summary>
    public static IxdatorQuery<ObjectLayout> Query() => IxdatorQueryRoots.Query<ObjectLayout>(TypId);

    #region Properties

    /// <summary>
    /// Each get or set goes straight to the session on every call, so nothing is cached in the
    /// struct.
    /// </summary>
    [MemoryPackIgnore]
    public global::System.DateTime CreatedAt
    {
        get => DbSession.GetDateTimeFldValue(ObjId, Fields.CreatedAt);
        set => DbSession.SetFldValue(ObjId, Fields.CreatedAt, value.AsSpan());
    }
    [MemoryPackIgnore]
    public global::System.DateTime UpdatedAt
    {
        get => DbSession.GetDateTimeFldValue(ObjId, Fields.UpdatedAt);
        set => DbSession.SetFldValue(ObjId, Fields.UpdatedAt, value.AsSpan());
    }

    /// <summary>
    /// There is no setter here, so this value is only read through this type.
    /// </summary>
    [MemoryPackIgnore]
    public string DisplayName => DbSession.GetStringFldValue(ObjId, Fields.DisplayName);

    [MemoryPackIgnore]
    public string JsonData
    {
        get => DbSession.GetStringFldValue(ObjId, Fields.JsonData);
        // Strings are stored as UTF-16 bytes, so "Ab" becomes 4 bytes; a null value makes GetBytes
        // throw ArgumentNullException rather than clearing the field.
        set => DbSession.SetFldValue(ObjId, Fields.JsonData, global::System.Text.Encoding.Unicode.GetBytes(value));
    }

    [MemoryPackIgnore]
    public KindEnum Kind
    {
        // Whatever Guid is stored gets wrapped, so an id that matches no named kind yields a
        // KindEnum equal to none of them.
        get => new(DbSession.GetEnumFldValue(ObjId, Fields.Kind));
        set => DbSession.SetEnumFldValue(ObjId, ObjectLayout.Fields.Kind, value.Id);
    }

    [MemoryPackIgnore]
    public string EntityDefinitionId
    {
        get => DbSession.GetStringFldValue(ObjId, Fields.EntityDefinitionId);
        set => DbSession.SetFldValue(ObjId, Fields.EntityDefinitionId, global::System.Text.Encoding.Unicode.GetBytes(value));
    }
    [MemoryPackIgnore]
    public string Name
    {
        get => DbSession.GetStringFldValue(ObjId, Fields.Name);
        set => DbSession.SetFldValue(ObjId, Fields.Name, global::System.Text.Encoding.Unicode.GetBytes(value));
    }
    [MemoryPackIgnore]
    public global::System.Int64 SortOrder
    {
        get => DbSession.GetIntegerFldValue(ObjId, Fields.SortOrder);
        set => DbSession.SetFldValue(ObjId, Fields.SortOrder, value.AsSpan());
    }
    [MemoryPackIgnore]
    public string SeededBy
    {
        get => DbSession.GetStringFldValue(ObjId, Fields.SeededBy);
        set => DbSession.SetFldValue(ObjId, Fields.SeededBy, global::System.Text.Encoding.Unicode.GetBytes(value));
    }
    [MemoryPackIgnore]
    public User UpdatedBy
    {
        // The null-forgiving operator only silences the nullable warning; the result is whatever
        // GetAssoc returns.
        get => DbSession.GetAssoc<User>(ObjId, Fields.UpdatedBy)!;
        set => DbSession.SetAssoc(ObjId, Fields.UpdatedBy, value.ObjId, new global::System.Guid(new byte[] { 226, 78, 31, 107, 69, 203, 155, 72, 190, 16, 16, 119, 114, 196, 119, 165 }));
    }
    [MemoryPackIgnore]
    public User CreatedBy
    {
        get => DbSession.GetAssoc<User>(ObjId, Fields.CreatedBy)!;
        set => DbSession.SetAssoc(ObjId, Fields.CreatedBy, value.ObjId, new global::System.Guid(new byte[] { 96, 9, 12, 101, 114, 45, 228, 76, 164, 16, 238, 226, 193, 181, 232, 204 }));
    }
    [MemoryPackIgnore]
    public AssocCollection<Validation> Validations
        => new AssocCollection<Validation>(DbSession, ObjId, Fields.Validations, Validation.Fields.Obj);
    [MemoryPackIgnore]
    public User? User
    {
        get => DbSession.GetNullableAssoc<User>(ObjId, Fields.User);
        // Assigning null passes Guid.Empty as the target id, and User.Fields.ObjectLayouts is
        // passed as the field on the user side of the link.
        set => DbSession.SetAssoc(ObjId, Fields.User, value?.ObjId ?? Guid.Empty, global::IXDATOR.BaseModel.Entities.User.Fields.ObjectLayouts);
    }

    #endregion
    #region Methods

    /// <summary>
    /// Looks up the definition by the object's stored type id rather than the static TypId, so an
    /// object of a derived type gets its own definition.
    /// </summary>
    public IXDATOR.Data.Model.EntityDefinition GetEntityDefinition() => DbSession.ModelCollection.GetById<IXDATOR.Data.Model.EntityDefinition>(this.GetTypId());
    public Guid GetTypId() => DbSession.GetTypId(ObjId);

    #endregion
    #region Conversions

    /// <summary>
    /// Widening keeps the same session and id without any check, so it never fails.
    /// </summary>
    public static implicit operator RootEntity(ObjectLayout value) => new RootEntity { DbSession = value.DbSession, ObjId = value.ObjId };
    public static explicit operator ObjectLayout(RootEntity value)
    {
        // The stored type id is read first so that objects of any type assignable to ObjectLayout
        // pass the check, not only exact matches.
        Guid typId = value.DbSession.GetTypId(value.ObjId);
        if (!value.DbSession.IsAssignableFrom(TypId, typId)) throw new InvalidCastException($"Cannot cast '{nameof(RootEntity)}' to '{nameof(ObjectLayout)}'");
        return new ObjectLayout { DbSession = value.DbSession, ObjId = value.ObjId };
    }
    /// <summary>
    /// Works like the explicit cast but returns false on a type mismatch. In that case result is
    /// default, with a null session and an empty id.
    /// </summary>
    public static bool TryCastFrom(RootEntity value, out ObjectLayout result)
    {
        Guid typId = value.DbSession.GetTypId(value.ObjId);
        if (value.DbSession.IsAssignableFrom(TypId, typId))
        {
            result = new ObjectLayout { DbSession = value.DbSession, ObjId = value.ObjId };
            return true;
        }
        result = default;
        return false;
    }
    #endregion
    #region Equals and HashCode

    /// <summary>
    /// Identity needs both parts: the same object id opened through two different sessions compares
    /// unequal.
    /// </summary>
    public static bool operator ==(ObjectLayout a, ObjectLayout b) => a.DbSession == b.DbSession && a.ObjId == b.ObjId;
    public static bool operator !=(ObjectLayout a, ObjectLayout b) => a.DbSession != b.DbSession || a.ObjId != b.ObjId;
    public bool Equals(ObjectLayout other) => this == other;
    public override bool Equals(object? obj) => obj is ObjectLayout c ? Equals(c) : false;
    /// <summary>
    /// The hash combines the same two values that == compares, so equal instances hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(DbSession, ObjId);
    /// <summary>
    /// Only the id is printed, so the string does not show which session the instance belongs to.
    /// </summary>
    public override string ToString() => ObjId.ToString();
    #endregion
    #region Class Details

    /// <summary>
    /// Used by the session constructor, Query and both casts to identify this type.
    /// </summary>
    public static Guid TypId { get; } = new global::System.Guid(new byte[] { 123, 165, 14, 16, 151, 204, 208, 76, 154, 108, 251, 146, 101, 167, 250, 234 });
    #endregion

    /// <summary>
    /// Each id selects one stored value of the object and is passed to the session get and set
    /// calls above.
    /// </summary>
    public static class Fields
    {
        public static readonly Guid CreatedAt = new global::System.Guid(new byte[] { 242, 154, 233, 113, 202, 28, 248, 76, 131, 139, 224, 18, 132, 242, 67, 240 });
        public static readonly Guid UpdatedAt = new global::System.Guid(new byte[] { 22, 235, 73, 54, 108, 211, 148, 73, 176, 17, 202, 51, 70, 37, 164, 11 });
        public static readonly Guid DisplayName = new global::System.Guid(new byte[] { 30, 122, 12, 93, 159, 59, 98, 78, 168, 212, 145, 242, 198, 183, 224, 52 });
        public static readonly Guid JsonData = new global::System.Guid(new byte[] { 168, 86, 85, 188, 162, 131, 185, 65, 131, 124, 170, 66, 60, 31, 36, 64 });
        public static readonly Guid Kind = new global::System.Guid(new byte[] { 201, 35, 117, 53, 193, 239, 88, 74, 128, 63, 226, 84, 19, 247, 161, 209 });
        public static readonly Guid EntityDefinitionId = new global::System.Guid(new byte[] { 201, 77, 198, 108, 126, 87, 140, 68, 158, 42, 91, 154, 193, 42, 162, 40 });
        public static readonly Guid Name = new global::System.Guid(new byte[] { 7, 229, 6, 211, 240, 83, 42, 67, 158, 22, 41, 117, 239, 223, 91, 197 });
        public static readonly Guid SortOrder = new global::System.Guid(new byte[] { 100, 28, 138, 47, 219, 144, 55, 78, 181, 162, 199, 224, 79, 99, 24, 218 });
        public static readonly Guid SeededBy = new global::System.Guid(new byte[] { 114, 107, 20, 133, 14, 191, 134, 76, 181, 42, 245, 89, 232, 218, 2, 161 });
        public static readonly Guid UpdatedBy = new global::System.Guid(new byte[] { 134, 115, 4, 63, 180, 11, 65, 74, 158, 67, 162, 211, 201, 47, 158, 70 });
        public static readonly Guid CreatedBy = new global::System.Guid(new byte[] { 190, 179, 213, 217, 4, 33, 60, 75, 184, 49, 180, 137, 190, 187, 172, 156 });
        public static readonly Guid Validations = new global::System.Guid(new byte[] { 53, 238, 176, 174, 202, 189, 16, 64, 161, 162, 108, 194, 126, 21, 74, 211 });
        public static readonly Guid User = new global::System.Guid(new byte[] { 92, 250, 41, 37, 3, 140, 41, 65, 162, 72, 134, 89, 112, 110, 140, 183 });
    }
}
