/*
 * Setting is a small value-type handle made of a database session and an object id, and it holds
 * no field data of its own. Every property reads and writes through that session, keyed by the ids
 * in Fields. Links to users and validations go through GeneratedCodeHelper and AssocCollection,
 * each giving the field id on the far side. Only ObjId is serialized by MemoryPack, so a
 * deserialized value must have DbSession assigned before any field is touched.
 */
using System.Runtime.CompilerServices;
using System.Text;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using MemoryPack;

namespace IXDATOR.BaseModel.Entities;

[MemoryPackable()]
public partial struct Setting : IWithObjId, ITransactionObject, IEquatable<Setting>
{
    #region Built-In-Fields
    
    /// <summary>
    /// Keys into session storage. The audit and validation ids here match those in User.Fields, so
    /// built-in fields are keyed the same on both entity types.
    /// </summary>
    public static class Fields
    {
        public static readonly Guid CreatedAt = new Guid("71E99AF2-1CCA-4CF8-838B-E01284F243F0");
        public static readonly Guid UpdatedAt = new Guid("3649EB16-D36C-4994-B011-CA334625A40B");
        public static readonly Guid DisplayName = new Guid("5D0C7A1E-3B9F-4E62-A8D4-91F2C6B7E034");
        public static readonly Guid Key = new Guid("BFB34D41-AF05-42E7-B5FD-0C41753A4B88");
        public static readonly Guid JsonData = new Guid("3F9F72E7-94DD-4B5B-AE8A-1CA72063F677");
        public static readonly Guid UpdatedBy = new Guid("3F047386-0BB4-4A41-9E43-A2D3C92F9E46");
        public static readonly Guid CreatedBy = new Guid("D9D5B3BE-2104-4B3C-B831-B489BEBBAC9C");
        public static readonly Guid Validations = new Guid("AEB0EE35-BDCA-4010-A1A2-6CC27E154AD3");
        public static readonly Guid User = new Guid("8E9A8154-8F93-4008-92C0-3459E4B281CA");
    }
    [MemoryPackIgnore]
    public DateTime CreatedAt
    {
        get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Setting.Fields.CreatedAt);
        // The raw bytes of the DateTime are written from a span over the setter's local copy of
        // value.
        set => DbSession.SetFldValue(ObjId, Setting.Fields.CreatedAt, SpanExtensions.AsSpan(ref value));
    }
    
    [MemoryPackIgnore]
    public DateTime UpdatedAt
    {
        get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Setting.Fields.UpdatedAt);
        set => DbSession.SetFldValue(ObjId, Setting.Fields.UpdatedAt, SpanExtensions.AsSpan(ref value));
    }
    
    /// <summary>
    /// Has no setter, so this type never writes it.
    /// </summary>
    [MemoryPackIgnore]
    public string DisplayName => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Setting.Fields.DisplayName);
    
    [MemoryPackIgnore]
    public string Key
    {
        get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Setting.Fields.Key);
        // Stored as UTF-16 through Encoding.Unicode, two bytes per char, so "ab" becomes 4 bytes.
        // A null value throws in GetBytes before the session is called.
        set => DbSession.SetFldValue(ObjId, Setting.Fields.Key, Encoding.Unicode.GetBytes(value));
    }
    
    [MemoryPackIgnore]
    public string JsonData
    {
        get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Setting.Fields.JsonData);
        set => DbSession.SetFldValue(ObjId, Setting.Fields.JsonData, Encoding.Unicode.GetBytes(value));
    }
    
    [MemoryPackIgnore]
    public User UpdatedBy
    {
        get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Setting.Fields.UpdatedBy);
        // Only the target's ObjId is stored. The final id is the field on the far side of the
        // link, just as the User setter below passes User.Fields.Settings.
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Setting.Fields.UpdatedBy, value.ObjId,  new Guid("6B1F4EE2CB45489BBE10107772C477A5"));
    }
    
    [MemoryPackIgnore]
    public User CreatedBy
    {
        get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Setting.Fields.CreatedBy);
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Setting.Fields.CreatedBy, value.ObjId,  new Guid("650C09602D724CE4A410EEE2C1B5E8CC"));
    }
    
    [MemoryPackIgnore]
    public AssocCollection<Validation> Validations
    {
        // A new wrapper is built on each get. It pairs this object's Validations field with
        // Validation.Fields.Obj on each validation.
        get => new AssocCollection<Validation>(DbSession, ObjId, Setting.Fields.Validations, Validation.Fields.Obj);
    }
    
    #endregion
    #region User Defined Fields
    
    [MemoryPackIgnore]
    public User? User
    {
        get => GeneratedCodeHelper.GetNullableAssoc<User>(DbSession, ObjId, Setting.Fields.User);
        // Null clears the link by passing Guid.Empty. The reverse field is User.Fields.Settings,
        // the same pair that User.Settings builds its collection from. The type is fully qualified
        // because this property's name hides it.
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Setting.Fields.User, value?.ObjId ?? Guid.Empty, BaseModel.Entities.User.Fields.Settings);
    }
    
    #endregion
    #region Internal-Fields
    
    /// <summary>
    /// Private and not serialized, so a value from the parameterless constructor, from default or
    /// from MemoryPack has a null session.
    /// </summary>
    private DbSession? dbSession;
    [MemoryPackIgnore]
    public DbSession DbSession
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            // Returns null unchecked when no session was set, so the null-forgiving operator only
            // quiets the compiler.
            return dbSession!;
        }
        set => dbSession = value;
    }
    private Guid objId;
    public Guid ObjId
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get => objId;
        set => objId = value;
    }
    
    #endregion
    #region Constructors
    
    /// <summary>
    /// Used by MemoryPack and by the casts below. It gives an empty id and no session.
    /// </summary>
    [MemoryPackConstructor]
    public Setting()
    {
        objId = new Guid();
        dbSession = null;
    }
    
    public Setting(DbSession dbSession)
    {
        this.dbSession = null;
        DbSession = dbSession;
        // Creates a new stored object of type TypId in the session and keeps its id. The session
        // has to be assigned first, because CreateObj is reached through the property.
        ObjId = DbSession.CreateObj(TypId, new Guid());
    }
    
    #endregion
    #region Convenience-Methods
    
    public static IxdatorQuery<Setting> Query()
    {
        // Static and rooted only at TypId, so the query takes no session from any instance.
        return IxdatorQueryRoots.Query<Setting>(TypId);
    }
    
    public EntityDefinition GetEntityDefinition()
    {
        // Looks up the stored type of this object, not TypId, so a subtype gets its own
        // definition.
        return DbSession.ModelCollection.GetById<EntityDefinition>(GetTypId());
    }
    public Guid GetTypId()
    {
        return DbSession.GetTypId(ObjId);
    }
    
    /// <summary>
    /// A widening conversion with no check; session and id are copied as they are.
    /// </summary>
    public static implicit operator RootEntity(Setting value)
    {
        return new RootEntity()
        {
            DbSession = value.DbSession,
            ObjId = value.ObjId,
        };
    }
    
    public static explicit operator Setting(RootEntity value)
    {
        var actualTypId = value.DbSession.GetTypId( value.ObjId );
        // IsAssignableFrom checks the stored type against Setting's TypId, and the cast throws
        // when they don't match.
        if( !GeneratedCodeHelper.IsAssignableFrom( value.DbSession, TypId, actualTypId ) )
        {
            throw new InvalidCastException("Cannot cast 'RootEntity' to 'Setting'");
        }
        return  new Setting() 
        {
            DbSession = value.DbSession,
            ObjId = value.ObjId,
        };
    }
    
    public static bool TryCastFrom(RootEntity value, out Setting result)
    {
        // The same test as the explicit cast, but on failure it returns false with result set to
        // default instead of throwing.
        var actualTypId = value.DbSession.GetTypId( value.ObjId );
        if( GeneratedCodeHelper.IsAssignableFrom( value.DbSession, TypId, actualTypId ) )
        {
            result = new Setting() { DbSession = value.DbSession, ObjId = value.ObjId };;
            return true;
        }
        result = default;
        return false;
    }
    
    #endregion
    
    #region Equality and Comparison
    
    /// <summary>
    /// Sessions are compared by reference. The same ObjId in two sessions is unequal, and
    /// GetHashCode combines both parts to stay consistent.
    /// </summary>
    public static bool operator ==(Setting a, Setting b) => ReferenceEquals(a.DbSession, b.DbSession) && a.ObjId == b.ObjId;
    public static bool operator !=(Setting a, Setting b) => !ReferenceEquals(a.DbSession, b.DbSession) || a.ObjId != b.ObjId;
    
    public bool Equals(Setting other) => this == other;
    public override bool Equals(object? obj) => obj is Setting other && Equals(other);
    
    public override int GetHashCode() => HashCode.Combine(DbSession, ObjId);
    
    public override string ToString() => ObjId.ToString();
    
    #endregion
    public static Guid TypId { get;  } = new Guid("0582EFC41A5E4758AE9BD936EABF7B66");
    /// <summary>
    /// Run by the generated static constructor before first use of the type. It registers the
    /// MemoryPack formatter for this struct.
    /// </summary>
    static partial void StaticConstructor()
    {
        MemoryPackFormatterProvider.Register<Setting>();
    }
    
}
