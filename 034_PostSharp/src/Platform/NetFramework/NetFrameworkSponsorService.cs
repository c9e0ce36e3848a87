/*
 * Keeps remoting objects that live in another application domain alive by registering them with
 * one shared lifetime sponsor, which renews their leases for 60 minutes at a time; objects in the
 * current domain are left alone.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using PostSharp.Platform.Neutral;

namespace PostSharp.Platform.NetFramework
{
    internal class NetFrameworkSponsorService : ISponsorService
    {
        private readonly ClientSponsor sponsor = new ClientSponsor( TimeSpan.FromMinutes( 60 ) );

        public void BeginSponsor(MarshalByRefObject obj)
        {
            if (RemotingServices.IsObjectOutOfAppDomain(obj))
            {
                this.sponsor.Register(obj);
            }
        }

        public void EndSponsor(MarshalByRefObject obj)
        {
            // Unregistering is best effort: remoting and invalid-operation failures are swallowed,
            // so ending sponsorship never throws either of them.
            try
            {
                if (RemotingServices.IsObjectOutOfAppDomain(obj))
                {
                    sponsor.Unregister(obj);
                }
            }
            catch (RemotingException )
            {
            }
            catch (InvalidOperationException )
            {
            }
        }
    }
}
