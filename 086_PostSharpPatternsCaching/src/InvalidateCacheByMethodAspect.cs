/*
 * Method interception that invalidates cached items depending on an object taken from a call. On
 * the first call the aspect resolves its profile and lets the configuration apply it; with the
 * profile disabled it only proceeds. Otherwise the dependency object, chosen by dependencyKind, is
 * invalidated either before the method runs or after it returns, as BeforeInvocation selects.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Configuration;
using PostSharp.Serialization;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.Helpers;

namespace PostSharp.Patterns.Caching
{
    [PSerializable]
    public sealed class InvalidateCacheByMethodAspect : MethodInterceptionAspect
    {
        public enum DependencyKind
        {
            Parameter,
            ReturnedValue,
            CurrentInstance,
        };

        private CacheInvalidationConfiguration configuration;
        private CacheProfileConfiguration profile;
        private DependencyKind dependencyKind;
        /// <summary>
        /// Index into the call's arguments, used only by DependencyKind.Parameter; the default of
        /// -1 names no argument, so that kind needs an explicit index.
        /// </summary>
        private int parameterIndex;

        public InvalidateCacheByMethodAspect( CacheInvalidationConfiguration configuration, DependencyKind dependencyKind, int parameterIndex = -1 )
        {
            this.configuration = configuration;
            this.dependencyKind = dependencyKind;
            this.parameterIndex = parameterIndex;
        }

        /// <summary>
        /// A null parameter or returned value throws unless IgnoreNullDependency is true, in which
        /// case nothing is invalidated; for CurrentInstance a null instance, as in a static method,
        /// skips invalidation without any such check.
        /// </summary>
        private void Invalidate( MethodInterceptionArgs args, object returnedValue = null )
        {
            object dependency;

            switch ( this.dependencyKind )
            {
                case DependencyKind.Parameter:
                    dependency = args.Arguments[this.parameterIndex];

                    if ( dependency == null )
                    {
                        if ( !this.configuration.IgnoreNullDependency.Value )
                            throw new ArgumentNullException( args.Method.GetParameters()[this.parameterIndex].Name );
                        else
                            return;
                    }
                    break;

                case DependencyKind.ReturnedValue:
                    dependency = returnedValue;

                    if ( dependency == null )
                    {
                        if ( !this.configuration.IgnoreNullDependency.Value )
                            throw new InvalidOperationException( "The method invalidating the cache by its return value has returned null." );
                        else
                            return;
                    }

                    break;

                case DependencyKind.CurrentInstance:
                    dependency = args.Instance;
                    break;

                default:
                    throw new Exception( "The dependency kind '" + this.dependencyKind + "' is unknown." );
            }

            if ( dependency != null )
                CacheController.InvalidateObjectDependency(dependency);
        }

        public override void OnInvoke( MethodInterceptionArgs args )
        {
            // Resolved once and kept in the field for later calls.
            if ( profile == null )
                this.profile = CacheHelper.GetProfileAndApplyIt( this.configuration );

            if ( !this.profile.Enabled )
            {
                args.Proceed();
                return;
            }
            
            if ( this.configuration.BeforeInvocation )
            {
                this.Invalidate( args );
                // Invoke returns the result, so it must be copied into ReturnValue by hand, unlike
                // Proceed above.
                args.ReturnValue = args.Invoke( args.Arguments );
            }
            else
            {
                // If the method throws, Invalidate is never reached and the cached items stay.
                object returnedValue = args.Invoke( args.Arguments );
                this.Invalidate( args, returnedValue );
                args.ReturnValue = returnedValue;
            }
        }
    }
}
