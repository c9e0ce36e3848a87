/*
 * Maps an ImportMemberOrder value to an aspect dependency position: AfterIntroductions becomes
 * After, and every other value, including any not named here, becomes Before.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Reflection;

internal static class ImportMemberOrderExtensions
{
    public static PostSharp.Aspects.Dependencies.AspectDependencyPosition ToDependencyPosition( this ImportMemberOrder _this )
    {
        if ( _this != ImportMemberOrder.AfterIntroductions )
        {
            return PostSharp.Aspects.Dependencies.AspectDependencyPosition.Before;
        }

        return PostSharp.Aspects.Dependencies.AspectDependencyPosition.After;
    }
}
