/*
 * Values indexed by log level, read straight from the array; each write first calls the owning
 * theme's CheckFrozen.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public sealed class LogLevelArray<T>
    {
        private readonly T[] array;
        private readonly ConsoleTheme parent;

        internal LogLevelArray(ConsoleTheme parent, T[] array)
        {
            this.array = array;
            this.parent = parent;
        }

        public T this[LogLevel level]
        {
            // The level's integer value is the index, so the array must cover every level used.
            get => this.array[(int) level];

            set
            {
                this.parent.CheckFrozen();
                this.array[(int) level] = value;
            }
        }
    }
}
