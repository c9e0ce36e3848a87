using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Gives the identifier of the assembly that the weaver uses in the names it generates and in
    /// <c>DeclarationIdentifier</c>s, instead of a hash of the module name.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = false )]
    public sealed class AssemblyIdAttribute : Attribute
    {
        public AssemblyIdAttribute( int id )
        {
            this.Id = id;
        }

        public int Id { get; }
    }
}
