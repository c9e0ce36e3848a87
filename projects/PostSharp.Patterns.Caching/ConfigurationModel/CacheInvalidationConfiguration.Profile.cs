namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    public sealed partial class CacheInvalidationConfiguration
    {
        /// <summary>
        /// Gives each setting that the invalidating member leaves unset the default of its profile.
        /// </summary>
        public void ApplyProfile( CacheProfileConfiguration profile )
        {
            this.Bucket = this.Bucket ?? profile.DefaultBucket;
            this.IgnoreNullDependency = this.IgnoreNullDependency ?? profile.IgnoreNullDependencyOnIvalidationByDefault;
        }
    }
}
