/*
 * Proxy choices for a copy job, numbered to match the native enumeration that COM receives.
 */
namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    public enum BG_JOB_PROXY_USAGE
    {
        BG_JOB_PROXY_USAGE_PRECONFIG = 0,
        BG_JOB_PROXY_USAGE_NO_PROXY = 1,
        BG_JOB_PROXY_USAGE_OVERRIDE = 2,
        BG_JOB_PROXY_USAGE_AUTODETECT = 3
    }
}
