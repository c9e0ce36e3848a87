using PostSharp.Frigate.FileFormat.Access;

namespace PostSharp.Frigate.FileFormat.Model
{
    /// <summary>
    /// Reads the items of an <see cref="EmbeddedArray{T}"/> from its parent record.
    /// </summary>
    internal interface IEmbeddedArrayReader<T>
    {
        int GetLength( RecordAddress parent );

        T GetItem( RecordAddress parent, int index );
    }
}
