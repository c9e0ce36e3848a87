/*
 * Sponsor service whose begin and end calls do nothing, so the objects passed to it get no lease
 * renewal.
 */
using System;

namespace PostSharp.Platform.Neutral
{
    internal class NullSponsorService : ISponsorService {

        public void BeginSponsor(MarshalByRefObject obj)
        {
        }

        public void EndSponsor(MarshalByRefObject obj)
        {
        }

    }
}
