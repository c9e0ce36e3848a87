/*
 * Scopes global lock names to one directory by hashing that directory together with the caller's
 * identifier parts.
 */
namespace PostSharp.Compiler.Client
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
            return HashHelper.GetStringHash(HashHelper.GetIdentifierString( new object[] { this.directory, identifierParts } ));
        }
    }
}
