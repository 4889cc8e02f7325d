/*
 * Represents one stored validation finding as a small struct handle, a session plus an object id,
 * that keeps no field data of its own. Every property reads or writes through the DbSession using
 * a Guid from Fields, while associations go through GeneratedCodeHelper together with the field id
 * of the other end. Only ObjId is part of the MemoryPack form because DbSession is ignored, so a
 * deserialized value needs DbSession assigned before any field property is used. Conversions to
 * and from RootEntity reuse the same session and id, and the cast down checks the stored type
 * first.
 */
namespace IXDATOR.BaseModel.Entities;

using System;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using IXDATOR.BaseModel;
[MemoryPack.MemoryPackable]
public partial struct Validation : IWithObjId, ITransactionObject, IEquatable<Validation>
{
    /// <summary>
    /// Every field property goes through this session, and equality compares it by reference, so
    /// two handles on different sessions are never equal.
    /// </summary>
    private DbSession dbSession;
    private Guid objId;
    /// <summary>
    /// Used by MemoryPack, leaving an empty id and a null session until both are assigned.
    /// </summary>
    [MemoryPack.MemoryPackConstructor]
    public Validation()
    {
        objId = new();
        dbSession = default!;
    }
    /// <summary>
    /// Creates a new stored object of this type in the given session and binds the handle to it.
    /// </summary>
    public Validation(DbSession dbSession)
    {
        this.dbSession = default!;
        // The session must be set before the next line, because CreateObj is called through the
        // DbSession property.
        DbSession = dbSession;
        ObjId = DbSession.CreateObj(TypId);
    }
    /// <summary>
    /// Starts a query rooted at this entity's type id.
    /// </summary>
    public static IxdatorQuery<Validation> Query() => IxdatorQueryRoots.Query<Validation>(TypId);
    ///a4d0cd75-0835-445b-a41d-5352e7adaae1
    [MemoryPack.MemoryPackIgnore]
    public SeverityEnum Severity 
        {
            // The store holds only the option's Guid, so the getter wraps it in SeverityEnum and
            // the setter unwraps it through Id.
            get => new(BaseModel.Values.BuiltInValueAccessors.GetEnumFldValue(DbSession, ObjId, Fields.Severity));
            set => BaseModel.Values.BuiltInValueAccessors.SetEnumFldValue(DbSession, ObjId, Fields.Severity, value.Id);
        }
    /// <summary>
    /// Wraps an option Guid and compares by Id alone, so an id that is not one of the named options
    /// below still round-trips and compares normally.
    /// </summary>
    public struct SeverityEnum(Guid id) : IEquatable<SeverityEnum>
    {
        public Guid Id = id;
        
