using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    public static class MethodExtensions
    {
        public static OpCodeNumber GetCallOpCode(this IMethod method)
        {
            // Callvirt only when the target can really be overridden: virtual, not sealed, and on
            // a type that is not sealed. Every other case gets a direct call.
            if (method.IsVirtual && (!method.IsSealed) && !method.DeclaringType.IsSealed)
            {
                return OpCodeNumber.Callvirt;
            }
            else
            {
                return OpCodeNumber.Call;
            }
        }

        /// <summary>
        /// For a non-generic declaring type this yields at most one method. For a generic interface
        /// it yields one per matching instance in typeDef's recursive interface list, so
        /// implementing the interface twice with different type arguments can yield two.
        /// </summary>
        public static IEnumerable<GenericMethodReference> FindGenericInterfaceOverride(
            this MethodDefDeclaration method,
            TypeDefDeclaration typeDef,
            bool inherit)
        {
            if (!method.DeclaringType.IsGenericDefinition)
            {
                GenericMethodReference foundMethod = method.FindOverride(typeDef, inherit);
                if (foundMethod != null)
                {
                    yield return foundMethod;
                }
            }
            else
            {
                foreach (ITypeSignature @interface in typeDef.GetInterfacesRecursive())
                {
                    // we have to exactly match the declaringtype because this next loop 
                    // just substitutes the generic parameters of the interface 
                    // with those of the declaring type.
                    if (@interface.GetTypeDefinition().MatchesReference(method.DeclaringType))
                    {
                        // Because the declaring type is a generic definition, a matching interface
                        // here is cast to a type specification, and the method is looked up on
                        // that instance.
                        MethodRefDeclaration declaration = (MethodRefDeclaration)
                            ((TypeSpecDeclaration)@interface).MethodRefs.GetMethod(method.Name, method, BindingOptions.Default);
                        GenericMethodReference foundMethod = declaration.FindOverride(typeDef, inherit);
                        if (foundMethod != null)
                        {
                            yield return foundMethod;
                        }
                    }
                }
            }
        }

        public static GenericMethodReference FindOverride(
            this IMethod method,
            TypeDefDeclaration typeDef,
            bool inherit = true)
        {
            ModuleDeclaration module = method.Module;
            TypeDefDeclaration overridingTypeDef = typeDef;
            // For interface methods, explicit interface implementations are checked at each level
            // before falling back to name and signature matching.
            bool interfaceOverride = method.DeclaringType.IsInterface();
            // This starts as typeDef's own generic context and is composed with each generic base
            // instantiation on the way up. The returned reference is therefore always expressed in
            // terms of typeDef.
            GenericMap genericMap = typeDef.GetGenericContext(GenericContextOptions.None);
            IMethodSignature methodSignature = method.MapGenericArguments(
                method.GetGenericContext(GenericContextOptions.None));

            do
            {
                // if the method is declared by an interface, we first have to check whether there is an override
                // among the methods that implement interfaces.
                if (interfaceOverride)
                {
                    foreach (MethodDefDeclaration overridingMethod in overridingTypeDef.Methods)
                    {
                        // we don't select the accessor, even if it would be faster, because the 
                        // [MethodUsage] attribute applies only to the ReferenceImplementation methods,
                        // at least because it we always have to match the interface and not the original type in this case.
                        foreach (MethodImplementationDeclaration interfaceImplementation in
                            overridingMethod.InterfaceImplementations)
                        {
                            if (method.DefinitionMatchesReference(interfaceImplementation.ImplementedMethod, BindingOptions.Default))
                            {
                                return new GenericMethodReference(overridingMethod, genericMap);
                            }
                        }
                    }
                }

                // we don't distinguish virtual and non-virtual methods here. We just select methods down the
                // class hierarchy until we fond an appropriate match.
                foreach (MethodDefDeclaration overridingMethod in overridingTypeDef.Methods.GetByName(method.Name))
                {
                    // The parameter count is a cheap filter applied before a full signature is
                    // built and translated.
                    if (overridingMethod.Parameters.Count == method.ParameterCount)
                    {
                        // The signature is translated into the module of the method being searched
                        // for, so both signatures are compared in the same module.
                        IMethodSignature overridingMethodSignature = new MethodSignature(overridingMethod)
                                           .Translate(module);

                        if (overridingMethodSignature.DefinitionMatchesReference(methodSignature, BindingOptions.Default))
                        {
                            return new GenericMethodReference(overridingMethod, genericMap);
                        }
                    }
                }

                // Nothing matched at this level. The search stops here when inheritance is off or
                // the root of the hierarchy is reached.
                if (!inherit || overridingTypeDef.BaseType == null)
                {
                    return null;
                }

                if (overridingTypeDef.BaseType.GetNakedType(TypeNakingOptions.None) is
                    GenericTypeInstanceTypeSignature genericInst)
                {
                    GenericMap baseGenericMap = genericInst.GetGenericContext(GenericContextOptions.None);
                    baseGenericMap = baseGenericMap.Translate(module);
                    genericMap = baseGenericMap.Apply(genericMap);
                }

                // The loop ends only through a return.
                overridingTypeDef = overridingTypeDef.BaseType.GetTypeDefinition();
            } while (true);
        }
    }
}
