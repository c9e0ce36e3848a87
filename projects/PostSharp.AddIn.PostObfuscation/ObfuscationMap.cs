using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// The names an obfuscator gave to the types and members of the assemblies it renamed: for each original type (its
    /// reflection name, nested types after <c>+</c>), its new name (a full name for a top-level type, the simple name for a
    /// nested type), and the new names of its members by kind, original name and signature.
    /// </summary>
    public sealed class ObfuscationMap
    {
        private readonly Dictionary<string, string> typeNames = new Dictionary<string, string>( StringComparer.Ordinal );
        private readonly Dictionary<string, List<MemberMapping>> members = new Dictionary<string, List<MemberMapping>>( StringComparer.Ordinal );

        /// <summary>
        /// Sets the new name of a type (<c>null</c> when the obfuscator kept it).
        /// </summary>
        public void AddType( string originalTypeName, string newName )
        {
            this.typeNames[originalTypeName] = newName;
        }

        /// <summary>
        /// Sets the new name of a member (<c>null</c> when the obfuscator kept it); <paramref name="signature"/> tells
        /// overloads apart and may be <c>null</c>.
        /// </summary>
        public void AddMember( string originalTypeName, TokenType kind, string name, string signature, string newName )
        {
            if ( !this.members.TryGetValue( originalTypeName, out List<MemberMapping> list ) )
            {
                list = new List<MemberMapping>();
                this.members.Add( originalTypeName, list );
            }

            list.Add( new MemberMapping( kind, name, signature, newName ) );
        }

        /// <summary>
        /// Gets the new name of a type alone (without the types that enclose it): the original name when the map
        /// does not rename it.
        /// </summary>
        public string GetTypeName( string originalTypeName, string originalName )
        {
            return this.typeNames.TryGetValue( originalTypeName, out string newName ) && newName != null ? newName : originalName;
        }

        /// <summary>
        /// Gets the new name of a member: among the entries of that kind and name, the one of the same signature, else
        /// the only one; the original name when the map does not rename it.
        /// </summary>
        public string GetMemberName( string originalTypeName, TokenType kind, string name, string signature )
        {
            if ( !this.members.TryGetValue( originalTypeName, out List<MemberMapping> list ) )
                return name;

            List<MemberMapping> candidates = list.FindAll( m => m.Kind == kind && m.Name == name );
            MemberMapping match = candidates.Find( m => m.Signature != null && m.Signature == signature ) ??
                                  ( candidates.Count == 1 ? candidates[0] : null );

            return match?.NewName ?? name;
        }

        private sealed class MemberMapping
        {
            public MemberMapping( TokenType kind, string name, string signature, string newName )
            {
                this.Kind = kind;
                this.Name = name;
                this.Signature = signature;
                this.NewName = newName;
            }

            public TokenType Kind { get; }

            public string Name { get; }

            public string Signature { get; }

            public string NewName { get; }
        }
    }
}
