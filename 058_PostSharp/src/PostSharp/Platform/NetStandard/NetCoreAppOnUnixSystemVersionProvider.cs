/*
 * Reports the operating system as the runtime's OS description text, paired with a fixed zero
 * version.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetStandard
{
    internal class NetCoreAppOnUnixSystemVersionProvider : ISystemVersionProvider
    {
        public string Identifier => RuntimeInformation.OSDescription;

        public Version Version => new Version(0, 0, 0, 0);
    }
}
