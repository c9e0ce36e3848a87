using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;

/// <summary>
/// The message source of the aspect weaver (messages <c>LA…</c>) under the names that 100's weaving files at the root of
/// the part (in the global namespace) give it.
/// </summary>
internal static class Diagnostics2
{
    public static MessageSource Messages => AspectWeaverMessageSource.Instance;

    public static MessageSource TheMessageSource => AspectWeaverMessageSource.Instance;

    public static MessageSource Instance => AspectWeaverMessageSource.Instance;

    public static MessageSource Source => AspectWeaverMessageSource.Instance;
}
