/*
 * Decides from evaluated project properties whether debugger extensions are disabled.
 * DebuggerExtensionsMode takes precedence when it evaluates as the enum. Otherwise the boolean
 * DebuggerExtensionsDisabled is used. If neither evaluates, extensions are disabled unless the
 * process runs from Visual Studio, which is detected by a non-blank VsixVersion.
 */
using System.Reflection;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    internal static class DebuggerExtensibilityHelper
    {
        public static bool EvaluateDebuggerExtensibilityDisabled( IExpressionEvaluator evaluator )
        {
            bool disabled = false;

            if ( evaluator.TryEvaluateEnum( "{$DebuggerExtensionsMode}", typeof(DebuggerExtensionsMode), out object modeValue ) )
            {
                switch ( (DebuggerExtensionsMode)modeValue )
                {
                    case DebuggerExtensionsMode.Disabled:
                        disabled = true;
                        break;

                    case DebuggerExtensionsMode.Enabled:
                        disabled = false;
                        break;

                    case DebuggerExtensionsMode.FromVisualStudioOnly:
                        disabled = !RunsFromVisualStudio( evaluator );
                        break;
                }
            }
            else if ( !evaluator.TryEvaluateBoolean( "{$DebuggerExtensionsDisabled}", out disabled ) )
            {
                // Reached only when neither property evaluates; whatever the failed boolean
                // attempt wrote to disabled is overwritten here.
                disabled = !RunsFromVisualStudio( evaluator );
            }

            return disabled;
        }

        private static bool RunsFromVisualStudio( IExpressionEvaluator evaluator )
        {
            if ( !evaluator.TryEvaluateConvertible( "{$VsixVersion}", typeof(string), out var vsixVersion ) )
                return false;

            // Whitespace-only values count as absent: " " trims to an empty string and gives
            // false.
            return !string.IsNullOrEmpty( ((string)vsixVersion)?.Trim() );
        }

        [System.Reflection.Obfuscation( Exclude = true )]
        private enum DebuggerExtensionsMode
        {
            Enabled,

            Disabled,

            FromVisualStudioOnly
        }
    }
}
