using System;

internal static class VersionExtensions
{
    public static bool IsEmpty(this Version self)
    {
        // A two-part 0.0 version has Build and Revision of -1, so it does not count as empty.
        return self == null || (self.Major == 0 && self.Minor == 0 && self.Build == 0 && self.Revision == 0);
    }

    public static Version NullIfEmpty(this Version self)
    {
        if (self.IsEmpty())
            return null;

        return self;
    }
}
