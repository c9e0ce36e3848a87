/*
 * Scopes global lock names to one directory by putting the directory in front of the caller's
 * identifier parts before building and hashing the identifier string.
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
            // Slot 0 holds the directory and the caller's parts follow in order; for example,
            // parts (a, b) become (directory, a, b).
            object[] allParts = new object[identifierParts.Length + 1];
            allParts[0] = this.directory;
            System.Array.Copy( identifierParts, 0, allParts, 1, identifierParts.Length );
            return HashHelper.GetStringHash(HashHelper.GetIdentifierString( allParts ));
        }
    }
}
