/*
 * Internal system service that exposes an identifier string and a System.Version.
 */
using System;

namespace PostSharp.Platform;

interface ISystemVersionProvider : ISystemService
{
    string Identifier { get; }

    Version Version { get; }
}
