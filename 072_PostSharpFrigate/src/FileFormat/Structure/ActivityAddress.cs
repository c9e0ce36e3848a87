/*
 * Wraps a typed address of an activity record and exposes its links and strings. Each navigation
 * property reads a reference field from the mapped record and resolves it through the owning page,
 * so parent, child and sibling links, thread lookups and extension searches all go through
 * LogFilePage. Equality and hashing compare the Rva alone.
 */
using PostSharp.Frigate.FileFormat.Access;
using System;
namespace PostSharp.Frigate.FileFormat.Structure
{
    internal struct ActivityAddress : IEquatable<ActivityAddress>
	{
		/// <summary>
		/// The default value is the null address that Null returns.
		/// </summary>
		public readonly RecordAddress<ActivityRecord> Address;
		/// <summary>
		/// Two addresses with the same Rva are equal even when they are reached through different
		/// Page values.
		/// </summary>
		public bool Equals(ActivityAddress other)
		{
			return this.Address.Rva.Equals(other.Address.Rva);
		}
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}
			return obj is ActivityAddress && this.Equals((ActivityAddress)obj);
		}
		public override int GetHashCode()
		{
			return this.Address.Rva.GetHashCode();
		}
		public static bool operator ==(ActivityAddress a, ActivityAddress b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(ActivityAddress a, ActivityAddress b)
		{
			return !a.Equals(b);
		}
		public unsafe ActivityRecord* Activity
		{
			get
			{
				return (ActivityRecord*)this.Address.Record;
			}
		}
		public bool IsNull
		{
			get
			{
				return this.Address.IsNull;
			}
		}
		public static ActivityAddress Null
		{
			get
			{
				return default(ActivityAddress);
			}
		}
		public LogFilePage Page
		{
			get
			{
				return this.Address.Page;
			}
		}
		/// <summary>
		/// Rejects a non-null address whose header is not an Activity record, so a non-null
		/// ActivityAddress always points at an activity.
		/// </summary>
		public unsafe ActivityAddress(RecordAddress<ActivityRecord> address)
		{
			if (!address.IsNull && address.Header->RecordKind != RecordKind.Activity)
			{
				throw new Exception();
			}
			this.Address = address;
		}
		public static implicit operator ActivityAddress(RecordAddress<ActivityRecord> address)
		{
			return new ActivityAddress(address);
		}
		/// <summary>
		/// Goes through the typed cast and then the same kind check in the constructor.
		/// </summary>
		public static explicit operator ActivityAddress(RecordAddress address)
		{
			return new ActivityAddress((RecordAddress<ActivityRecord>)address);
		}
		public static implicit operator RecordAddress<ActivityRecord>(ActivityAddress address)
		{
			return address.Address;
		}
		public static implicit operator RecordReference<ActivityRecord>(ActivityAddress address)
		{
			return (RecordReference<ActivityRecord>)address.Address;
		}
		public static implicit operator RecordReference(ActivityAddress address)
		{
			return (RecordReference)address.Address;
		}
		/// <summary>
		/// Formats the address as kind, description and address separated by spaces, or as "null".
		/// </summary>
		public override unsafe string ToString()
		{
			if (this.IsNull)
			{
				return "null";
			}
			return string.Concat(new object[]
			{
				this.Activity->ActivityKind,
				" ",
				this.Page.ReadString(this.Activity->Description),
				" ",
				this.Address
			});
		}
		/// <summary>
		/// Returns null both when the thread reference is null and when the record pointer it
		/// resolves to is null.
		/// </summary>
		public unsafe int? GetThreadId()
		{
			RecordAddress<ThreadRecord> thread = this.GetThread();
			if (thread.IsNull)
			{
				return null;
			}
			ThreadRecord* ptr = (ThreadRecord*)thread.Record;
			if (ptr == null)
			{
				return null;
			}
			return new int?(ptr->ManagedThreadId);
		}
		public unsafe RecordAddress<ThreadRecord> GetThread()
		{
			if (this.IsNull)
			{
				return RecordAddress<ThreadRecord>.Null;
			}
			return this.Address.Page.GetRecordAddress<ThreadRecord>(this.Activity->Thread);
		}
		/// <summary>
		/// This property and the other link and string properties below dereference Activity
		/// without a null check, so they require a non-null address.
		/// </summary>
		public unsafe ActivityAddress Parent
		{
			get
			{
				return this.Page.GetRecordAddress<ActivityRecord>(this.Activity->Parent);
			}
		}
		public unsafe ActivityAddress FirstChild
		{
			get
			{
				return this.Page.GetRecordAddress<ActivityRecord>(this.Activity->FirstChild);
			}
		}
		public unsafe ActivityAddress LastChild
		{
			get
			{
				return this.Page.GetRecordAddress<ActivityRecord>(this.Activity->LastChild);
			}
		}
		public unsafe ActivityAddress NextSibling
		{
			get
			{
				return this.Page.GetRecordAddress<ActivityRecord>(this.Activity->NextSibling);
			}
		}
		public unsafe ActivityAddress PreviousSibling
		{
			get
			{
				return this.Page.GetRecordAddress<ActivityRecord>(this.Activity->PreviousSibling);
			}
		}
		public unsafe string Description
		{
			get
			{
				return this.Page.ReadString(this.Activity->Description);
			}
		}
		public unsafe string Outcome
		{
			get
			{
				return this.Page.ReadString(this.Activity->Outcome);
			}
		}
		public unsafe string TypeName
		{
			get
			{
				return this.Page.ReadString(this.Activity->SourceInfo.TypeName);
			}
		}
		public unsafe string MethodName
		{
			get
			{
				return this.Page.ReadString(this.Activity->SourceInfo.MethodName);
			}
		}
		/// <summary>
		/// Both extension properties scan the extension chain again on every read.
		/// </summary>
		public RecordAddress<WaitDependencyExtensionRecord> WaitDependencyExtension
		{
			get
			{
				return this.Address.FindExtension<ActivityRecord, WaitDependencyExtensionRecord>();
			}
		}
		public RecordAddress<ActivityCorrelationExtensionRecord> ActivityCorrelationExtension
		{
			get
			{
				return this.Address.FindExtension<ActivityRecord, ActivityCorrelationExtensionRecord>();
			}
		}
	}
}
