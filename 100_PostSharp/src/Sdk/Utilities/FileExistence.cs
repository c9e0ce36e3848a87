using System;
using System.IO;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Multi-thread-aware/network-caching aware file/dir existence checker.
    /// </summary>
    internal static class FileExistence
    {
        /// <summary>
        /// Determines whether the given file path exists.
        /// </summary>
        /// <param name="path">Path to check.</param>
        /// <param name="check">Check to use (if different from <see cref="File.Exists(String)"/>).</param>
        public static bool FileExists(String path, Func<string, bool> check = null)
        {
            return Exists(path, false, check ?? File.Exists);
        }

        /// <summary>
        /// Determines whether the given directory path exists.
        /// </summary>
        /// <param name="path">Path to check.</param>
        /// <param name="check">Check to use (if different from <see cref="Directory.Exists(String)"/>).</param>
        public static bool DirectoryExists(String path, Func<string, bool> check = null)
        {
            return Exists(path, true, check ?? Directory.Exists);
        }

        private static bool Exists(String path, bool isDirectory, Func<string, bool> check)
        {
            if (check(path))
                return true;

            return RetryFileOperation.Run(path, () =>
            {
                FileAttributes attributes;

                try
                {
                    attributes = File.GetAttributes(path);
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
                catch (DirectoryNotFoundException)
                {
                    return false;
                }

                return ((attributes  & FileAttributes.Directory) != 0) == isDirectory;
            }, FileAccess.Read);
        }
    }
}
