/*
 * Carries the options for converting a log file to JSON: the reference format, which fields to
 * include, and a callback that receives progress as a double.
 */
using PostSharp.Frigate.FileFormat.Model;
using System;

namespace PostSharp.Frigate.FileFormat.Access
{
    public class FrigateToJsonSerializerSettings
    {
        public JsonReferenceFormat ReferenceFormat { get; set; }

        public bool IncludeTime { get; set; }

        public bool IncludeFilePaths { get; set; }

        public bool IncludeStringRecords { get; set; }

        public bool IncludeThreadIds { get; set; }

        public bool IncludeSizes { get; set; }

        public Action<double> ProgressCallback;
    }
}