        public static bool operator ==(SeverityEnum a, SeverityEnum b) => a.Id == b.Id;
        public static bool operator !=(SeverityEnum a, SeverityEnum b) => a.Id != b.Id;
        public bool Equals(SeverityEnum other) => this == other;
        public override bool Equals(object? obj) => obj is SeverityEnum other && Equals(other);
        public override int GetHashCode() => Id.GetHashCode();
        ///f64cc289-140e-45a1-821e-09d6a4a53d27
        public static SeverityEnum Error = new(new Guid([137, 194, 76, 246, 14, 20, 161, 69, 130, 30, 9, 214, 164, 165, 61, 39]));
        ///0214f09a-8994-4bdf-8bae-64d13dfe495e
        public static SeverityEnum Warning = new(new Guid([154, 240, 20, 2, 148, 137, 223, 75, 139, 174, 100, 209, 61, 254, 73, 94]));
        ///130f3d3b-fb6a-43be-85bd-044fae6659c8
        public static SeverityEnum Info = new(new Guid([59, 61, 15, 19, 106, 251, 190, 67, 133, 189, 4, 79, 174, 102, 89, 200]));
    }
    [MemoryPack.MemoryPackIgnore]
    public DbSession DbSession  { readonly get => dbSession; set => dbSession = value; }
    /// <summary>
    /// The only member MemoryPack serializes, because DbSession and every field property carry
    /// MemoryPackIgnore.
    /// </summary>
    public Guid ObjId { readonly get => objId; set => objId = value; }
    ///71e99af2-1cca-4cf8-838b-e01284f243f0
    [MemoryPack.MemoryPackIgnore]
    public global::System.DateTime CreatedAt 
        {
            // The setter writes the raw in-memory bytes of the DateTime, which DateTimeField later
            // reads back with MemoryMarshal.Read<DateTime>.
            get => BaseModel.Values.BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Fields.CreatedAt);
            set => DbSession.SetFldValue(ObjId, Fields.CreatedAt, SpanExtensions.AsSpan(ref value));
        }
    ///3649eb16-d36c-4994-b011-ca334625a40b
    [MemoryPack.MemoryPackIgnore]
    public global::System.DateTime UpdatedAt 
        {
            get => BaseModel.Values.BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Fields.UpdatedAt);
            set => DbSession.SetFldValue(ObjId, Fields.UpdatedAt, SpanExtensions.AsSpan(ref value));
        }
    ///5d0c7a1e-3b9f-4e62-a8d4-91f2c6b7e034
    [MemoryPack.MemoryPackIgnore]
    public global::System.String DisplayName 
        {
            // Has no setter, so this field can only be read through this type.
            get => BaseModel.Values.BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.DisplayName);
        }

    ///c32a8b18-edb9-4743-841d-a18a282b5095
    [MemoryPack.MemoryPackIgnore]
    public global::System.String Message 
        {
            get => BaseModel.Values.BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.Message);
            // Strings are stored as UTF-16 bytes through Encoding.Unicode, and assigning null
            // throws ArgumentNullException from GetBytes.
            set => DbSession.SetFldValue(ObjId, Fields.Message, System.Text.Encoding.Unicode.GetBytes(value));
        }
    ///4786bf15-4c6d-4ac4-bf22-162fe7163cbb
    [MemoryPack.MemoryPackIgnore]
    public global::System.String RuleCode 
        {
            get => BaseModel.Values.BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.RuleCode);
            set => DbSession.SetFldValue(ObjId, Fields.RuleCode, System.Text.Encoding.Unicode.GetBytes(value));
        }
    ///93482ccf-2276-4c69-9d96-2b99b50fed05
    [MemoryPack.MemoryPackIgnore]
    public global::System.String FieldGuid 
        {
            get => BaseModel.Values.BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.FieldGuid);
            set => DbSession.SetFldValue(ObjId, Fields.FieldGuid, System.Text.Encoding.Unicode.GetBytes(value));
        }

    ///3f047386-0bb4-4a41-9e43-a2d3c92f9e46
    [MemoryPack.MemoryPackIgnore]
    public User UpdatedBy 
        {
            // The setter passes the id of the matching field on the User side as its last
            // argument.
            get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Fields.UpdatedBy);
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.UpdatedBy, value.ObjId, new Guid([226, 78, 31, 107, 69, 203, 155, 72, 190, 16, 16, 119, 114, 196, 119, 165]));
        }
    ///d9d5b3be-2104-4b3c-b831-b489bebbac9c
    [MemoryPack.MemoryPackIgnore]
    public User CreatedBy 
        {
            // Built the same way as UpdatedBy, with its own matching field id on User.
            get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Fields.CreatedBy);
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.CreatedBy, value.ObjId, new Guid([96, 9, 12, 101, 114, 45, 228, 76, 164, 16, 238, 226, 193, 181, 232, 204]));
        }
    [MemoryPack.MemoryPackIgnore]
    public AssocCollection<Validation> Validations 
        {
            // Each read builds a new collection view that pairs this side's Validations field with
            // Obj, the field that holds the other end.
            get => new(DbSession, ObjId, Fields.Validations, Fields.Obj);
        }
    ///0e4ea883-44eb-4230-a094-2b04ead3be68
    [MemoryPack.MemoryPackIgnore]
    public RootEntity Obj 
        {
            get => GeneratedCodeHelper.GetAssoc<RootEntity>(DbSession, ObjId, Fields.Obj);
            // Pairs this link with RootEntity.Fields.Validations, the field on the RootEntity
            // side.
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.Obj, value.ObjId, RootEntity.Fields.Validations);
        }
    
    /// <summary>
    /// Upcasting always succeeds because it copies the session and id without any type check.
    /// </summary>
    public static implicit operator RootEntity(Validation value)
    {
        return new RootEntity{DbSession = value.DbSession, ObjId = value.ObjId};
    }
    /// <summary>
    /// Reads the stored type id and throws InvalidCastException unless that type is Validation or
    /// assignable to it.
    /// </summary>
    public static explicit operator Validation(RootEntity value)
    {
        var typId = value.DbSession.GetTypId(value.ObjId);
        if (!GeneratedCodeHelper.IsAssignableFrom(value.DbSession, TypId, typId))
            throw new InvalidCastException("Cannot cast 'RootEntity' to 'Validation'");
        return new Validation{DbSession = value.DbSession, ObjId = value.ObjId};
    }
    /// <summary>
    /// Same check as the explicit cast, but it returns false on failure and sets result to default,
    /// with a null session and an empty id.
    /// </summary>
    public static bool TryCastFrom(RootEntity value, out Validation result)
    {
        var typId = value.DbSession.GetTypId(value.ObjId);
        if (GeneratedCodeHelper.IsAssignableFrom(value.DbSession, TypId, typId))
        {
            result = new Validation{DbSession = value.DbSession, ObjId = value.ObjId};
            return true;
        }
        result = default;
        return false;
    }
    /// <summary>
    /// Uses the stored object's runtime type id, which can be a type assignable to Validation and
    /// so can differ from the static TypId.
    /// </summary>
    public EntityDefinition GetEntityDefinition() => DbSession.ModelCollection.GetById<EntityDefinition>(GetTypId());
    public Guid GetTypId() => DbSession.GetTypId(ObjId);
    /// <summary>
    /// Equal only when both handles share the same session instance and the same object id.
    /// </summary>
    public static bool operator ==(Validation a, Validation b) => ReferenceEquals(a.DbSession, b.DbSession) && a.ObjId == b.ObjId;
    public static bool operator !=(Validation a, Validation b) => !ReferenceEquals(a.DbSession, b.DbSession) || a.ObjId != b.ObjId;
    public bool Equals(Validation other) => this == other;
    public override bool Equals(object? obj) => obj is Validation other && Equals(other);
    /// <summary>
    /// Hashes the same two parts that equality compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(DbSession, ObjId);
    /// <summary>
    /// Only the id is printed, not any field values.
    /// </summary>
    public override string ToString() => ObjId.ToString();
    public static Guid TypId { get; } = new(new byte[]{62, 29, 26, 144, 149, 87, 55, 73, 160, 133, 120, 93, 27, 24, 245, 104});
    /// <summary>
    /// Field ids that every property accessor above passes to the session.
    /// </summary>
    public static class Fields
    {
        ///71e99af2-1cca-4cf8-838b-e01284f243f0
        public static readonly Guid CreatedAt = new([242, 154, 233, 113, 202, 28, 248, 76, 131, 139, 224, 18, 132, 242, 67, 240]);
        ///3649eb16-d36c-4994-b011-ca334625a40b
        public static readonly Guid UpdatedAt = new([22, 235, 73, 54, 108, 211, 148, 73, 176, 17, 202, 51, 70, 37, 164, 11]);
        ///5d0c7a1e-3b9f-4e62-a8d4-91f2c6b7e034
        public static readonly Guid DisplayName = new([30, 122, 12, 93, 159, 59, 98, 78, 168, 212, 145, 242, 198, 183, 224, 52]);
        ///a4d0cd75-0835-445b-a41d-5352e7adaae1
        public static readonly Guid Severity = new([117, 205, 208, 164, 53, 8, 91, 68, 164, 29, 83, 82, 231, 173, 170, 225]);
        ///c32a8b18-edb9-4743-841d-a18a282b5095
        public static readonly Guid Message = new([24, 139, 42, 195, 185, 237, 67, 71, 132, 29, 161, 138, 40, 43, 80, 149]);
        ///4786bf15-4c6d-4ac4-bf22-162fe7163cbb
        public static readonly Guid RuleCode = new([21, 191, 134, 71, 109, 76, 196, 74, 191, 34, 22, 47, 231, 22, 60, 187]);
        ///93482ccf-2276-4c69-9d96-2b99b50fed05
        public static readonly Guid FieldGuid = new([207, 44, 72, 147, 118, 34, 105, 76, 157, 150, 43, 153, 181, 15, 237, 5]);

        ///3f047386-0bb4-4a41-9e43-a2d3c92f9e46
        public static readonly Guid UpdatedBy = new([134, 115, 4, 63, 180, 11, 65, 74, 158, 67, 162, 211, 201, 47, 158, 70]);
        ///d9d5b3be-2104-4b3c-b831-b489bebbac9c
        public static readonly Guid CreatedBy = new([190, 179, 213, 217, 4, 33, 60, 75, 184, 49, 180, 137, 190, 187, 172, 156]);
        public static readonly Guid Validations = new([53, 238, 176, 174, 202, 189, 16, 64, 161, 162, 108, 194, 126, 21, 74, 211]);
        ///0e4ea883-44eb-4230-a094-2b04ead3be68
        public static readonly Guid Obj = new([131, 168, 78, 14, 235, 68, 48, 66, 160, 148, 43, 4, 234, 211, 190, 104]);
    }
}
