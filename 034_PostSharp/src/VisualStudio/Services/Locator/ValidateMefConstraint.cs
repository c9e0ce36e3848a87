/*
 * Applies to the whole assembly and writes build errors for plain MEF attribute use. It rejects
 * [Import] and [ImportMany] unless they sit on a member or parameter of a type that has [Export].
 * It also rejects [Export] on a type whose exported contract comes from that type's own assembly.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.VisualStudio.Services.Locator
{
    [MulticastAttributeUsage(MulticastTargets.Assembly)]
    public class ValidateMefConstraint : ScalarConstraint
    {
     
        public override void ValidateCode(object target)
        {
            foreach (var import in ReflectionSearch.GetCustomAttributesOfType(typeof(ImportAttribute)).Union(
                ReflectionSearch.GetCustomAttributesOfType(typeof(ImportManyAttribute))))
            {
                Type declaringType;
                // A member target gives its declaring type and a parameter gives its method's
                // declaring type. Any other target kind is skipped.
                switch (import.Target)
                {
                    case MemberInfo member:
                        declaringType = member.DeclaringType;
                        break;
                    case ParameterInfo parameter:
                        declaringType = parameter.Member.DeclaringType;
                        break;
                    default:
                        continue;
                }

                if (!declaringType.IsDefined(typeof(ExportAttribute)))
                {
                    Message.Write(MessageLocation.Of(import.Target), SeverityType.Error, "MY004",
                        "{0}: don't use [Import]. Use [OwnImport], [MefImport] or [VsImport] instead. [Import] can be used only for MEF services in a class that has [Export].", import.Target);
                }
            }

            foreach (var export in ReflectionSearch.GetCustomAttributesOfType(typeof(ExportAttribute)))
            {
                if (export.Target is Type contractType)
                {
                    // With no explicit contract, the type exports itself. Example: [Export] on
                    // class Foo has contract Foo in the same assembly, so MY005 fires.
                    // [Export(typeof(IExternal))] with IExternal from another assembly passes.
                    if ((((ExportAttribute) export.Attribute).ContractType ?? contractType).Assembly == contractType.Assembly)
                    {
                        Message.Write(MessageLocation.Of(export.Target), SeverityType.Error, "MY005",
                            "{0}: cannot use [Export] with our own type. Use [OwnExport].", export.Target);
                    }
                }
            }

            
        }
    }
}
