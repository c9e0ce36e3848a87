/*
 * Makes global lock names depend on a directory: the directory is placed before the identifier
 * parts, and the combined string is hashed to hex.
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
            return HashHelper.GetStringHash(HashHelper.GetIdentifierString(directory,identifierParts));
        }
    }
}
