/*
 * Checks a whole assembly at build time and reports errors for misuse of MEF attributes. It walks
 * every [Import] and [ImportMany] usage, finds the class declaring the tagged member or parameter,
 * and reports MY004 unless that class carries [Export]. It then walks every [Export] placed on a
 * type and reports MY005 when the exported contract lives in the same assembly as that type.
 */
using System;
using System.Linq;
using System.Reflection;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Services.Locator
{
    [MulticastAttributeUsage(MulticastTargets.Assembly)]
    public class ValidateMefConstraint : ScalarConstraint
    {
        public override void ValidateCode( object target )
        {
            foreach ( var taggedTarget in ReflectionSearch.GetCustomAttributesOfType( typeof(System.ComponentModel.Composition.ImportAttribute) ).
                Union( ReflectionSearch.GetCustomAttributesOfType( typeof(System.ComponentModel.Composition.ImportManyAttribute) ) ) )
            {
                Type declaringClass;
                // Member targets use their declaring type and parameter targets the declaring type
                // of their method or constructor; any other target kind is skipped.
                switch ( taggedTarget.Target )
                {
                    case MemberInfo memberInfo:
                        declaringClass = memberInfo.DeclaringType;
                        break;

                    case ParameterInfo parameterInfo:
                        declaringClass = parameterInfo.Member.DeclaringType;
                        break;

                    default:
                        continue;
                }

                if ( !declaringClass.IsDefined( typeof(System.ComponentModel.Composition.ExportAttribute) ) )
                {
                    Message.Write( MessageLocation.Of( taggedTarget.Target ), SeverityType.Error, "MY004", "{0}: don't use [Import]. Use [OwnImport], [MefImport] or [VsImport] instead. [Import] can be used only for MEF services in a class that has [Export].", taggedTarget.Target );
                }
            }

            foreach ( var taggedTarget in ReflectionSearch.GetCustomAttributesOfType( typeof(System.ComponentModel.Composition.ExportAttribute) ) )
            {
                if ( taggedTarget.Target is Type exportedType )
                {
                    // With no explicit contract the type itself is the contract, so a bare
                    // [Export] on a type of this assembly always produces MY005; only a contract
                    // type from another assembly passes.
                    var contractType = ((System.ComponentModel.Composition.ExportAttribute) taggedTarget.Attribute).ContractType ?? exportedType;
                    if ( contractType.Assembly == exportedType.Assembly )
                    {
                        Message.Write( MessageLocation.Of( taggedTarget.Target ), SeverityType.Error, "MY005", "{0}: cannot use [Export] with our own type. Use [OwnExport].", taggedTarget.Target );
                    }
                }
            }
        }
    }
}
