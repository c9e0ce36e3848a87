/*
 * Scopes global lock names to one directory by putting it first among the identifier parts before
 * the base class builds a mutex name from them.
 */
namespace PostSharp.Sdk.Utilities
{
    abstract class GlobalDirectoryLockHelper : GlobalLockHelper
    {
        readonly string directory;

        protected GlobalDirectoryLockHelper( string directory )
        {
            this.directory = directory;
        }

        protected override string GetFullIdentifier( params object[] identifierParts )
        {
            object[] parts = new object[identifierParts.Length + 1];
            parts[0] = directory;
            identifierParts.CopyTo( parts, 1 );
            // The output of HashHelper.GetStringHash, not the raw directory path, becomes the
            // mutex name suffix.
            return HashHelper.GetStringHash(HashHelper.GetIdentifierString(parts));
        }
    }
}
