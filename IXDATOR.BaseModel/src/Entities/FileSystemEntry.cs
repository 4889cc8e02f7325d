/*
 * Binds a database object id to a session and exposes that object's stored fields as typed
 * properties: timestamps, names, creator and editor users, validations and an optional parent
 * folder. Every getter and setter goes straight to the session by ObjId, so nothing is cached in
 * the struct and the session must be set before any property is used. Only ObjId is serialized, so
 * a deserialized value has a null session until one is assigned. Conversion to RootEntity copies
 * session and id, and the cast back checks the stored type through the session first.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using MemoryPack;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Querying;
using IXDATOR.BaseModel.Values;
using IXDATOR.BaseModel.Entities;


namespace IXDATOR.BaseModel.Entities
{
	[MemoryPackable]
	public partial struct FileSystemEntry : 
			IWithObjId,
			ITransactionObject,
			IEquatable<FileSystemEntry>
	{
		/// <summary>
		/// Kept private and unserialized, so a value rebuilt from bytes carries only ObjId.
		/// </summary>
		DbSession? dbSession;
		[MemoryPackIgnore]
		public DbSession? DbSession
		{
			readonly get
			{
				return dbSession;
			}
			set
			{
				dbSession = value;
			}
		}
		public Guid ObjId { readonly get; set;}
		/// <summary>
		/// MemoryPack uses this when deserializing; it leaves the session null.
		/// </summary>
		[MemoryPackConstructor]
		public FileSystemEntry()
		{
			ObjId = default;
			dbSession = null;
		}

		/// <summary>
		/// Registers the generated formatter once for this type, before its first use.
		/// </summary>
		static partial void StaticConstructor()
		{
			MemoryPackFormatterProvider.Register<FileSystemEntry>();
		}

		
		public FileSystemEntry(DbSession dbSession)
		{
			// The field is assigned before the property setter runs, so the struct is fully
			// assigned when the setter is called.
			this.dbSession = null;
			this.DbSession = dbSession;
			// Creates a new stored object of this type in the session and keeps its id, so each
			// call makes a distinct object.
			this.ObjId = DbSession.CreateObj(TypId, default);
		}

		public static IxdatorQuery<FileSystemEntry> Query()
		{
			return IxdatorQueryRoots.Query<FileSystemEntry>(TypId);
		}

		public static Guid TypId { get;} = new Guid("BAF2C5DE605D4A37AB595DF833269604");

		/// <summary>
		/// Ids the session stores values under; Folder declares the same ids, so both views read
		/// the same stored fields of one object.
		/// </summary>
		public static class Fields
		{
			public static readonly Guid CreatedAt = new Guid("71E99AF21CCA4CF8838BE01284F243F0");
			public static readonly Guid UpdatedAt = new Guid("3649EB16D36C4994B011CA334625A40B");
			public static readonly Guid DisplayName = new Guid("5D0C7A1E3B9F4E62A8D491F2C6B7E034");
			public static readonly Guid Name = new Guid("A1E7C4D23B954F089C610D2A5E83B711");
			public static readonly Guid UpdatedBy = new Guid("3F0473860BB44A419E43A2D3C92F9E46");
			public static readonly Guid CreatedBy = new Guid("D9D5B3BE21044B3CB831B489BEBBAC9C");
			public static readonly Guid Validations = new Guid("AEB0EE35BDCA4010A1A26CC27E154AD3");
			public static readonly Guid Parent = new Guid("D4BAFA056EC8423B8F943A5D8B16EA41");
		}

		[MemoryPackIgnore]
		public DateTime CreatedAt
		{
			get 
			{
				return BuiltInValueAccessors.GetDateTimeFldValue(this.dbSession!, this.ObjId, Fields.CreatedAt); 
			}
			set
			{
				this.dbSession!.SetFldValue(this.ObjId, Fields.CreatedAt, value.AsSpan());
			}
		}
		[MemoryPackIgnore]
		public DateTime UpdatedAt
		{
			get 
			{
				return BuiltInValueAccessors.GetDateTimeFldValue(this.dbSession!, this.ObjId, Fields.UpdatedAt); 
			}
			set
			{
				this.dbSession!.SetFldValue(this.ObjId, Fields.UpdatedAt, value.AsSpan());
			}
		}
		[MemoryPackIgnore]
		public String DisplayName
		{
			get 
			{
				return BuiltInValueAccessors.GetStringFldValue(this.dbSession!, this.ObjId, Fields.DisplayName); 
			}
		}
		[MemoryPackIgnore]
		public String Name
		{
			get 
			{
				return BuiltInValueAccessors.GetStringFldValue(this.dbSession!, this.ObjId, Fields.Name); 
			}
			set
			{
				// Written as UTF-16 bytes, so a name of "ab" becomes four bytes.
				this.dbSession!.SetFldValue(this.ObjId, Fields.Name, Encoding.Unicode.GetBytes(value));
			}
		}
		[MemoryPackIgnore]
		public User UpdatedBy
		{
			get
			{
				return this.dbSession!.GetAssoc<User>(this.ObjId, Fields.UpdatedBy);
			}
			set
			{
				// The last id is passed to the session as the other side of this link.
				this.dbSession!.SetAssoc(this.ObjId, Fields.UpdatedBy, value.ObjId, new Guid("6B1F4EE2CB45489BBE10107772C477A5"));
			}
		}
		[MemoryPackIgnore]
		public User CreatedBy
		{
			get
			{
				return this.dbSession!.GetAssoc<User>(this.ObjId, Fields.CreatedBy);
			}
			set
			{
				this.dbSession!.SetAssoc(this.ObjId, Fields.CreatedBy, value.ObjId, new Guid("650C09602D724CE4A410EEE2C1B5E8CC"));
			}
		}
		[MemoryPackIgnore]
		public AssocCollection<Validation> Validations
		{
			get
			{
				return new AssocCollection<Validation>(this.dbSession!, this.ObjId, Fields.Validations, Validation.Fields.Obj);
			}
		}
		[MemoryPackIgnore]
		public Folder? Parent
		{
			get
			{
				return this.dbSession!.GetNullableAssoc<Folder>(this.ObjId, Fields.Parent);
			}
			set
			{
				// A null folder is stored as Guid.Empty; Folder.Fields.Children is passed as the
				// other side, the same pair that Folder.Children reads back.
				this.dbSession!.SetAssoc(this.ObjId, Fields.Parent, value?.ObjId ?? Guid.Empty, Folder.Fields.Children);
			}
		}
		public EntityDefinition GetEntityDefinition()
		{
			return this.DbSession!.ModelCollection.GetById<EntityDefinition>(this.GetTypId());
		}

		public Guid GetTypId()
		{
			return this.DbSession!.GetTypId(this.ObjId);
		}

		public static implicit operator RootEntity(FileSystemEntry value)
		{
			return new RootEntity
			{
				DbSession = value.DbSession,
				ObjId = value.ObjId,
			};
		}
		/// <summary>
		/// Asks the session for the object's stored type and throws InvalidCastException unless
		/// FileSystemEntry is assignable from it; no new stored object is created.
		/// </summary>
		public static explicit operator FileSystemEntry(RootEntity value)
		{
			Guid typId = value.DbSession.GetTypId(value.ObjId);
			if(!value.DbSession.IsAssignableFrom(FileSystemEntry.TypId, typId))
			{
				throw new InvalidCastException("Cannot cast 'RootEntity' to 'FileSystemEntry'");
			}

			return new FileSystemEntry
			{
				DbSession = value.DbSession,
				ObjId = value.ObjId,
			};
		}

		/// <summary>
		/// Makes the same check as the explicit cast, but reports failure by returning false with a
		/// default value whose session is null.
		/// </summary>
		public static bool TryCastFrom(RootEntity value, out FileSystemEntry result)
		{
			Guid typId = value.DbSession.GetTypId(value.ObjId);
			if(value.DbSession.IsAssignableFrom(FileSystemEntry.TypId, typId))
			{
				result = new FileSystemEntry
				{
					DbSession = value.DbSession,
					ObjId = value.ObjId,
				};
				return true;
			}

			result = default;
			return false;
		}

		/// <summary>
		/// Values are equal only when they share the same session instance and ObjId, so the same
		/// id in two sessions compares unequal.
		/// </summary>
		public static bool operator ==(FileSystemEntry a, FileSystemEntry b)
		{
			return a.DbSession == b.DbSession && a.ObjId == b.ObjId;
		}
		public static bool operator !=(FileSystemEntry a, FileSystemEntry b)
		{
			return a.DbSession != b.DbSession || a.ObjId != b.ObjId;
		}

		public bool Equals(FileSystemEntry other)
		{
			return this == other;
		}

		public override bool Equals(object? obj)
		{
			if(obj is FileSystemEntry other)
			{
				return Equals(other);
			}
			return false;
		}

		/// <summary>
		/// Hashes the same two members that equality compares, so equal values hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine(this.DbSession, this.ObjId);
		}

		/// <summary>
		/// Gives only the id, without the session or type.
		/// </summary>
		public override string ToString()
		{
			return this.ObjId.ToString();
		}

	}
}
