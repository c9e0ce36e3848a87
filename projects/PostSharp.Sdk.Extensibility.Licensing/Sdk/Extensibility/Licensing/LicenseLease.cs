using System;
using System.Globalization;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// A licence lent by a licence server until <see cref="EndTime"/>, to be renewed from <see cref="RenewTime"/> on.
    /// Text form (as the server sends it and as it is cached in the registry): the licence string, the end time and
    /// the renewal time, separated by semicolons, times in round-trip format.
    /// </summary>
    [Serializable]
    public sealed class LicenseLease
    {
        public string LicenseString { get; private set; }

        public DateTime EndTime { get; private set; }

        public DateTime RenewTime { get; private set; }

        public string Serialize()
        {
            return string.Join( ";", this.LicenseString, this.EndTime.ToString( "o", CultureInfo.InvariantCulture ),
                                this.RenewTime.ToString( "o", CultureInfo.InvariantCulture ) );
        }

        /// <summary>
        /// Reads a lease from its text form; <c>null</c> if the text is not a lease.
        /// </summary>
        public static LicenseLease Deserialize( string s )
        {
            string[] parts = s?.Trim().Split( ';' );
            if ( parts == null || parts.Length != 3 || parts[0].Length == 0 ||
                 !DateTime.TryParse( parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime endTime ) ||
                 !DateTime.TryParse( parts[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime renewTime ) )
                return null;

            return new LicenseLease { LicenseString = parts[0], EndTime = endTime, RenewTime = renewTime };
        }
    }
}
