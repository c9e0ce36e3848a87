/*
 * Scopes global mutex names to one directory by putting the directory ahead of the caller's
 * identifier parts and hashing the combined identifier string.
 */
using System.CodeDom.Compiler;

namespace PostSharp.Sdk.Utilities
{
    internal abstract class GlobalDirectoryLockHelper : GlobalLockHelper
    {
        private readonly string directory;

        protected GlobalDirectoryLockHelper( string directory )
        {
            this.directory = directory;
        }

        protected override string GetFullIdentifier( params object[] identifierParts )
        {
            // For parts ("a", 1), this builds (directory, "a", 1).
            object[] parts = new object[identifierParts.Length + 1];
            parts[0] = this.directory;
            identifierParts.CopyTo( parts, 1 );
            return HashHelper.GetStringHash( HashHelper.GetIdentifierString( parts ) );
        }
    }
}
