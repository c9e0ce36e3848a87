/*
 * Describes one advice method of an aspect and builds the concrete generic method reference to
 * call for a given target. GetAdviceMethodSpec first checks each bound advice parameter against
 * the pointcut match. It then infers the advice method's generic arguments from constraints
 * gathered during that binding, falling back to object. Finally it combines them with the aspect
 * type's generic context. A default instance has no method and reports itself inactive, which lets
 * OnMethodBoundaryAdvices and MethodInterceptionAdvices leave unused advice slots unset.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal struct AdviceInstance
    {
        /// <summary>
        /// Optimization flags for the legacy parameter, read only through
        /// LegacyParameterOptimizations so that an inactive advice reads as all bits set.
        /// </summary>
        private readonly long optimizations;

        public GenericMethodReference Method { get; }

        public long LegacyParameterOptimizations
        {
            get
            {
                // -1 has every bit set, so an inactive advice never clears a bit when the flags of
                // several advices are ANDed together, as
                // OnMethodBoundaryAdvices.AnyLacksOptimization does.
                if ( this.Method == null )
                {
                    return -1;
                }
                else
                {
                    return this.optimizations;
                }
            }
        }

        public AdviceInfo AdviceInfo { get; }

        /// <summary>
        /// A default-initialized instance has a null Method, so unassigned advice slots count as
        /// inactive.
        /// </summary>
        public bool IsActive => this.Method != null;

        public bool HasLegacyParameter { get; }

        public AdviceInstance( GenericMethodReference method, long optimizations, AdviceInfo adviceInfo,
                               bool hasLegacyParameter ) : this()
        {
            this.AdviceInfo = adviceInfo;
            this.Method = method;
            this.optimizations = optimizations;
            this.HasLegacyParameter = hasLegacyParameter;
        }

        /// <summary>
        /// Only call this when Method is set, since Method.Method is read unconditionally. Returns
        /// null when the advice does not apply to this target, and throws when generic inference
        /// fails and the match does not allow skipping.
        /// </summary>
        internal GenericMethodReference GetAdviceMethodSpec( AspectWeaverInstance aspectWeaverInstance,
                                                             PointcutMatch pointcutMatch,
                                                             IMethodSignature methodSignature,
                                                             ITypeSignature bindingType = null )
        {
            ModuleDeclaration module = pointcutMatch.TargetDeclaration.Module;

            // Resolve the parameters.
            var def = this.Method.Method;

            ITypeSignature[] genericArgs = null;

            if ( this.AdviceInfo != null && this.AdviceInfo.HasParameter )
            {
                var resolutionContext = new AdviceParameterBindingInstanceContext( aspectWeaverInstance, (MethodDefDeclaration) this.AdviceInfo.TargetElement, pointcutMatch, methodSignature, bindingType );

                foreach ( var parameter in this.AdviceInfo.GetParameters() )
                {
                    if ( parameter != null )
                    {
                        // A parameter that binds only partially or not at all makes the whole
                        // advice inapplicable; the context is passed by ref so whatever a
                        // parameter changes in it is still visible to later parameters and to the
                        // constraint check below.
                        var match = parameter.MatchTargetContext( ref resolutionContext );
                        if ( match != AdviceParameterBindingMatch.Full )
                        {
                            return null;
                        }
                    }
                }


                // A non-null collector means binding produced constraints on the advice method's
                // generic parameters; each one is solved in the order of def.GenericParameters.
                if ( resolutionContext.GenericConstraintCollector != null )
                {
                    // If there is a new set of type parameters, extract it and infer the generic arguments.

                    genericArgs = new ITypeSignature[def.GenericParameters.Count];

                    for ( var index = 0; index < genericArgs.Length; index++ )
                    {
                        if ( !resolutionContext.GenericConstraintCollector.TryResolveConstraint( def.GenericParameters[index], module, out genericArgs[index] ) )
                        {
                            // Skip quietly when the match allows it; otherwise a mismatch here is
                            // treated as an internal error.
                            if ( pointcutMatch.SkipOnInvalidTargetSignature )
                            {
                                return null;
                            }
                            else
                            {
                                throw new AssertionFailedException( "The advice method signature doesn't match the target element." );
                            }
                        }

                        // A parameter that resolved without error but to no type is left
                        // unconstrained by the target, so it is closed on object.
                        if ( genericArgs[index] == null )
                        {
                            genericArgs[index] = module.Cache.GetIntrinsic( IntrinsicType.Object );
                        }
                    }
                }
            }

            // Reached when there are no parameters or no constraints were collected: every generic
            // parameter becomes object, e.g. an advice with two type parameters is instantiated as
            // <object, object>.
            if ( genericArgs == null )
            {
                if ( def.GenericParameters.Count > 0 )
                {
                    genericArgs = new ITypeSignature[def.GenericParameters.Count];

                    for ( var index = 0; index < genericArgs.Length; index++ )
                    {
                        genericArgs[index] = module.Cache.GetIntrinsic( IntrinsicType.Object );
                    }
                }
                else
                {
                    genericArgs = EmptyArray<ITypeSignature>.GetInstance();
                }
            }

            // The aspect type's generic context, translated into the target module, supplies the
            // type arguments and genericArgs the method arguments; the advice method's own
            // GenericMap, also translated, is then applied over that combined map.
            var map = aspectWeaverInstance.AspectType.GetGenericContext();
            var baseToPrimaryMap = map.Translate( module );
            var methodDef = this.Method.Method;
            map = this.Method.GenericMap;
            map = map.Translate( module );
            return new GenericMethodReference( methodDef, map.Apply( new GenericMap( module, baseToPrimaryMap, genericArgs ) ) );
        }
    }
}
