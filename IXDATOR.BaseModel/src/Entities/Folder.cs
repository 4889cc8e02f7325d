/*
 * Views a stored folder object through its session: the same timestamp, name, user, validation and
 * parent fields as a file-system entry, plus the child entries it holds and an optional plugin
 * whose root it is. Property reads and writes go to the session by ObjId each time, so the session
 * must be set first and nothing is cached. Children and Parent use one field pair, so setting an
 * entry's parent shows up in that folder's Children. Upward conversions to FileSystemEntry and
 * RootEntity just copy session and id, while downward casts from either check the stored type
 * through the session.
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
	public partial struct Folder : 
			IWithObjId,
			ITransactionObject,
			IEquatable<Folder>
	{
		/// <summary>
		/// Not serialized; only ObjId travels, and a deserialized folder needs its session assigned
		/// before any field property is read.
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
		[MemoryPackConstructor]
		public Folder()
		{
			ObjId = default;
			dbSession = null;
		}

		static partial void StaticConstructor()
		{
			MemoryPackFormatterProvider.Register<Folder>();
		}

		
		public Folder(DbSession dbSession)
		{
			this.dbSession = null;
			this.DbSession = dbSession;
			// Allocates a new folder object in the session under Folder.TypId and keeps its id.
			this.ObjId = DbSession.CreateObj(TypId, default);
		}

		public static IxdatorQuery<Folder> Query()
		{
			return IxdatorQueryRoots.Query<Folder>(TypId);
		}

		public static Guid TypId { get;} = new Guid("A1E7C4D23B954F089C610D2A5E83B710");

		/// <summary>
		/// Every id except Children and Plugin matches FileSystemEntry.Fields, so a folder and the
		/// entry view of it share those stored values.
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
			public static readonly Guid Children = new Guid("D4BAFA056EC8423B8F943A5D8B16EA42");
			public static readonly Guid Plugin = new Guid("F6DC1C278E0A445D8B165C7FAD38FC62");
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
				// Written as UTF-16 bytes, so "ab" becomes four bytes.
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
				// Passes this type's Children field as the other side; a null parent is stored as
				// Guid.Empty.
				this.dbSession!.SetAssoc(this.ObjId, Fields.Parent, value?.ObjId ?? Guid.Empty, Fields.Children);
			}
		}
		[MemoryPackIgnore]
		public AssocCollection<FileSystemEntry> Children
		{
			get
			{
				// Built fresh on each get over this folder's Children field, with
				// FileSystemEntry.Fields.Parent as the other side, which matches what each entry's
				// Parent setter writes.
				return new AssocCollection<FileSystemEntry>(this.dbSession!, this.ObjId, Fields.Children, FileSystemEntry.Fields.Parent);
			}
		}
		[MemoryPackIgnore]
		public Plugin? Plugin
		{
			get
			{
				return this.dbSession!.GetNullableAssoc<Plugin>(this.ObjId, Fields.Plugin);
			}
			set
			{
				// The type is written out in full because inside this struct the name Plugin
				// resolves to this property; Plugin.Fields.Root is the other side of the link, and
				// a null plugin is stored as Guid.Empty.
				this.dbSession!.SetAssoc(this.ObjId, Fields.Plugin, value?.ObjId ?? Guid.Empty, IXDATOR.BaseModel.Entities.Plugin.Fields.Root);
			}
		}
		public EntityDefinition GetEntityDefinition()
		{
			// Looks up the definition for the stored type, which the session reports and which
			// need not be Folder.TypId.
			return this.DbSession!.ModelCollection.GetById<EntityDefinition>(this.GetTypId());
		}

		public Guid GetTypId()
		{
			return this.DbSession!.GetTypId(this.ObjId);
		}

		/// <summary>
		/// No type check is made; the result shares this session and id, so edits through either
		/// view reach the same stored object.
		/// </summary>
		public static implicit operator FileSystemEntry(Folder value)
		{
			return new FileSystemEntry
			{
				DbSession = value.DbSession,
				ObjId = value.ObjId,
			};
		}
		public static implicit operator RootEntity(Folder value)
		{
			return new RootEntity
			{
				DbSession = value.DbSession,
				ObjId = value.ObjId,
			};
		}
		/// <summary>
		/// Narrowing checks the stored type through the session and throws InvalidCastException
		/// when Folder is not assignable from it, for example for an object created as a plain
		/// FileSystemEntry.
		/// </summary>
		public static explicit operator Folder(FileSystemEntry value)
		{
			Guid typId = value.DbSession.GetTypId(value.ObjId);
			if(!value.DbSession.IsAssignableFrom(Folder.TypId, typId))
			{
				throw new InvalidCastException("Cannot cast 'FileSystemEntry' to 'Folder'");
			}

			return new Folder
			{
				DbSession = value.DbSession,
				ObjId = value.ObjId,
			};
		}

		/// <summary>
		/// Works like the explicit cast, but returns false and a default Folder with a null session
		/// instead of throwing.
		/// </summary>
		public static bool TryCastFrom(FileSystemEntry value, out Folder result)
		{
			Guid typId = value.DbSession.GetTypId(value.ObjId);
			if(value.DbSession.IsAssignableFrom(Folder.TypId, typId))
			{
				result = new Folder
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
		/// Makes the same check as the cast from FileSystemEntry, starting from a root entity.
		/// </summary>
		public static explicit operator Folder(RootEntity value)
		{
			Guid typId = value.DbSession.GetTypId(value.ObjId);
			if(!value.DbSession.IsAssignableFrom(Folder.TypId, typId))
			{
				throw new InvalidCastException("Cannot cast 'RootEntity' to 'Folder'");
			}

			return new Folder
			{
				DbSession = value.DbSession,
				ObjId = value.ObjId,
			};
		}

		public static bool TryCastFrom(RootEntity value, out Folder result)
		{
			Guid typId = value.DbSession.GetTypId(value.ObjId);
			if(value.DbSession.IsAssignableFrom(Folder.TypId, typId))
			{
				result = new Folder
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
		/// Equal only for the same session instance and ObjId; GetHashCode below combines the same
		/// two members.
		/// </summary>
		public static bool operator ==(Folder a, Folder b)
		{
			return a.DbSession == b.DbSession && a.ObjId == b.ObjId;
		}
		public static bool operator !=(Folder a, Folder b)
		{
			return a.DbSession != b.DbSession || a.ObjId != b.ObjId;
		}

		public bool Equals(Folder other)
		{
			return this == other;
		}

		public override bool Equals(object? obj)
		{
			if(obj is Folder other)
			{
				return Equals(other);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(this.DbSession, this.ObjId);
		}

		public override string ToString()
		{
			return this.ObjId.ToString();
		}

	}
}
