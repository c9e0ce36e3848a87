namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Key used to group advices in <see cref="AspectWeaverInstance"/>.
    /// </summary>
    public sealed class AdviceGroupingKey
    {
        /// <summary>
        /// Initializes a new <see cref="AdviceGroupingKey"/>.
        /// </summary>
        /// <param name="key">Key, unique for a weaving pass.</param>
        /// <param name="isMaster">Master level.</param>
        public AdviceGroupingKey( string key, bool isMaster )
        {
            this.Key = key;
            this.IsMaster = isMaster;
        }

        /// <summary>
        /// Gets the key.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the advice master level.
        /// </summary>
        public bool IsMaster { get; private set; }
    }
}
