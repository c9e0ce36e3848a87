namespace PostSharp.Patterns.Caching.ConfigurationModel
{
    public sealed partial class CacheItemConfiguration
    {
        /// <summary>
        /// Gives each setting that the cached method leaves unset the default of its profile.
        /// </summary>
        public void ApplyProfile( CacheProfileConfiguration profile )
        {
            this.Bucket = this.Bucket ?? profile.DefaultBucket;
            this.AutoRefresh = this.AutoRefresh ?? profile.AutoRefreshByDefault;
            this.AbsoluteExpiration = this.AbsoluteExpiration ?? profile.DefaultAbsoluteExpiration;
            this.SlidingExpirationOffset = this.SlidingExpirationOffset ?? profile.DefaultSlidingExpirationOffset;
            this.Priority = this.Priority ?? profile.DefaultPriority;
        }
    }
}
