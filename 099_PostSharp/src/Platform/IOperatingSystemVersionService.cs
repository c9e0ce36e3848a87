/*
 * Declares a system service reporting an operating system identifier and version.
 */
using System;


namespace PostSharp.Platform
{
    internal interface IOperatingSystemVersionService : ISystemService
    {
        string Identifier { get; }
        Version Version { get; }
    }
}
