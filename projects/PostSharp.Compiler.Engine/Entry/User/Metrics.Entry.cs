namespace PostSharp.Sdk.User
{
    /// <summary>
    /// The kinds of usage records.
    /// </summary>
    internal enum MetricsEventKind
    {
        CompilerUsage,
        VisualStudioUsage,
        LicenseRegistration
    }

    internal partial class Metrics
    {
        /// <summary>
        /// The product of the licence that the compiler reports.
        /// </summary>
        public MetricString ReportedLicensedProduct
        {
            get
            {
                if ( !this.items.Contains( this.reportedLicensedProduct.Name ) )
                    this.items.Add( this.reportedLicensedProduct );

                return this.reportedLicensedProduct;
            }
        }

        private readonly MetricString reportedLicensedProduct = new MetricString( "ReportedLicensedProduct" );
    }
}
