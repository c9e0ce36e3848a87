/*
 * Treats registry access as forbidden whenever this variable is defined, with any value.
 */
using System;

namespace PostSharp.Platform;

internal static class DisabledRegistrySettings
{
    public static bool IsRegistryForbidden() => Environment.GetEnvironmentVariable("POSTSHARP_REGISTRY_ACCESS_DISABLED") is not null;
}
