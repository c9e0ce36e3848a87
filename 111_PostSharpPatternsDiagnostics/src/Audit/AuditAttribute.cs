/*
 * Marks code for audit logging by binding the inherited log attribute to the configuration profile
 * named Audit, set in the constructor.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Audit
{
    [Obsolete( "This feature has been moved to the sample PostSharp.Samples.Logging.Audit." )]
    public class AuditAttribute : LogAttributeBase
    {
        public AuditAttribute()
        {
            this.ProfileName = "Audit";
        }
    }
}
