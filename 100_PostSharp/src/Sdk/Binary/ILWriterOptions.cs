/*
 * Groups mutable option switches and a language choice, some public and some internal to the
 * assembly; only ReleaseBodyAfterWrite starts as true.
 */
using System.Runtime.CompilerServices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Serialization;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary
{
    internal sealed class ILWriterOptions
    {
        /// <summary>
        /// Internal, so only code in this assembly can read or set it; the three In flags start
        /// false.
        /// </summary>
        internal bool InMethodDefinition { get; set; }

        internal bool InMethodBody { get; set; }

        internal bool InForwardDeclaration { get; set; }

        public bool VerboseCustomAttributes { get; set; }

        public bool ReleaseBodyAfterWrite
        {
            get => this.releaseBodyAfterWrite;
            set => this.releaseBodyAfterWrite = value;
        }

        /// <summary>
        /// Starts true, so this option is on unless a caller sets it false.
        /// </summary>
        private bool releaseBodyAfterWrite              = true;

        // Specifies the language to write.
        public MsilWriterLanguage Language { get; set; }

        public bool IgnoreComments { get; set; }
    }
}
