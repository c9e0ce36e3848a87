/*
 * Base for an image held at BaseAddress; its name and mapped flag are set by subclasses.
 */
using System;
using System.Reflection;

namespace PostSharp.Sdk.Binary;

[Obfuscation( Exclude = true, ApplyToMembers = true )]
internal abstract class FileImage : IDisposable
{
    public bool IsMapped { get; protected set; }

    public IntPtr BaseAddress { get; protected set; }

    public string? Name { get; protected set; }

    public bool IsDisposed { get; protected set; }

    /// <summary>
    /// IsDisposed is set before Dispose(true) runs, so later calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (!this.IsDisposed)
        {
            this.IsDisposed = true;

            this.Dispose(true);
        }
    }

    protected abstract void Dispose(bool disposing);

    public override string ToString()
    {
        return $"{{{this.GetType().Name}, Name={this.Name}}}";
    }
}
