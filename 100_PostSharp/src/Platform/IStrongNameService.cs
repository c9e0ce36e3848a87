using System.Collections.Generic;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IStrongNameService : ISystemService
    {
        /// <summary>
        /// Gets a value indicating whether the current runtime has the <c>SignFile</c> function to de-facto
        /// sign an assembly file. If this property is <c>false</c> it is necessary to call the <see cref="SignContent"/> method
        /// to create a transient image of what the signed assembly file would look like, pass it to the RPS process, and have
        /// the RPS process call the <see cref="SignFile"/> method.
        /// </summary>
        [System.Reflection.Obfuscation( Exclude = true )]
        bool SupportsSignFile { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        bool SupportsSignContent { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        StrongNameKeyInfo GetKeyInfo( StrongNameKey strongNameKey );

        [System.Reflection.Obfuscation( Exclude = true )]
        void SignFile( string file, long strongNameOffset, StrongNameKey strongNameKey );

        [System.Reflection.Obfuscation( Exclude = true )]
        void SignContent( IEnumerable<ManagedBufferSegment> content, ManagedBufferSegment strongNameSegment, StrongNameKey strongNameKey );
    }
}
