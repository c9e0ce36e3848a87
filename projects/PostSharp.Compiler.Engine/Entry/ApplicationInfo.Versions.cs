using System;

namespace PostSharp.Sdk
{
    // The versions of the runtime under the names that 100's binding and platform files read.
    public static partial class ApplicationInfo
    {
        /// <summary>
        /// Gets the version of the running CLR (4.0.30319… on the .NET Framework 4.x and Mono).
        /// </summary>
        public static Version ClrVersion => Environment.Version;

        /// <summary>
        /// Gets the version of the native framework (<see cref="NativeFrameworkVersion"/>), for instance 4.7.2.
        /// </summary>
        public static Version FrameworkVersion => NativeFrameworkVersion;
    }
}
