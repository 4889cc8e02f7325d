/*
 * Bookmark is a value-type handle over a session and an object id for one saved link: the name,
 * icon and ixdator:// URI of what was bookmarked, and the user whose list it is on. Every property
 * reads and writes through the session, keyed by the ids in Fields. Only ObjId is serialized, so a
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
public partial struct Bookmark : IWithObjId, ITransactionObject, IEquatable<Bookmark>
{
    #region Built-In-Fields
    
    /// <summary>
    /// The audit and validation ids are the ones RootEntity declares; the rest belong to this type.
    /// </summary>
    public static class Fields
    {
        public static readonly Guid CreatedAt = new Guid("71E99AF2-1CCA-4CF8-838B-E01284F243F0");
        public static readonly Guid UpdatedAt = new Guid("3649EB16-D36C-4994-B011-CA334625A40B");
        public static readonly Guid DisplayName = new Guid("5D0C7A1E-3B9F-4E62-A8D4-91F2C6B7E034");
        public static readonly Guid Name = new Guid("469BE64D-9250-44C6-ABF1-8A6F49D017FB");
        public static readonly Guid Icon = new Guid("DBBAF832-EA35-4B68-BA2A-F2F3CE02D489");
        public static readonly Guid Uri = new Guid("4CB2E41A-1304-4BCB-8E00-1C452C18FFDE");
        public static readonly Guid UpdatedBy = new Guid("3F047386-0BB4-4A41-9E43-A2D3C92F9E46");
        public static readonly Guid CreatedBy = new Guid("D9D5B3BE-2104-4B3C-B831-B489BEBBAC9C");
        public static readonly Guid Validations = new Guid("AEB0EE35-BDCA-4010-A1A2-6CC27E154AD3");
        public static readonly Guid User = new Guid("B9F28FF3-28E5-49D1-B389-CC6BB496A89F");
    }
    [MemoryPackIgnore]
    public DateTime CreatedAt
    {
        // Each read goes to the session by ObjId, so nothing is cached and the session must
        // already be set.
        get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Bookmark.Fields.CreatedAt);
        // The setter passes the DateTime's own bytes to the session through SpanExtensions; no
        // conversion is made here.
        set => DbSession.SetFldValue(ObjId, Bookmark.Fields.CreatedAt, SpanExtensions.AsSpan(ref value));
    }
    
    [MemoryPackIgnore]
    public DateTime UpdatedAt
    {
        get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Bookmark.Fields.UpdatedAt);
        set => DbSession.SetFldValue(ObjId, Bookmark.Fields.UpdatedAt, SpanExtensions.AsSpan(ref value));
    }
    
    /// <summary>
    /// Read-only here, since it has no setter.
    /// </summary>
    [MemoryPackIgnore]
    public string DisplayName => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Bookmark.Fields.DisplayName);
    
    [MemoryPackIgnore]
    public User UpdatedBy
    {
        // When the field has no target, GetAssoc still returns a User on this session, but with
        // Guid.Empty as its id rather than null.
        get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Bookmark.Fields.UpdatedBy);
        // The last argument is the field on the user's side of the link. SetAssoc writes both
        // sides through the session.
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Bookmark.Fields.UpdatedBy, value.ObjId,  new Guid("6B1F4EE2CB45489BBE10107772C477A5"));
    }
    
    [MemoryPackIgnore]
    public User CreatedBy
    {
        get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Bookmark.Fields.CreatedBy);
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Bookmark.Fields.CreatedBy, value.ObjId,  new Guid("650C09602D724CE4A410EEE2C1B5E8CC"));
    }
    
    [MemoryPackIgnore]
    public AssocCollection<Validation> Validations
    {
        // A new collection is built on each read. It holds only the session and the ids, and lists
        // the linked validations only when it is enumerated.
        get => new AssocCollection<Validation>(DbSession, ObjId, Bookmark.Fields.Validations, Validation.Fields.Obj);
    }
    
    #endregion
    #region User Defined Fields
    
    [MemoryPackIgnore]
    public string Name
    {
        get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Bookmark.Fields.Name);
        // Stored as UTF-16 bytes, so "ab" takes four bytes; Encoding.GetBytes throws on a null
        // string.
        set => DbSession.SetFldValue(ObjId, Bookmark.Fields.Name, Encoding.Unicode.GetBytes(value));
    }
    
    [MemoryPackIgnore]
    public string Icon
    {
        get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Bookmark.Fields.Icon);
        set => DbSession.SetFldValue(ObjId, Bookmark.Fields.Icon, Encoding.Unicode.GetBytes(value));
    }
    
    [MemoryPackIgnore]
    public string Uri
    {
        get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Bookmark.Fields.Uri);
        set => DbSession.SetFldValue(ObjId, Bookmark.Fields.Uri, Encoding.Unicode.GetBytes(value));
    }
    
    [MemoryPackIgnore]
    public User? User
    {
        // Unlike UpdatedBy, an unset link reads as null. Assigning null stores Guid.Empty, which
        // SetAssoc turns into a cleared field.
        get => GeneratedCodeHelper.GetNullableAssoc<User>(DbSession, ObjId, Bookmark.Fields.User);
        // The reverse field is User.Fields.Bookmarks, the pair User.Bookmarks reads back.
        set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Bookmark.Fields.User, value?.ObjId ?? Guid.Empty, BaseModel.Entities.User.Fields.Bookmarks);
    }
    
    #endregion
    #region Internal-Fields
    
    /// <summary>
    /// Null on a default or freshly deserialized value until DbSession is assigned.
    /// </summary>
    private DbSession? dbSession;
    [MemoryPackIgnore]
    public DbSession DbSession
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        readonly get
        {
            // The null-forgiving return means a value without a session yields null here despite
            // the non-nullable type, and the field properties then call into a null session.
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
    /// Used by MemoryPack; it leaves an empty id and no session, so it points at no stored object.
    /// </summary>
    [MemoryPackConstructor]
    public Bookmark()
    {
        objId = new Guid();
        dbSession = null;
    }
    
    public Bookmark(DbSession dbSession)
    {
        // Every field is assigned before the property setter runs on this struct.
        this.dbSession = null;
        DbSession = dbSession;
        // Creates a new stored object of this type; the handle keeps the id the session returns.
        ObjId = DbSession.CreateObj(TypId, new Guid());
    }
    
    #endregion
    #region Convenience-Methods
    
    public static IxdatorQuery<Bookmark> Query()
    {
        // The query root is keyed by Bookmark.TypId.
        return IxdatorQueryRoots.Query<Bookmark>(TypId);
    }
    
    public EntityDefinition GetEntityDefinition()
    {
        // Looks up the definition of the stored type, which the session reports and which can be a
        // subtype rather than Bookmark itself.
        return DbSession.ModelCollection.GetById<EntityDefinition>(GetTypId());
    }
    public Guid GetTypId()
    {
        return DbSession.GetTypId(ObjId);
    }
    
    /// <summary>
    /// Widening needs no check; the RootEntity shares this session and id, so edits through either
    /// view reach the same object.
    /// </summary>
    public static implicit operator RootEntity(Bookmark value)
    {
        return new RootEntity()
        {
            DbSession = value.DbSession,
            ObjId = value.ObjId,
        };
    }
    
    public static explicit operator Bookmark(RootEntity value)
    {
        var actualTypId = value.DbSession.GetTypId( value.ObjId );
        // IsAssignableFrom is also false when either type id is missing from the session's model,
        // so an unknown type throws here as well.
        if( !GeneratedCodeHelper.IsAssignableFrom( value.DbSession, TypId, actualTypId ) )
        {
            throw new InvalidCastException("Cannot cast 'RootEntity' to 'Bookmark'");
        }
        return  new Bookmark() 
        {
            DbSession = value.DbSession,
            ObjId = value.ObjId,
        };
    }
    
    /// <summary>
    /// Makes the same check as the explicit cast, but returns false instead of throwing.
    /// </summary>
    public static bool TryCastFrom(RootEntity value, out Bookmark result)
    {
        var actualTypId = value.DbSession.GetTypId( value.ObjId );
        if( GeneratedCodeHelper.IsAssignableFrom( value.DbSession, TypId, actualTypId ) )
        {
            result = new Bookmark() { DbSession = value.DbSession, ObjId = value.ObjId };
            return true;
        }
        // On failure the result is a default Bookmark with a null session and an empty id.
        result = default;
        return false;
    }
    
    #endregion
    
    #region Equality and Comparison
    
    /// <summary>
    /// Sessions are compared by reference, so the same ObjId opened through two sessions gives two
    /// unequal handles.
    /// </summary>
    public static bool operator ==(Bookmark a, Bookmark b) => ReferenceEquals(a.DbSession, b.DbSession) && a.ObjId == b.ObjId;
    public static bool operator !=(Bookmark a, Bookmark b) => !ReferenceEquals(a.DbSession, b.DbSession) || a.ObjId != b.ObjId;
    
    public bool Equals(Bookmark other) => this == other;
    public override bool Equals(object? obj) => obj is Bookmark other && Equals(other);
    
    /// <summary>
    /// Combines the same two members that == compares, so equal handles hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(DbSession, ObjId);
    
    /// <summary>
    /// Shows only the id, so two sessions' handles for one object print the same.
    /// </summary>
    public override string ToString() => ObjId.ToString();
    
    #endregion
    /// <summary>
    /// The constructor, Query and both casts key on this id.
    /// </summary>
    public static Guid TypId { get;  } = new Guid("A0531249-DB44-4B30-8532-9A7644B4F494");
}
