using System;
using System.Runtime.Remoting.Lifetime;
using PostSharp.Platform;

namespace PostSharp.Platform.NetFramework
{
    class NetFrameworkSponsorService : ISponsorService
    {
        readonly ClientSponsor sponsor = new ClientSponsor( TimeSpan.FromMinutes( 60f ) );
        
        #region ISponsorService Members

        public void BeginSponsor( MarshalByRefObject obj )
        {
            if ( System.Runtime.Remoting.RemotingServices.IsObjectOutOfAppDomain( obj ) )
            {
                this.sponsor.Register( obj );
            }
        }

        public void EndSponsor( MarshalByRefObject obj )
        {
            try
            {
                if ( System.Runtime.Remoting.RemotingServices.IsObjectOutOfAppDomain( obj ) )
                {
                    this.sponsor.Unregister( obj );
                }
            }
            catch ( System.Runtime.Remoting.RemotingException )
            {
                // Probably MarshalByRef does not point on any object any more.
            }
            catch ( InvalidOperationException )
            {
                // Can be thrown when the AppDomain is exiting. We can ignore this exception.
            }
        }

        #endregion
    }
}
