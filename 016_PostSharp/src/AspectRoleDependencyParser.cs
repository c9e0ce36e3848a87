/*
 * Turns an AspectRoleDependencyAttribute into a condition on an aspect role, or reports an error
 * when the attribute gives no role.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.User.Metrics;

sealed class AspectRoleDependencyParser : AspectDependencyAttributeParser
{
    #region Methods

    public sealed override Type GetAttributeType()
    {
        return typeof(PostSharp.Aspects.Dependencies.AspectRoleDependencyAttribute);
    }

    protected sealed override AspectDependencyCondition ParseCondition( PostSharp.Aspects.Dependencies.AspectDependencyAttribute attributeInstance, ModuleDeclaration module )
    {
        UsedFeatures.Set.AddIfAbsent("AspectRoleDependency");

        string role = ((PostSharp.Aspects.Dependencies.AspectRoleDependencyAttribute)attributeInstance).Role;
        // A null or empty role is reported as error LA0148 with no source location, and null is
        // returned in place of a condition.
        if ( string.IsNullOrEmpty(role))
        {
            SdkMessages.Messages.Write( MessageLocation.Unknown, SeverityType.Error, "LA0148" );
            return null;
        }
        else
        {
            // Surrounding whitespace is trimmed, so " Tracing " is stored as "Tracing". A role
            // made only of spaces passes the check above and ends up as an empty string.
            return new AspectRoleDependencyCondition(role.Trim());
        }
    }

    #endregion
}
