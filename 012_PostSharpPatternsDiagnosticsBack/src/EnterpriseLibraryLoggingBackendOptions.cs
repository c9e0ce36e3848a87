/*
 * Holds customization options for the Enterprise Library logging backend.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.EnterpriseLibrary
{
    public class EnterpriseLibraryLoggingBackendOptions : TextLoggingBackendOptions
    {
        public EnterpriseLibraryLoggingBackendOptions()
        {
        }

        /// <summary>
        /// Defaults to the source's own GetCategories; each source's constructor calls it once.
        /// </summary>
        public Func<EnterpriseLibraryLoggingTypeSource, IEnumerable<string>> GetCategories { get; set; } = typeSource => typeSource.GetCategories();
    }
}
