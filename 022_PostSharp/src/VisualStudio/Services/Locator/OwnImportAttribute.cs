/*
 * Validates at build time how a field or property imports one of its own services, and resolves
 * that service at run time through OwnServiceRepository.RunTimeInstance. CompileTimeValidate
 * compares the location's kind (AsyncRef or plain, from the base class) with whether the contract
 * implements IAsyncInitializedService or IThreadAffineService. It records thread-affine contracts
 * in two static sets so that mixed usage is caught across locations. Checks that need the complete
 * aspect list are deferred to AspectDiscoveryCompleted callbacks. The async getters also wait for
 * each IAsyncInitializedService to finish initializing before returning it.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// Marker attribute used to import services provided by our own code.
    /// Services can be async-provided or sync-provided.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    public sealed class OwnImportAttribute : ImportBaseAttribute
    {
        /// <summary>
        /// Holds thread-affine contract types imported without AsyncRef. The set is static, so it
        /// is shared by every attribute validated in the same build process, and it is not
        /// serialized.
        /// </summary>
        [PNonSerialized]
        public static HashSet<Type> SyncReferencedContractTypes = new HashSet<Type>();

        /// <summary>
        /// Holds thread-affine contract types imported through AsyncRef, the counterpart of
        /// SyncReferencedContractTypes.
        /// </summary>
        [PNonSerialized]
        public static  HashSet<Type> AsyncReferencedContractTypes = new HashSet<Type>();

        public OwnImportAttribute( Type contractType ) : base(contractType) { }

        public OwnImportAttribute()  { }

        /// <summary>
        /// Used by Serializer.CreateInstance with a null context.
        /// </summary>
        private OwnImportAttribute( PortableFormatterConstructorContext context ) : base( context ) { }

        public override bool CompileTimeValidate( LocationInfo locationInfo )
        {
            // When the base rejects the location, neither static set is updated and no deferred
            // check is registered.
            if ( !base.CompileTimeValidate( locationInfo ) )
            {
                return false;
            }

            var isAsyncInitializedService = typeof( IAsyncInitializedService ).IsAssignableFrom( this.ContractType );
            var isThreadAffineService = typeof(IThreadAffineService).IsAssignableFrom( this.ContractType );

            // This branch handles a location whose type is AsyncRef; the else branch handles a
            // plain reference.
            if ( this.IsAsyncRefLocationType )
            {
                if (isThreadAffineService)
                {
                    // The type is recorded before the conflict check. Whichever of two conflicting
                    // locations is validated second reports the error. For example, an AsyncRef<S>
                    // field validated first adds S here, and a later plain S field then triggers
                    // MY017.
                    AsyncReferencedContractTypes.Add(this.ContractType);
                    // MY016 is written but validation does not return false, so the remaining
                    // checks still run.
                    if (SyncReferencedContractTypes.Contains( this.ContractType ))
                    {
                        Message.Write( locationInfo, SeverityType.Error, "MY016",
                            "{0} is of type AsyncRef<{1}>, but the {1} is referenced elsewhere without AsyncRef. " +
                            "These two approaches cannot be combined for one contract type.",
                            locationInfo, this.ContractType );

                    }
                }

                // An AsyncRef location is only valid when the contract is async-initialized,
                // thread-affine, or both.
                if ( !isAsyncInitializedService && !isThreadAffineService )
                {
                    Message.Write( locationInfo, SeverityType.Error, "MY003",
                        "{0} is of type {1}, but the service does not implement {2} or {3}.",
                        locationInfo, this.ContractType, nameof(IAsyncInitializedService), nameof(IThreadAffineService) );

                    return false;
                }
            }
            else
            {
                if (isThreadAffineService)
                {
                    // Mirrors the async branch: the type is recorded first, then checked against
                    // AsyncReferencedContractTypes.
                    SyncReferencedContractTypes.Add(this.ContractType);
                    if (AsyncReferencedContractTypes.Contains( this.ContractType ))
                    {
                        Message.Write( locationInfo, SeverityType.Error, "MY017",
                            "{0} is not of type AsyncRef<{1}>, but the {1} is referenced elsewhere as AsyncRef<{1}>. " +
                            "These two approaches cannot be combined for one contract type.",
                            locationInfo, this.ContractType );
                    }
                }

                if ( isAsyncInitializedService )
                {
                    // A plain reference to an async-initialized service is allowed only when the
                    // declaring type is itself async-initialized; AddAsyncAutoInitializedLocation
                    // then schedules this location's initialization.
                    if ( !this.IsAsyncInitializedDeclaringType )
                    {
                        Message.Write( locationInfo, SeverityType.Error, "MY004",
                            "{0} must be of type AsyncRef<{1}> because the service implements {2}.",
                            locationInfo, this.ContractType, nameof(IAsyncInitializedService) );
                        return false;
                    }

                    // Create an async initializer for this location when the declaring type is initialized.
                    this.AddAsyncAutoInitializedLocation();
                }
                else if ( isThreadAffineService && !this.IsAsyncInitializedDeclaringType  )
                {
                    // We will need to check the declaring type in staged validation.
                    var repository = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( true );

                    // Adding validators within a validator doesn't work as some internal lists get iterrated 
                    // twice. But we still want to report this error, so we register our own callback on PostSharp api explicitly.
                    repository.AspectDiscoveryCompleted += (sender, args) =>
                    {
                        // Runs after aspect discovery, when the repository knows whether the
                        // declaring type carries ThreadAffineAttribute.
                        if ( !repository.HasAspect( locationInfo.DeclaringType, typeof( ThreadAffineAttribute ) ) )
                        {
                            Message.Write( locationInfo, SeverityType.Error, "MY015",
                                "{0} must be of type AsyncRef<{1}>, because the service implements {2}, and the declaring type is not thread-affine.",
                                locationInfo, this.ContractType, nameof(IThreadAffineService) );
                        }
                    };
                }
            }

            // Because we sometimes inject services in _all instances_ of an execution context, we can't afford
            // to point to a service to a part of the object that will be replaced in another context.
            // We don't know the execution context here but we've check ourselves that everything that can change
            // in an execution context is part of the snapshot (i.e. is [ImmutableObject]). Therefore, if
            // the field or property is [ExplicitlySynchronized] it should be fine.

            var fieldOrProperty = ((MemberInfo) locationInfo.FieldInfo) ?? locationInfo.PropertyInfo;
            // The field is tried first and the property is used only when FieldInfo is null.
            // Members already marked ExplicitlySynchronized need no deferred check.
            if ( !fieldOrProperty.IsDefined( typeof(ExplicitlySynchronizedAttribute) ) )
            {
                var repository = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( true );

                repository.AspectDiscoveryCompleted += (sender, args) =>
                {
                    // Only declaring types that end up with ThreadAwareAttribute produce MY005;
                    // for others the callback does nothing.
                    if ( repository.HasAspect( locationInfo.DeclaringType, typeof( ThreadAwareAttribute ) ) )
                    {
                        Message.Write( locationInfo, SeverityType.Error, "MY005",
                            "{0} must have [ExplicitlySynchronized].", locationInfo );
                    }
                };
            }

            // The method returns true even after MY016, MY017 or a deferred error, because those
            // are reported only through messages.
            return true;
        }

        protected override object GetServiceCore()
        {
            // The synchronous path does not wait for IAsyncInitializedService initialization.
            return OwnServiceRepository.RunTimeInstance.GetService( this.ContractType );
        }

        protected override void GetServicesCore( IList list )
        {
            foreach ( var service in OwnServiceRepository.RunTimeInstance.GetServices( this.ContractType ) )
            {
                list.Add( service );
            }
        }

        protected override async Task<object> GetServiceCoreAsync( CancellationToken cancellationToken )
        {
            // The cancellation token is used only for the initialization wait below, not for the
            // lookup.
            var service = await OwnServiceRepository.RunTimeInstance.GetServiceAsync( this.ContractType );

            if ( service is IAsyncInitializedService serviceWithInitialization )
            {
                await serviceWithInitialization.WhenInitializedAsync( cancellationToken );
            }

            return service;
        }

        protected override async Task GetServicesCoreAsync( IList list, CancellationToken cancellationToken )
        {
            // The repository fills the caller's list. Each async-initialized entry is then awaited
            // in turn, so the task completes only when all of them are initialized.
            await OwnServiceRepository.RunTimeInstance.GetServicesAsync( this.ContractType, list );

            foreach ( var service in list )
            {
                if ( service is IAsyncInitializedService serviceWithInitialization )
                {
                    await serviceWithInitialization.WhenInitializedAsync( cancellationToken );
                }
            }
        }

        /// <summary>
        /// Delegates serialization to the base serializer. CreateInstance builds an empty instance
        /// through the private constructor, and the base DeserializeFields restores its fields.
        /// </summary>
        public class Serializer : ImportBaseAttribute.Serializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                base.SerializeObject( obj, constructorArguments, initializationArguments );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                base.DeserializeFields( obj, initializationArguments );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new OwnImportAttribute( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
