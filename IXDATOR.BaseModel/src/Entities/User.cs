/*
 * User is a value-type handle over a session and an object id, and it stores no field data itself.
 * Its name and audit fields are read and written through the session under the ids in Fields.
 * Bookmarks, object layouts, settings and validations are exposed as AssocCollection wrappers,
 * each naming the back-link field on the linked type. Serialization keeps only ObjId, so DbSession
 * must be reassigned after deserializing. Casting from RootEntity checks the stored type, and
 * equality needs the same session instance and id.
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
public partial struct User : IWithObjId, ITransactionObject, IEquatable<User>
{
    #region Built-In-Fields
    
    /// <summary>
    /// The audit and validation ids are shared with Setting.Fields, while Name and the three
    /// collection ids belong to this type.
    /// </summary>
    public static class Fields
    {
        public static readonly Guid CreatedAt = new Guid("71E99AF2-1CCA-4CF8-838B-E01284F243F0");
        public static readonly Guid UpdatedAt = new Guid("3649EB16-D36C-4994-B011-CA334625A40B");
        public static readonly Guid DisplayName = new Guid("5D0C7A1E-3B9F-4E62-A8D4-91F2C6B7E034");
        public static readonly Guid Name = new Guid("FB63BA6D-D779-4522-A91E-FBD7C8308917");
        public static readonly Guid UpdatedBy = new Guid("3F047386-0BB4-4A41-9E43-A2D3C92F9E46");
        public static readonly Guid CreatedBy = new Guid("D9D5B3BE-2104-4B3C-B831-B489BEBBAC9C");
        public static readonly Guid Validations = new Guid("AEB0EE35-BDCA-4010-A1A2-6CC27E154AD3");
        public static readonly Guid Bookmarks = new Guid("2E9675C8-0E63-4DDA-A816-2B2CE801E09E");
        public static readonly Guid ObjectLayouts = new Guid("E6B2CD36-8002-4251-9D1A-AA26B8B0F383");
        public static readonly Guid Settings = new Guid("B8E6A313-E3A3-4A54-BF4B-5401CDC66F27");
    }
    [MemoryPackIgnore]
    public DateTime CreatedAt
    {
        get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, User.Fields.CreatedAt);
        // The DateTime is written as raw bytes from a span over the setter's local copy.
        set => DbSession.SetFldValue(ObjId, User.Fields.CreatedAt, SpanExtensions.AsSpan(ref value));
    }
    
    [MemoryPackIgnore]
    public DateTime UpdatedAt
    {
        get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, User.Fields.UpdatedAt);
        set => DbSession.SetFldValue(ObjId, User.Fields.UpdatedAt, SpanExtensions.AsSpan(ref value));
    }
    
    [MemoryPackIgnore]
    public string DisplayName => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, User.Fields.DisplayName);
    
    [MemoryPackIgnore]
    public string Name
    {
        get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, User.Fields.Name);
        // The name is written as UTF-16 bytes, two per char, so "Ann" becomes 6 bytes. A null name
        // throws in GetBytes.
        set => DbSession.SetFldValue(ObjId, User.Fields.Name, Encoding.Unicode.GetBytes(value));
    }
    
    [MemoryPackIgnore]
    public User UpdatedBy
    {
        get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, User.Fields.UpdatedBy);
        // CreatedBy and UpdatedBy on a User point to another User, or to itself. Only the target's
        // ObjId is stored, with the far-side field id as the last argument.
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, User.Fields.UpdatedBy, value.ObjId,  new Guid("6B1F4EE2CB45489BBE10107772C477A5"));
    }
    
    [MemoryPackIgnore]
    public User CreatedBy
    {
        get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, User.Fields.CreatedBy);
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, User.Fields.CreatedBy, value.ObjId,  new Guid("650C09602D724CE4A410EEE2C1B5E8CC"));
    }
    
    [MemoryPackIgnore]
    public AssocCollection<Validation> Validations
    {
        get => new AssocCollection<Validation>(DbSession, ObjId, User.Fields.Validations, Validation.Fields.Obj);
    }
    
    #endregion
    #region User Defined Fields
    
    [MemoryPackIgnore]
    public AssocCollection<Bookmark> Bookmarks
    {
        // Every get builds a fresh wrapper, so there is no cached state. Bookmark.Fields.User is
        // the field on each bookmark that points back here.
        get => new AssocCollection<Bookmark>(DbSession, ObjId, User.Fields.Bookmarks, Bookmark.Fields.User);
    }
    
    [MemoryPackIgnore]
    public AssocCollection<ObjectLayout> ObjectLayouts
    {
        get => new AssocCollection<ObjectLayout>(DbSession, ObjId, User.Fields.ObjectLayouts, ObjectLayout.Fields.User);
    }
    
    [MemoryPackIgnore]
    public AssocCollection<Setting> Settings
    {
        // This pairing of User.Fields.Settings with Setting.Fields.User is what the Setting.User
        // setter passes in reverse. Either side can therefore be used to link a setting to a user.
        get => new AssocCollection<Setting>(DbSession, ObjId, User.Fields.Settings, Setting.Fields.User);
    }
    
    #endregion
    #region Internal-Fields
    
    /// <summary>
    /// Private and not serialized by MemoryPack, so deserialized or default values carry no
    /// session.
    /// </summary>
    private DbSession? dbSession;
    [MemoryPackIgnore]
    public DbSession DbSession
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            // Unchecked: this is null until a session is assigned, and only the caller can prevent
            // it.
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
    /// MemoryPack constructs through this and fills in ObjId afterwards. The casts also use it and
    /// then set both properties.
    /// </summary>
    [MemoryPackConstructor]
    public User()
    {
        objId = new Guid();
        dbSession = null;
    }
    
    public User(DbSession dbSession)
    {
        this.dbSession = null;
        DbSession = dbSession;
        // Allocates a new stored object of type TypId. The session must be set first, since the
        // call goes through the DbSession property.
        ObjId = DbSession.CreateObj(TypId, new Guid());
    }
    
    #endregion
    #region Convenience-Methods
    
    public static IxdatorQuery<User> Query()
    {
        // A static query over the type id. It does not depend on any instance's session.
        return IxdatorQueryRoots.Query<User>(TypId);
    }
    
    public EntityDefinition GetEntityDefinition()
    {
        // Uses the type the session records for this object, which may be more derived than TypId.
        return DbSession.ModelCollection.GetById<EntityDefinition>(GetTypId());
    }
    public Guid GetTypId()
    {
        return DbSession.GetTypId(ObjId);
    }
    
    public static implicit operator RootEntity(User value)
    {
        // No check is needed when widening to RootEntity; both parts are copied.
        return new RootEntity()
        {
            DbSession = value.DbSession,
            ObjId = value.ObjId,
        };
    }
    
    public static explicit operator User(RootEntity value)
    {
        var actualTypId = value.DbSession.GetTypId( value.ObjId );
        // A RootEntity whose stored type isn't assignable to User's TypId makes the cast throw
        // InvalidCastException.
        if( !GeneratedCodeHelper.IsAssignableFrom( value.DbSession, TypId, actualTypId ) )
        {
            throw new InvalidCastException("Cannot cast 'RootEntity' to 'User'");
        }
        return  new User() 
        {
            DbSession = value.DbSession,
            ObjId = value.ObjId,
        };
    }
    
    public static bool TryCastFrom(RootEntity value, out User result)
    {
        var actualTypId = value.DbSession.GetTypId( value.ObjId );
        // Uses the same assignability test as the explicit cast. On failure it returns false and
        // leaves result as default.
        if( GeneratedCodeHelper.IsAssignableFrom( value.DbSession, TypId, actualTypId ) )
        {
            result = new User() { DbSession = value.DbSession, ObjId = value.ObjId };;
            return true;
        }
        result = default;
        return false;
    }
    
    #endregion
    
    #region Equality and Comparison
    
    /// <summary>
    /// Requires the same session object by reference and an equal ObjId. Two default values are
    /// equal, since both sessions are null and both ids are empty.
    /// </summary>
    public static bool operator ==(User a, User b) => ReferenceEquals(a.DbSession, b.DbSession) && a.ObjId == b.ObjId;
    public static bool operator !=(User a, User b) => !ReferenceEquals(a.DbSession, b.DbSession) || a.ObjId != b.ObjId;
    
    public bool Equals(User other) => this == other;
    public override bool Equals(object? obj) => obj is User other && Equals(other);
    
    public override int GetHashCode() => HashCode.Combine(DbSession, ObjId);
    
    public override string ToString() => ObjId.ToString();
    
    #endregion
    public static Guid TypId { get;  } = new Guid("503FE03520E64FC5BA87F65C7A098F7D");
    /// <summary>
    /// Registers the MemoryPack formatter; the generated static constructor runs it before the
    /// type's first use.
    /// </summary>
    static partial void StaticConstructor()
    {
        MemoryPackFormatterProvider.Register<User>();
    }
    
}
