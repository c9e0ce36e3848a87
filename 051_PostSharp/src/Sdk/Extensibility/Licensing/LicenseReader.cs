/*
 * Abstract source of license strings, passed by reference across application domains.
 */
using System;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    internal abstract class LicenseReader : MarshalByRefObject
    {
        public abstract string[] ReadLicenses();
    }
}
