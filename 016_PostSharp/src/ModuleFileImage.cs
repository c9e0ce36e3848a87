/*
 * Wraps an already loaded module as a FileImage based at its instance handle; Dispose frees
 * nothing, as nothing is allocated here.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Hosting;
using PostSharp.Sdk.Binary;

internal class ModuleFileImage : FileImage
{
    public ModuleFileImage( Module module )
    {
        this.BaseAddress = Marshal.GetHINSTANCE( module );
        this.IsMapped = Platform.Current.IsMemoryMapped( module );
    }

    public override void Dispose()
    {
    }
}
