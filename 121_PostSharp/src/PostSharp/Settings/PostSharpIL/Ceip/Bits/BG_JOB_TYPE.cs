/*
 * Direction of a copy job; the later members take implicit values 1 and 2.
 */
namespace PostSharp.Settings.PostSharpIL.Ceip.Bits
{
    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0,
        BG_JOB_TYPE_UPLOAD,
        BG_JOB_TYPE_UPLOAD_REPLY
    }
}
