/*
 * Base for a file image in memory: subclasses set BaseAddress and IsMapped when built and free
 * their memory in Dispose.
 */
using System;
using System.Reflection;

namespace PostSharp.Sdk.Binary
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    abstract class FileImage : IDisposable
    {
        protected FileImage()
        {
        }

        public bool IsMapped { get; protected set; }

        public IntPtr BaseAddress { get; protected set; }

        public abstract void Dispose();
    }
}
