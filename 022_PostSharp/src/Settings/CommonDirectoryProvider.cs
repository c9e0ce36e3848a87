/*
 * Directory provider with explicit interface members, so they are reachable only through
 * ICommonDirectoryProvider. SpoolDirectory yields a path, CacheDirectory returns null, and the
 * other members throw NotImplementedException.
 */
using System;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform;

namespace PostSharp.Settings
{
    class CommonDirectoryProvider : ICommonDirectoryProvider
    {
        string ICommonDirectoryProvider.BinaryDirectory
        {
            get { throw new NotImplementedException(); }
        }

        string ICommonDirectoryProvider.CacheDirectory
        {
            get { return null; }
        }

        string ICommonDirectoryProvider.SpoolDirectory
        {
            // Resolves under the current user's local application data folder; the backslash in
            // the literal makes the result a nested folder on Windows. Path.Combine only builds
            // the string and does not create the folder.
            get { return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), @"PostSharp\Feedback" ); }
        }

        string ICommonDirectoryProvider.ConfigDirectory
        {
            get { throw new NotImplementedException(); }
        }

        string ICommonDirectoryProvider.UserConfigDirectory
        {
            get { throw new NotImplementedException(); }
        }

        string ICommonDirectoryProvider.TempDirectory
        {
            get { throw new NotImplementedException(); }
        }

        string ICommonDirectoryProvider.LogDirectory
        {
            get { throw new NotImplementedException(); }
        }
    }
}
