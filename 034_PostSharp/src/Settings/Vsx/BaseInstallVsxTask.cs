/*
 * Base for install tasks: subclasses report Enabled, and callers can set DoNotInstall.
 */
namespace PostSharp.Settings.Vsx
{
    public abstract class BaseInstallVsxTask
    {
        public abstract bool Enabled { get; }

        public bool DoNotInstall { get; set; }
    }
}
