/*
 * Flags for EnumJobs, sent as a 32-bit unsigned value; AllUsers sets bit 0.
 */
namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    public enum EnumJobFlags : uint
    {
        None = 0x00,
        AllUsers = 0x1,
    }
}
