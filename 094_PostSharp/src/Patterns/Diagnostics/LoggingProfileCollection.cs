/*
 * Keyed collection of profiles indexed by their Name, compared case-insensitively; adding a second
 * profile with the same name throws.
 */
using System;
using System.Collections.ObjectModel;

namespace PostSharp.Patterns.Diagnostics
{
    public sealed class LoggingProfileCollection : KeyedCollection<string, LoggingProfile>
    {
        public LoggingProfileCollection() : base( StringComparer.OrdinalIgnoreCase )
        {
        }

        protected override string GetKeyForItem( LoggingProfile item )
        {
            return item.Name;
        }
    }
}
