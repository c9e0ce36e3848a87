// The metadata reader's share of the stand-in of DkmClrModuleInstance (the rest stands in DkmClr.cs): the engine's
// metadata reader of the module, here the stand-in of the CLR's reader (MetadataImport) over the module's file, and the
// CLR's flags of the module, which the reader reports with a failure.
namespace Microsoft.VisualStudio.Debugger.Clr
{
    public partial class DkmClrModuleInstance
    {
        private MetadataImport metadataImport;

        public DkmClrModuleFlags ClrFlags { get; set; }

        public object GetMetaDataImport() => this.metadataImport ??= new MetadataImport( this.FullName );
    }

    [System.Flags]
    public enum DkmClrModuleFlags
    {
        None = 0
    }
}
