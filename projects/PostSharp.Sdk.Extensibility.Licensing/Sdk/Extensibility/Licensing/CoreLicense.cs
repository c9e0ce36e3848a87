namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// A licence of the product itself (not a licence-server lease or a licence of another vendor), as the settings
    /// programs create them for the evaluation and free-edition prototypes (121). It carries no signature, so it
    /// never validates as a key.
    /// </summary>
    public class CoreLicense : License
    {
        public CoreLicense( LicensedProduct product )
        {
            this.Product = product;
        }
    }

    /// <summary>
    /// The editions of the product; their values are those of <see cref="LicensedProduct"/> (121 casts one to the
    /// other).
    /// </summary>
    public enum PostSharpProductEdition : byte
    {
        Essentials = LicensedProduct.Community,
        Ultimate = LicensedProduct.Ultimate
    }

    /// <summary>
    /// Where the user's evaluation period stands.
    /// </summary>
    public enum EvaluationPeriodStatus
    {
        /// <summary>The period was opened and is over.</summary>
        Closed,

        /// <summary>No period was opened yet.</summary>
        New,

        /// <summary>The period is running.</summary>
        Open
    }
}
