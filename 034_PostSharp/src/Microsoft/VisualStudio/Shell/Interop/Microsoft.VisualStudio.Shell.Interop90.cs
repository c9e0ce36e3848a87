namespace Microsoft.VisualStudio.Shell.Interop
{
}
