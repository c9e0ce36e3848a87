/*
 * Holds a fixed, read-only list of lazily resolved framework descriptors and checks whether a
 * given framework is in it by comparing identifier and version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

internal sealed class FrameworkDescriptorList : ReadOnlyCollection<Lazy<FrameworkDescriptor>>
{
    public FrameworkDescriptorList( IEnumerable<Lazy<FrameworkDescriptor>> compatibleFrameworkVersions )
        : base( compatibleFrameworkVersions.ToList() )
    {
    }

    public bool ContainsFramework( FrameworkDescriptor targetFramework )
    {
        foreach ( Lazy<FrameworkDescriptor> item in this )
        {
            // Profile is not compared, and reading Value resolves each lazy item as the loop
            // reaches it.
            if ( item.Value.GetFrameworkName().Identifier == targetFramework.GetFrameworkName().Identifier &&
                 item.Value.GetFrameworkName().Version == targetFramework.GetFrameworkName().Version )
            {
                return true;
            }
        }

        return false;
    }
}
