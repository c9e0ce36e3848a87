/*
 * Sponsor service that does nothing: BeginSponsor and EndSponsor accept any object, including
 * null, and return without keeping any lease alive.
 */
using System;

// ReSharper disable UseNameofExpression
// ReSharper disable CSharpWarnings::CS1591

namespace PostSharp.Platform.Neutral
{
    class NullSponsorService : ISponsorService
    {
        #region ISponsorService Members

        public void BeginSponsor( MarshalByRefObject obj )
        {   
        }

        public void EndSponsor( MarshalByRefObject obj )
        {
            
        }

        #endregion
    }
}
