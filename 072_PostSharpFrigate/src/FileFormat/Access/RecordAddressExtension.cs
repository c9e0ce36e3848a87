using PostSharp.Frigate.FileFormat.Structure;
namespace PostSharp.Frigate.FileFormat.Access
{
	public static class RecordAddressExtension
	{
		public unsafe static RecordAddress<TExtension> FindExtension<TExtended, TExtension>(this RecordAddress<TExtended> extended) where TExtended : struct, IExtensibleLogFileRecord where TExtension : struct, IExtensibleLogFileRecord
		{
			TExtension tExtension = default(TExtension);
			RecordAddress recordAddress = (RecordAddress)extended;
			do
			{
				RecordReference* ptr = (RecordReference*)((void*)recordAddress.Record);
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
