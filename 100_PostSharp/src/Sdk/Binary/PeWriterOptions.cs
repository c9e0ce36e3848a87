/*
 * Holds a fixed set of on/off switches for writing a PE module, set once through the constructor
 * and exposed as read-only properties.
 */
namespace PostSharp.Sdk.Binary;

internal class PeWriterOptions
{
    /// <summary>
    /// Every parameter is optional; by default only emitDebuggingInfo and optimizeForSize are true,
    /// so a parameterless call turns those two on and all other switches off.
    /// </summary>
    public PeWriterOptions(bool metadataOnly = false, bool conserveModuleGuid = false, bool emitDebuggingInfo = true, bool disableDebuggingExtensions = false, bool applyWinRtProjections = false, bool optimizeForSize = true, bool preserveOrdering = false, bool deterministic = false)
    {
        this.MetadataOnly = metadataOnly;
        this.ConserveModuleGuid = conserveModuleGuid;
        this.EmitDebuggingInfo = emitDebuggingInfo;
        this.DisableDebuggingExtensions = disableDebuggingExtensions;
        this.ApplyWinRtProjections = applyWinRtProjections;
        this.OptimizeForSize = optimizeForSize;
        this.PreserveOrdering = preserveOrdering;
        this.Deterministic = deterministic;
    }

    public bool MetadataOnly { get; }

    public bool ConserveModuleGuid { get; }

    public bool EmitDebuggingInfo { get; }

    public bool DisableDebuggingExtensions { get; }

    public bool ApplyWinRtProjections { get; }

    public bool OptimizeForSize { get; }

    public bool PreserveOrdering { get; }

    public bool Deterministic { get; }
}
