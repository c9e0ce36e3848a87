/*
 * Supplies build properties as a read-only string-to-string dictionary.
 */
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Build;

internal interface IBuildPropertiesSource
{
    IReadOnlyDictionary<string, string> GetProperties();
}
