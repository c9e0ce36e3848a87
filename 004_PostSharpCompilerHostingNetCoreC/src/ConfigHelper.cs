/*
 * Matches a name prefix without regard to case and returns the trimmed remainder. For example,
 * "/l: abc " with name "/L:" gives "abc".
 */
using System;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    internal static class ConfigHelper
    {
        public static bool TryParseValue(string argument, string name, out string value)
        {
            if (!argument.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                value = null;
                return false;
            }

            value = argument.Substring(name.Length).Trim();
            return true;
        }
    }
}
