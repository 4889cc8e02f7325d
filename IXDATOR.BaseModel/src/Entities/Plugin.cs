/*
 * Plugin is a small handle made of a session and an object id. Each data property reads or writes
 * that object's fields through the session on every access, so the struct itself keeps no field
 * values. The session constructor creates a new stored object, while the parameterless constructor
 * and MemoryPack deserialization give a handle that needs its DbSession assigned before any field
 * is used. Conversions to and from RootEntity copy the same session and id, and the downward cast
 * is checked against the type id the session reports for that object. Equality and hashing use
 * both the session and the id.
 */
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;
using MemoryPack;
namespace IXDATOR.BaseModel.Entities {
    // Entity Plugin ([c3a9e6f4-5db7-412a-9e83-2f4c7a05d930])
    /// <summary>
    /// Defines a plugin.<br/>
    /// This is a root object.
    /// </summary>
    [MemoryPackable]
    public partial struct Plugin: IWithObjId, ITransactionObject, IEquatable<Plugin> {
        /// <summary>
        /// The session that every field accessor goes through. This private field is not written by
        /// MemoryPack, so a deserialized handle starts with null here.
        /// </summary>
        private DbSession dbSession;
        /// <summary>
        /// The identity of the stored object. Through the public ObjId property it is the only
        /// instance state MemoryPack serializes.
        /// </summary>
        private Guid objId;
        /// <summary>
        /// Used by MemoryPack on deserialization and by object initializers. It leaves an empty id
        /// and no session, so the setters, which call into DbSession directly, cannot be used until
        /// DbSession is assigned.
        /// </summary>
        [MemoryPackConstructor]
        public Plugin() {
            objId = new();
            dbSession = null;
        }
        /// <summary>
        /// Creates a brand-new object of type TypId in the given session. The backing field is
        /// cleared first so the struct is fully assigned before the DbSession setter runs. ObjId
        /// then takes the id returned by CreateObj, which receives TypId and an empty Guid.
        /// </summary>
        public Plugin(DbSession dbSession) {
            this.dbSession = null;
            DbSession = dbSession;
            ObjId = DbSession.CreateObj(TypId, new());
        }
        /// <summary>
        /// Starts a query rooted at TypId. It needs no instance or session.
        /// </summary>
        public static IxdatorQuery<Plugin> Query() {
            return IxdatorQueryRoots.Query<Plugin>(TypId);
        }
        [MemoryPackIgnore]
        public DbSession DbSession { readonly get => dbSession; set => dbSession = value; }
        /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d930</summary>
        public static Guid TypId { get; } = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d930");
        /// <summary>
        /// The id is settable, which is how the conversion operators build a handle for an existing
        /// object instead of creating a new one.
        /// </summary>
        public Guid ObjId { readonly get => objId; set => objId = value; }
        [MemoryPackIgnore]
        public DateTime CreatedAt {
            // Nothing is cached, so each read goes back to the session and sees the latest stored
            // value.
            get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Fields.CreatedAt);
            // The setter passes its own parameter by ref to SpanExtensions.AsSpan and stores the
            // resulting span at once under Fields.CreatedAt.
            set => DbSession.SetFldValue(ObjId, Fields.CreatedAt, SpanExtensions.AsSpan(ref value));
        }
        [MemoryPackIgnore]
        public DateTime UpdatedAt {
            get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Fields.UpdatedAt);
            set => DbSession.SetFldValue(ObjId, Fields.UpdatedAt, SpanExtensions.AsSpan(ref value));
        }
        [MemoryPackIgnore]
        public string DisplayName {
            // Read-only here: this type offers no setter for DisplayName.
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.DisplayName);
        }
        [MemoryPackIgnore]
        public string Key {
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.Key);
            // The string is stored as UTF-16 bytes, so "ab" becomes 4 bytes. A null value makes
            // Encoding.GetBytes throw ArgumentNullException before the session is reached.
            set => DbSession.SetFldValue(ObjId, Fields.Key, Encoding.Unicode.GetBytes(value));
        }
        [MemoryPackIgnore]
        public string GeneratedNamespace {
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.GeneratedNamespace);
            set => DbSession.SetFldValue(ObjId, Fields.GeneratedNamespace, Encoding.Unicode.GetBytes(value));
        }
        [MemoryPackIgnore]
        public string Name {
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.Name);
            set => DbSession.SetFldValue(ObjId, Fields.Name, Encoding.Unicode.GetBytes(value));
        }
        [MemoryPackIgnore]
        public string Version {
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.Version);
            set => DbSession.SetFldValue(ObjId, Fields.Version, Encoding.Unicode.GetBytes(value));
        }
        [MemoryPackIgnore]
        public string Description {
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.Description);
            set => DbSession.SetFldValue(ObjId, Fields.Description, Encoding.Unicode.GetBytes(value));
        }
        [MemoryPackIgnore]
        public string Author {
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.Author);
            set => DbSession.SetFldValue(ObjId, Fields.Author, Encoding.Unicode.GetBytes(value));
        }
        [MemoryPackIgnore]
        public User UpdatedBy {
            get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Fields.UpdatedBy);
            // The user's ObjId is stored under Fields.UpdatedBy. The final Guid sits in the same
            // position where Root passes Folder.Fields.Plugin, a field id of the associated type.
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.UpdatedBy, value.ObjId, new Guid("6b1f4ee2-cb45-489b-be10-107772c477a5"));
        }
        [MemoryPackIgnore]
        public User CreatedBy {
            get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Fields.CreatedBy);
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.CreatedBy, value.ObjId, new Guid("650c0960-2d72-4ce4-a410-eee2c1b5e8cc"));
        }
        [MemoryPackIgnore]
        public AssocCollection<Validation> Validations {
            // A new collection object is built on every get. It pairs this object's Validations
            // field with Validation.Fields.Obj on the other side.
            get => new AssocCollection<Validation>(DbSession, ObjId, Fields.Validations, Validation.Fields.Obj);
        }
        [MemoryPackIgnore]
        public Folder? Root {
            get => GeneratedCodeHelper.GetNullableAssoc<Folder>(DbSession, ObjId, Fields.Root);
            // Assigning null stores Guid.Empty as the link. Reads go through GetNullableAssoc, so
            // they can give back null.
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.Root, value?.ObjId ?? Guid.Empty, Folder.Fields.Plugin);
        }
        /// <summary>
        /// Uses the type id stored for this object rather than the static TypId. The definition
        /// therefore matches whatever the session reports for ObjId.
        /// </summary>
        public EntityDefinition GetEntityDefinition() {
            return DbSession.ModelCollection.GetById<EntityDefinition>(GetTypId());
        }
        public Guid GetTypId() {
            return DbSession.GetTypId(ObjId);
        }
        /// <summary>
        /// Always succeeds and does no lookup. The result shares this session and id, and so reads
        /// the same stored fields.
        /// </summary>
        public static implicit operator RootEntity(Plugin value) {
            return new RootEntity { DbSession = value.DbSession, ObjId = value.ObjId };
        }
        /// <summary>
        /// Asks the session for the object's actual type and throws InvalidCastException unless
        /// Plugin is assignable from it.
        /// </summary>
        public static explicit operator Plugin(RootEntity value) {
            var actualTypId = value.DbSession.GetTypId(value.ObjId);
            if (!GeneratedCodeHelper.IsAssignableFrom(value.DbSession, TypId, actualTypId)) {
                throw new InvalidCastException("Cannot cast 'RootEntity' to 'Plugin'");
            }
            return new Plugin { DbSession = value.DbSession, ObjId = value.ObjId };
        }
        /// <summary>
        /// Does the same check as the explicit cast but reports failure instead of throwing. On
        /// failure, result is default, with a null session and an empty id.
        /// </summary>
        public static bool TryCastFrom(RootEntity value, out Plugin result) {
            var actualTypId = value.DbSession.GetTypId(value.ObjId);
            if (GeneratedCodeHelper.IsAssignableFrom(value.DbSession, TypId, actualTypId)) {
                result = new Plugin { DbSession = value.DbSession, ObjId = value.ObjId };
                return true;
            }
            result = default;
            return false;
        }
        /// <summary>
        /// Two handles are equal only when they hold the same session reference and the same id.
        /// The same object reached through two sessions compares unequal.
        /// </summary>
        public static bool operator ==(Plugin a, Plugin b) {
            return a.DbSession == b.DbSession && a.ObjId == b.ObjId;
        }
        public static bool operator !=(Plugin a, Plugin b) {
            return a.DbSession != b.DbSession || a.ObjId != b.ObjId;
        }
        public bool Equals(Plugin other) {
            return this == other;
        }
        public override bool Equals(object obj) {
            return obj is Plugin other && Equals(other);
        }
        /// <summary>
        /// Combines the same two values that == compares, so equal handles hash alike.
        /// </summary>
        public override int GetHashCode() {
            return HashCode.Combine(DbSession, ObjId);
        }
        /// <summary>
        /// Shows only the id, so handles from different sessions can print the same text.
        /// </summary>
        public override string ToString() {
            return ObjId.ToString();
        }
        /// <summary>
        /// Field ids passed to the session. CreatedAt, UpdatedAt, DisplayName, UpdatedBy, CreatedBy
        /// and Validations hold the same values as in RootEntity.Fields, which lets a converted
        /// handle read the same stored fields.
        /// </summary>
        public static class Fields {
            /// <summary>71e99af2-1cca-4cf8-838b-e01284f243f0</summary>
            public static readonly Guid CreatedAt = new Guid("71e99af2-1cca-4cf8-838b-e01284f243f0");
            /// <summary>3649eb16-d36c-4994-b011-ca334625a40b</summary>
            public static readonly Guid UpdatedAt = new Guid("3649eb16-d36c-4994-b011-ca334625a40b");
            /// <summary>5d0c7a1e-3b9f-4e62-a8d4-91f2c6b7e034</summary>
            public static readonly Guid DisplayName = new Guid("5d0c7a1e-3b9f-4e62-a8d4-91f2c6b7e034");
            /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d931</summary>
            public static readonly Guid Key = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d931");
            /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d932</summary>
            public static readonly Guid GeneratedNamespace = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d932");
            /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d933</summary>
            public static readonly Guid Name = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d933");
            /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d934</summary>
            public static readonly Guid Version = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d934");
            /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d935</summary>
            public static readonly Guid Description = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d935");
            /// <summary>c3a9e6f4-5db7-412a-9e83-2f4c7a05d936</summary>
            public static readonly Guid Author = new Guid("c3a9e6f4-5db7-412a-9e83-2f4c7a05d936");
            /// <summary>3f047386-0bb4-4a41-9e43-a2d3c92f9e46</summary>
            public static readonly Guid UpdatedBy = new Guid("3f047386-0bb4-4a41-9e43-a2d3c92f9e46");
            /// <summary>d9d5b3be-2104-4b3c-b831-b489bebbac9c</summary>
            public static readonly Guid CreatedBy = new Guid("d9d5b3be-2104-4b3c-b831-b489bebbac9c");
            /// <summary>aeb0ee35-bdca-4010-a1a2-6cc27e154ad3</summary>
            public static readonly Guid Validations = new Guid("aeb0ee35-bdca-4010-a1a2-6cc27e154ad3");
            /// <summary>f6dc1c27-8e0a-445d-8b16-5c7fad38fc61</summary>
            public static readonly Guid Root = new Guid("f6dc1c27-8e0a-445d-8b16-5c7fad38fc61");
        }
    }
}
