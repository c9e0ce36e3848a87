namespace PostSharp.Frigate.FileFormat.Structure
{
    /// <summary>
    /// A <see cref="ILogFileRecord"/> that can be extended, or that extends another record, through the chain of
    /// extension references that follows the payload (see <see cref="RecordHeader.GetExtension"/>).
    /// </summary>
    internal interface IExtensibleLogFileRecord : ILogFileRecord
    {
    }
}
