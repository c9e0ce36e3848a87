/*
 * Follows the chain of extension references from a record's header until it reaches a record whose
 * kind matches TExtension, returning Null when the chain ends.
 */
using PostSharp.Frigate.FileFormat.Structure;
namespace PostSharp.Frigate.FileFormat.Access
{
	internal static class RecordAddressExtension
	{
		public unsafe static RecordAddress<TExtension> FindExtension<TExtended, TExtension>(this RecordAddress<TExtended> extended) where TExtended : unmanaged, IExtensibleLogFileRecord where TExtension : unmanaged, IExtensibleLogFileRecord
		{
			// A default instance supplies TExtension's record kind; only the extensions are
			// compared, never the starting record itself.
			TExtension tExtension = default(TExtension);
			RecordAddress recordAddress = (RecordAddress)extended;
			do
			{
				RecordReference* ptr = RecordHeader.GetExtension(recordAddress.Header);
				if (ptr->IsNull)
				{
					return RecordAddress<TExtension>.Null;
				}
				recordAddress = recordAddress.Page.GetRecordAddress(ptr->Rva, default(RecordKind));
			}
			while (recordAddress.Header->RecordKind != tExtension.RecordKind);
			return (RecordAddress<TExtension>)recordAddress;
		}
	}
}
