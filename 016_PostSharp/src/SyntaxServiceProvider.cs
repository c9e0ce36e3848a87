/*
 * Hands out one lazily created SyntaxService, built on the project's domain, both as
 * ISyntaxReflectionService and as ISyntaxService. Only the ISyntaxReflectionService path checks
 * the license, and it yields nothing when that check fails.
 */
using System.Collections;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection.Syntax;
using PostSharp.Sdk.CodeModel.Syntax;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;

internal sealed class SyntaxServiceProvider : Task, IServiceProvider<ISyntaxReflectionService>, IServiceProvider<ISyntaxService>
{
    SyntaxService syntaxService;
    bool licenseChecked;

    public IEnumerable<ISyntaxReflectionService> GetServices()
    {
        // The flag is set only after a check passes, so a failed check runs again on the next
        // enumeration.
        if ( !this.licenseChecked )
        {
            if ( !LicenseManager.CheckRequirementAndReportErrors( SeverityType.Error, LicenseRequirement.SyntaxService ) )
                yield break;

            this.licenseChecked = true;
        }


        if ( syntaxService == null )
            syntaxService = new SyntaxService( Project.Domain );

        yield return syntaxService;
    }

    IEnumerable<ISyntaxService> IServiceProvider<ISyntaxService>.GetServices()
    {
        if ( syntaxService == null )
            syntaxService = new SyntaxService( Project.Domain );

        yield return syntaxService;
    }
}
