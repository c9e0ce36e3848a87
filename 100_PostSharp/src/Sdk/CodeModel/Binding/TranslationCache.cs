/*
 * Small cache mapping target modules to translated declarations, matched by reference identity
 * with a linear scan. Storage starts at four slots and doubles when full, e.g. the fifth Add grows
 * both arrays to eight. As a mutable struct it must be used in place from a field or variable,
 * since a copy updates independently.
 */
using System;

namespace PostSharp.Sdk.CodeModel.Binding
{
    internal struct TranslationCache<T>
        where T : class
    {
        private int count;
        private ModuleDeclaration[] module;
        private T[] declarations;

        public bool TryGetValue(ModuleDeclaration targetModule, out T value)
        {
            for (var i = 0; i < count; i++)
            {
                if (ReferenceEquals(targetModule, this.module[i]))
                {
                    value = this.declarations[i];
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Adding the same module twice keeps both entries, and TryGetValue returns the earlier
        /// one.
        /// </summary>
        public void Add(ModuleDeclaration targetModule, T value)
        {
            if (this.module == null)
            {
                this.module = new ModuleDeclaration[4];
                this.declarations = new T[4];
            }
            else if (this.module.Length == this.count)
            {
                Array.Resize(ref this.module, this.count * 2);
                Array.Resize(ref this.declarations, this.count * 2);
            }

            this.module[this.count] = targetModule;
            this.declarations[this.count] = value;
            this.count++;
        }

        public void Clear()
        {
            this.count = 0;
            this.module = null;
            this.declarations = null;
        }
    }
}
