/*
 * Exposes an SDK license lease through the ILicenseLease abstraction, forwarding the end time,
 * renew time and license string to the wrapped lease each time they are read.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Abstractions;
using System;

namespace PostSharp.Settings.PostSharpIL
{
  [Immutable]
  internal class LicenseLeaseAdapter : ILicenseLease
  {
    public Sdk.Extensibility.Licensing.LicenseLease Underlying { get; }

    public DateTime EndTime => this.Underlying.EndTime;

    public DateTime RenewTime => this.Underlying.RenewTime;

    public string LicenseString => this.Underlying.LicenseString;

    public LicenseLeaseAdapter(Sdk.Extensibility.Licensing.LicenseLease underlying)
    {
      this.Underlying = underlying;
    }
  }
}
