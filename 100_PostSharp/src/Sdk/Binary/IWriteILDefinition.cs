/*
 * Implemented by elements that can write their own definition through an ILWriter.
 */
namespace PostSharp.Sdk.Binary
{
    internal interface IWriteILDefinition
    {
        void WriteILDefinition( ILWriter writer );
    }
}
