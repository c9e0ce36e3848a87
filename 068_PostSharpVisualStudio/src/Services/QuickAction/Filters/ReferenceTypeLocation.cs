/*
 * Filter that matches variables, properties and parameters whose declared type is a reference
 * type. Every other kind of element is rejected.
 */
using System;
using System.ComponentModel.Composition;
using EnvDTE;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    internal class ReferenceTypeLocation : IQuickActionFilter
    {
        public void Initialize( ICompositionService compositionService ) {}

        public bool Matches( QuickActionContext context )
        {
            // Each case casts to the EnvDTE80 interface for its kind so that it can read Type.
            switch ( context.CodeElement.Kind )
            {
                case vsCMElement.vsCMElementVariable:
                    return ( (EnvDTE80.CodeVariable2) context.CodeElement ).Type.IsReferenceType();

                case vsCMElement.vsCMElementProperty:
                    return ( (EnvDTE80.CodeProperty2) context.CodeElement ).Type.IsReferenceType();

                case vsCMElement.vsCMElementParameter:
                    return ( (EnvDTE80.CodeParameter2) context.CodeElement ).Type.IsReferenceType();

                // Methods, classes and any other element kinds never match.
                default:
                    return false;
            }
        }
    }
}
