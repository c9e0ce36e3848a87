/*
 * Holds a ContextLocalData value in a MarshalByRefObject, so other application domains reach it
 * through a proxy.
 */
using System;

namespace PostSharp.Patterns.Diagnostics
{
    internal sealed class ContextLocalDataClass : MarshalByRefObject
    {
        public readonly ContextLocalData Data;

        public ContextLocalDataClass( ContextLocalData data )
        {
            this.Data = data;
        }
    }
}
