namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents an object to which tags can be attached.
    /// </summary>
    public interface ITaggable
    {
        /// <summary>
        /// Gets the value of a tag.
        /// </summary>
        /// <param name="tagId">Tag identifier.</param>
        /// <returns>The tag value.</returns>
        object GetTag( TagId tagId );

        /// <summary>
        /// Sets the value of a tag.
        /// </summary>
        /// <param name="tagId">Tag identifier.</param>
        /// <param name="value">Tag value.</param>
        void SetTag( TagId tagId, object value );
    }
}
