using PostSharp.Frigate.FileFormat.Access;

namespace PostSharp.Frigate.FileFormat.Model
{
    /// <summary>
    /// A read view of a record of a <see cref="LogFile"/>.
    /// </summary>
    internal interface IModel
    {
        /// <summary>
        /// Gets the address of the record.
        /// </summary>
        RecordAddress Address { get; }
    }
}
