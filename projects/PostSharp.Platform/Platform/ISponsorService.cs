using System;

namespace PostSharp.Platform
{
    /// <summary>
    /// Keeps objects that are marshalled to another application domain alive while they are in use.
    /// </summary>
    public interface ISponsorService : ISystemService
    {
        void BeginSponsor( MarshalByRefObject obj );

        void EndSponsor( MarshalByRefObject obj );
    }
}
