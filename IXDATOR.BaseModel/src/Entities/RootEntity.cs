/*
 * RootEntity is a handle to a stored object, holding only a session and an id. It exposes the
 * fields common to all root records: timestamps, display name, the creating and updating users,
 * and validations. Every property reads or writes through the session on each access, with the
 * same field ids that Plugin uses for these fields. Because of that, a Plugin converted to a
 * RootEntity reads identical values. Checked conversion in the other direction is provided by
 * Plugin, not here.
 */
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using MemoryPack;
namespace IXDATOR.BaseModel.Entities {
    // Entity RootEntity ([8e9323a8-0bc1-487a-8c31-d19d81f5c11f])
    [MemoryPackable]
    public partial struct RootEntity: IWithObjId, ITransactionObject, IEquatable<RootEntity> {
        /// <summary>
        /// Not serialized by MemoryPack, so a deserialized handle has no session until one is
        /// assigned.
        /// </summary>
        private DbSession dbSession;
        private Guid objId;
        /// <summary>
        /// Gives an empty id and a null session, as MemoryPack deserialization needs. The setters
        /// call into DbSession directly and cannot be used until a session is set.
        /// </summary>
        [MemoryPackConstructor]
        public RootEntity() {
            objId = new();
            dbSession = null;
        }
        /// <summary>
        /// Creates a new stored object whose type is RootEntity itself, and keeps its returned id.
        /// The field is cleared first so the struct is fully assigned before the DbSession setter
        /// runs.
        /// </summary>
        public RootEntity(DbSession dbSession) {
            this.dbSession = null;
            DbSession = dbSession;
            ObjId = DbSession.CreateObj(TypId, new());
        }
        /// <summary>
        /// The query is rooted at RootEntity's TypId. Whether results include derived types is up
        /// to IxdatorQueryRoots.
        /// </summary>
        public static IxdatorQuery<RootEntity> Query() {
            return IxdatorQueryRoots.Query<RootEntity>(TypId);
        }
        [MemoryPackIgnore]
        public DbSession DbSession { readonly get => dbSession; set => dbSession = value; }
        /// <summary>8e9323a8-0bc1-487a-8c31-d19d81f5c11f</summary>
        public static Guid TypId { get; } = new Guid("8e9323a8-0bc1-487a-8c31-d19d81f5c11f");
        /// <summary>
        /// The only instance member MemoryPack writes. Plugin's conversions set it through an
        /// object initializer.
        /// </summary>
        public Guid ObjId { readonly get => objId; set => objId = value; }
        [MemoryPackIgnore]
        public DateTime CreatedAt {
            get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Fields.CreatedAt);
            // Writes immediately to the session. No change is buffered in the struct.
            set => DbSession.SetFldValue(ObjId, Fields.CreatedAt, SpanExtensions.AsSpan(ref value));
        }
        [MemoryPackIgnore]
        public DateTime UpdatedAt {
            get => BuiltInValueAccessors.GetDateTimeFldValue(DbSession, ObjId, Fields.UpdatedAt);
            set => DbSession.SetFldValue(ObjId, Fields.UpdatedAt, SpanExtensions.AsSpan(ref value));
        }
        [MemoryPackIgnore]
        public string DisplayName {
            // No setter is exposed for DisplayName.
            get => BuiltInValueAccessors.GetStringFldValue(DbSession, ObjId, Fields.DisplayName);
        }
        [MemoryPackIgnore]
        public User UpdatedBy {
            get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Fields.UpdatedBy);
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.UpdatedBy, value.ObjId, new Guid("6b1f4ee2-cb45-489b-be10-107772c477a5"));
        }
        [MemoryPackIgnore]
        public User CreatedBy {
            get => GeneratedCodeHelper.GetAssoc<User>(DbSession, ObjId, Fields.CreatedBy);
            set => GeneratedCodeHelper.SetAssoc(DbSession, ObjId, Fields.CreatedBy, value.ObjId, new Guid("650c0960-2d72-4ce4-a410-eee2c1b5e8cc"));
        }
        [MemoryPackIgnore]
        public AssocCollection<Validation> Validations {
            // A fresh collection on each get, linking the Validations field to
            // Validation.Fields.Obj on the validation side.
            get => new AssocCollection<Validation>(DbSession, ObjId, Fields.Validations, Validation.Fields.Obj);
        }
        /// <summary>
        /// Looks up the definition for the object's stored type. A handle converted from a Plugin
        /// therefore gets Plugin's definition, not RootEntity's.
        /// </summary>
        public EntityDefinition GetEntityDefinition() {
            return DbSession.ModelCollection.GetById<EntityDefinition>(GetTypId());
        }
        public Guid GetTypId() {
            return DbSession.GetTypId(ObjId);
        }
        /// <summary>
        /// Equal only for the same session reference and the same id.
        /// </summary>
        public static bool operator ==(RootEntity a, RootEntity b) {
            return a.DbSession == b.DbSession && a.ObjId == b.ObjId;
        }
        public static bool operator !=(RootEntity a, RootEntity b) {
            return a.DbSession != b.DbSession || a.ObjId != b.ObjId;
        }
        public bool Equals(RootEntity other) {
            return this == other;
        }
        public override bool Equals(object obj) {
            return obj is RootEntity other && Equals(other);
        }
        /// <summary>
        /// Hashes the same pair that == compares, keeping equal handles in the same bucket.
        /// </summary>
        public override int GetHashCode() {
            return HashCode.Combine(DbSession, ObjId);
        }
        /// <summary>
        /// Prints only the id.
        /// </summary>
        public override string ToString() {
            return ObjId.ToString();
        }
        /// <summary>
        /// Field ids shared value for value with Plugin.Fields for the common fields.
        /// </summary>
        public static class Fields {
            /// <summary>71e99af2-1cca-4cf8-838b-e01284f243f0</summary>
            public static readonly Guid CreatedAt = new Guid("71e99af2-1cca-4cf8-838b-e01284f243f0");
            /// <summary>3649eb16-d36c-4994-b011-ca334625a40b</summary>
            public static readonly Guid UpdatedAt = new Guid("3649eb16-d36c-4994-b011-ca334625a40b");
            /// <summary>5d0c7a1e-3b9f-4e62-a8d4-91f2c6b7e034</summary>
            public static readonly Guid DisplayName = new Guid("5d0c7a1e-3b9f-4e62-a8d4-91f2c6b7e034");
            /// <summary>3f047386-0bb4-4a41-9e43-a2d3c92f9e46</summary>
            public static readonly Guid UpdatedBy = new Guid("3f047386-0bb4-4a41-9e43-a2d3c92f9e46");
            /// <summary>d9d5b3be-2104-4b3c-b831-b489bebbac9c</summary>
            public static readonly Guid CreatedBy = new Guid("d9d5b3be-2104-4b3c-b831-b489bebbac9c");
            /// <summary>aeb0ee35-bdca-4010-a1a2-6cc27e154ad3</summary>
            public static readonly Guid Validations = new Guid("aeb0ee35-bdca-4010-a1a2-6cc27e154ad3");
        }
    }
}
