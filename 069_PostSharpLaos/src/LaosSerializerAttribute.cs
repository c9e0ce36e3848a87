/*
 * Attaches a read-only Type, fixed at construction, to a class.
 */
using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// A class may carry several of these, and derived classes do not inherit them.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = true, Inherited = false )]
    public sealed class LaosSerializerAttribute : Attribute
    {
        private readonly Type type;

        public LaosSerializerAttribute( Type type )
        {
            this.type = type;
        }

        public Type Type
        {
            get { return this.type; }
        }
    }
}
