/*
 * Enumerates the modes in which a custom log parameter is rendered.
 */
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    public enum CustomLogParameterMode
    {
        Default,
        NameValuePair,
        Hidden
    }
}
