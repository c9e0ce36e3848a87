/*
 * Plain bag of writer settings with no logic; callers set properties after construction, and unset
 * flags read false.
 */
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary
{
    internal sealed class MsilWriterOptions
    {
        internal bool EmitDebugSymbols { get; set; }

        internal bool OptimizeIl { get; set; }

        public ILWriterCompatibility WriterCompatibility { get; set; }

        internal bool VerifyOutput { get; set; }

        public bool PreserveMetadata { get; set; }

        public bool EmitLineNumbers { get; set; }

        /// <summary>
        /// The only option on by default, so callers must turn it off explicitly.
        /// </summary>
        public bool CheckSignatures { get; set; } = true;

        public MsilWriterLanguage OutputLanguage { get; set; }

        public bool GenerateComments { get; set; }
    }
}
