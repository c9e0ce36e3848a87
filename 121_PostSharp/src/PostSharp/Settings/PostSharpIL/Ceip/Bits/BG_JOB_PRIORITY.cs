/*
 * Copy-job priorities with fixed numbers matching the native enumeration they are marshalled as.
 */
namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND = 0,
        BG_JOB_PRIORITY_HIGH = 1,
        BG_JOB_PRIORITY_NORMAL = 2,
        BG_JOB_PRIORITY_LOW = 3
    }
}
