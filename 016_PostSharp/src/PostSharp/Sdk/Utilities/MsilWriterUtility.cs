using System;
using PostSharp.Sdk.CodeModel.Helpers;
using System.IO;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Static class containing methods that can write the MSIL of CLI constructs 
    /// (e.g. type, method)
    /// </summary>
    public static class MsilWriterUtility
    {
        /// <summary>
        /// Determines whether a given CLI construct (e.g. method, type) supports MSIL writing.
        /// </summary>
        /// <param name="declaration"></param>
        /// <returns></returns>
        public static bool CanWriteMsil(object declaration)
        {
            // Only IMsilWritable declarations can be written; check this before calling WriteMsil.
            return declaration is IMsilWritable;
        }
        
        /// <summary>
        /// Writes the MSIL of a given CLI construct (e.g. type, method).
        /// </summary>
        /// <param name="declaration">The CLI construct.</param>
        /// <param name="writer">A <see cref="TextWriter"/> to which MSIL should be written.</param>
        /// <exception cref="System.ArgumentException">The <paramref name="declaration"/> does not support MSIL writing.</exception>
        public static void WriteMsil( object declaration, TextWriter writer )
        {
            // Uses the default language and keeps comments.
            WriteMsil(declaration, writer, MsilWriterLanguage.Default);
        }

        /// <summary>
        /// Writes the MSIL of a given CLI construct (e.g. type, method).
        /// </summary>
        /// <param name="declaration">The CLI construct.</param>
        /// <param name="writer">A <see cref="TextWriter"/> to which MSIL should be written.</param>
        /// <param name="language">Language as which MSIL should be written.</param>
        /// <param name="ignoreComments">Ignore comments and do not write them.</param>
        /// <exception cref="System.ArgumentException">The <paramref name="declaration"/> does not support MSIL writing.</exception>
        public static void WriteMsil(object declaration, TextWriter writer, MsilWriterLanguage language, bool ignoreComments = false)
        {
            // A fresh writer and options are built on each call, so settings never carry over
            // between calls.
            DescriptionWriter msilWriter = new DescriptionWriter(writer);

            msilWriter.Options.BinaryMessages = true;
            msilWriter.Options.MsilLanguage = language;
            msilWriter.Options.IgnoreComments = ignoreComments;

            ((IMsilWritable) declaration).WriteMsil(msilWriter);
        }
    }
}
