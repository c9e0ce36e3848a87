/*
 * Holds one import entry of a Portable PDB import scope as a set of values fixed in the
 * constructor. Which of Alias, Namespace, Assembly and Type carry meaning depends on Kind.
 * ToString reads Kind and appends only the values that match it, giving a readable form for
 * inspection.
 */
using PostSharp.Sdk.CodeModel;
using System.Text;

namespace PostSharp.Platform.PortablePdb
{
    internal class PortablePdbImport
    {
        /// <summary>
        /// Nothing here checks that the supplied values fit the kind, so parts the kind does not
        /// use may hold anything, including null.
        /// </summary>
        public PortablePdbImport( PortablePdbImportScopeKind kind, string? alias, string? ns, AssemblyRefDeclaration? assembly, IType? type )
        {
            Kind = kind;
            Alias = alias;
            Namespace = ns;
            Assembly = assembly;
            Type = type;
        }

        public PortablePdbImportScopeKind Kind { get; }

        public string? Alias { get; }

        public string? Namespace { get; }

        public AssemblyRefDeclaration? Assembly { get; }

        public IType? Type { get; }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            // Every result starts with the kind, for example "Import [ImportTypeMembers] "
            // followed by the type. A kind without a case below leaves just this prefix.
            s.Append( $"Import [{Kind}] " );

            switch ( Kind )
            {
                case PortablePdbImportScopeKind.ImportNamespaceMembers:
                    s.Append( Namespace ?? "" );
                    break;

                case PortablePdbImportScopeKind.ImportNamespaceAssemblyMembers:
                    s.Append( $"{Namespace} Assembly={Assembly}" );
                    break;

                case PortablePdbImportScopeKind.ImportTypeMembers:
                    s.Append( $"{Type}" );
                    break;

                case PortablePdbImportScopeKind.ImportXmlNamespaceMembers:
                    // A null part prints as empty text, as in the interpolated cases, so a null
                    // alias gives " = " followed by the namespace.
                    s.Append( Alias + " = " + Namespace );
                    break;

                case PortablePdbImportScopeKind.ImportAssemblyAlias:
                    s.Append( Alias ?? "" );
                    break;

                case PortablePdbImportScopeKind.DefineAssemblyAlias:
                    s.Append( $" {Alias} = {Assembly}" );
                    break;

                case PortablePdbImportScopeKind.DefineNamespaceAlias:
                    s.Append( " " + Alias + " = " + Namespace );
                    break;

                case PortablePdbImportScopeKind.DefineNamespaceAssemblyAlias:
                    s.Append( $" {Alias} = {Namespace} Assembly={Assembly}" );
                    break;

                case PortablePdbImportScopeKind.DefineTypeAlias:
                    s.Append( $" {Alias} = {Type}" );
                    break;
            }

            return s.ToString();
        }
    }
}
