/*
 * Aspect for properties that fills each property with services resolved by a subclass on the first
 * read. At build time, CompileTimeValidate checks the property's shape and classifies it as a
 * singleton or a collection, and as plain or AsyncRef. It also derives InterfaceType and
 * ContractType. The Serializer carries these results to run time, where RuntimeInitialize records
 * the target location. The four pointcut methods route each property to exactly one getter advice.
 * That advice takes the value from a process-wide cache or creates it through GetService,
 * GetServices or their asynchronous forms, all built on the subclass's abstract Core methods.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

// ReSharper disable CoVariantArrayConversion

namespace PostSharp.VisualStudio.Services.Locator
{
    /// <summary>
    /// The aspect is ordered after aspects in the threading role, can only target properties, and
    /// is persisted by the nested Serializer.
    /// </summary>
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.Threading )]
    [AttributeUsage( AttributeTargets.Property )]
    [Serializer( typeof (Serializer) )]
    public abstract class ImportBaseAttribute : LocationLevelAspect
    {
        /// <summary>
        /// Shared by every import aspect of every subclass and keyed only by the property type: T,
        /// IReadOnlyList&lt;T&gt;, AsyncRef&lt;T&gt; or AsyncRef&lt;IReadOnlyList&lt;T&gt;&gt;.
        /// Every import of the same type therefore gets the first value cached for that type,
        /// whatever its ContractType or IsOptional.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, object> services =
            new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Set during build-time validation by AddAsyncAutoInitializedLocation and persisted by the
        /// serializer. RuntimeInitialize reads it to decide on registration with
        /// AsyncInitializedObject.
        /// </summary>
        private bool autoInitialize;

        /// <summary>
        /// Subclasses supply these lookups. The collection forms append the services they find to
        /// the list passed in. A null single result is treated by GetService and GetServiceAsync as
        /// not found.
        /// </summary>
        protected abstract Task<object> GetServiceCoreAsync();

        protected abstract Task GetServicesCoreAsync( IList list );

        protected abstract object GetServiceCore();

        protected abstract void GetServicesCore( IList list );

        /// <summary>
        /// These four values are computed by CompileTimeValidate at build time and restored by the
        /// serializer. Nothing recomputes them at run time.
        /// </summary>
        protected bool IsAsyncRefLocationType { get; private set; }

        protected bool IsCollection { get; private set; }

        protected Type InterfaceType { get; private set; }

        protected bool IsAsyncInitializedDeclaringType { get; private set; }

        /// <summary>
        /// Not serialized. It is assigned in RuntimeInitialize and read by the not-found messages
        /// and by AssignServiceAsync, so it is null before that.
        /// </summary>
        [field: PNonSerialized]
        public LocationInfo TargetLocation { get; private set; }

        /// <summary>
        /// When no contract type is passed to the constructor, CompileTimeValidate sets it to
        /// InterfaceType.
        /// </summary>
        public Type ContractType { get; private set; }

        // If set to true, don't fail if the service cannot be found.
        public bool IsOptional { get; set; }

        protected ImportBaseAttribute( Type contractType )
        {
            this.ContractType = contractType;
        }

        protected ImportBaseAttribute()
        {
        }

        /// <summary>
        /// Only sets a flag. The registration itself happens later in RuntimeInitialize, after the
        /// flag has been deserialized.
        /// </summary>
        protected void AddAsyncAutoInitializedLocation()
        {
            this.autoInitialize = true;
        }

        /// <summary>
        /// Records the location for the error messages and for AssignServiceAsync. Only aspects
        /// flagged during validation are registered with AsyncInitializedObject.
        /// </summary>
        public override void RuntimeInitialize( LocationInfo locationInfo )
        {
            this.TargetLocation = locationInfo;

            if ( this.autoInitialize )
            {
                AsyncInitializedObject.AddAutoInitializeLocation( this );
            }
        }

        /// <summary>
        /// Checks run in order; the first failure writes one error and returns false. The
        /// classification fields are set only after the structural checks pass, and each later step
        /// reads the earlier ones. Example: for AsyncRef&lt;IReadOnlyList&lt;IFoo&gt;&gt;,
        /// IsAsyncRefLocationType becomes true, InterfaceType becomes IReadOnlyList&lt;IFoo&gt;,
        /// then IsCollection becomes true with InterfaceType IFoo, and ContractType becomes IFoo
        /// when none was given.
        /// </summary>
        public override bool CompileTimeValidate( LocationInfo locationInfo )
        {
            if ( !base.CompileTimeValidate( locationInfo ) )
            {
                return false;
            }

            PropertyInfo propertyInfo = locationInfo.PropertyInfo;

            // The advices read and write the backing value through the binding, so both accessors
            // must exist.
            if ( propertyInfo.GetMethod == null || propertyInfo.SetMethod == null )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY008",
                               "{0} must have a getter and a setter.", locationInfo );

                return false;
            }

            if ( !propertyInfo.SetMethod.IsPrivate )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY009",
                               "The setter of {0} must not be private.", locationInfo );

                return false;
            }

            // Lazy<T> and arrays are refused. A collection must be declared as IReadOnlyList<T> to
            // be recognised further down.
            if ( locationInfo.LocationType.IsConstructedGenericType && locationInfo.LocationType.GetGenericTypeDefinition() == typeof (Lazy<>) )
            {
                Message.Write
                    ( locationInfo, SeverityType.Error, "MY001", "{0} cannot be of type Lazy.",
                      locationInfo );

                return false;
            }

            if ( locationInfo.LocationType.IsArray )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY002",
                               "{0} cannot be of type Array. Use IReadOnlyList<>.", locationInfo );

                return false;
            }

            // Declaring types marked PSerializable or serializable are refused, so an import never
            // sits inside serialized state.
            if ( locationInfo.DeclaringType.IsDefined( typeof (PSerializableAttribute) ) ||
                 locationInfo.DeclaringType.IsSerializable )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY010",
                               "{0}: cannot have an import in a serialized type.", locationInfo );

                return false;
            }

            // Whether the declaring type derives from AsyncInitializedObject is recorded here. It
            // also decides, in AsyncImportAttribute, whether a plain property is allowed.
            this.IsAsyncInitializedDeclaringType = typeof (AsyncInitializedObject).IsAssignableFrom( locationInfo.DeclaringType );

            this.IsAsyncRefLocationType =
                locationInfo.LocationType.IsConstructedGenericType &&
                locationInfo.LocationType.GetGenericTypeDefinition() == typeof (AsyncRef<>);

            // For an AsyncInitializedObject type, imports are plain properties flagged for
            // auto-initialization, so the AsyncRef wrapper is refused there.
            if ( this.IsAsyncInitializedDeclaringType && this.IsAsyncRefLocationType )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY013",
                               "{0}: should not be of type AsyncRef because the declaring type derives from AsyncInitializedObject.",
                               locationInfo );

                return false;
            }

            // The AsyncRef wrapper is peeled off first, so the steps below see the wrapped type.
            if ( this.IsAsyncRefLocationType )
            {
                this.InterfaceType = locationInfo.LocationType.GetGenericArguments()[0];
            }
            else
            {
                this.InterfaceType = locationInfo.LocationType;
            }

            // This test runs after the AsyncRef unwrapping but before the IReadOnlyList
            // unwrapping. It therefore checks the wrapped or declared type, not a list's element
            // type.
            if ( this.InterfaceType.IsValueType )
            {
                Message.Write( locationInfo, SeverityType.Error, "MY007",
                               "{0} cannot be of a value type.", locationInfo );

                return false;
            }

            // IReadOnlyList<T> marks a collection import. InterfaceType becomes the element type,
            // and the collection advices fill a list with every match.
            if ( this.InterfaceType.IsConstructedGenericType &&
                 this.InterfaceType.GetGenericTypeDefinition() == typeof (IReadOnlyList<>) )
            {
                this.IsCollection = true;
                this.InterfaceType = this.InterfaceType.GetGenericArguments()[0];
            }

            // An explicit contract type from the constructor is kept; otherwise the service is
            // looked up by the property's own element or interface type.
            if ( this.ContractType == null )
            {
                this.ContractType = this.InterfaceType;
            }

            return true;
        }

        /// <summary>
        /// Each of the four pointcut methods yields the target for one combination of
        /// IsAsyncRefLocationType and IsCollection. Sync singleton goes to OnGetValue, async
        /// singleton to OnGetAsyncValue, sync collection to OnGetCollectionValue, and async
        /// collection to OnGetAsyncCollectionValue. The combinations are exhaustive and exclusive,
        /// so every validated property gets exactly one getter advice.
        /// </summary>
        private IEnumerable<LocationInfo> GetSyncSingletonLocation( LocationInfo target )
        {
            if ( !this.IsAsyncRefLocationType && !this.IsCollection )
            {
                yield return target;
            }
        }

        private IEnumerable<LocationInfo> GetSyncCollectionLocation( LocationInfo target )
        {
            if ( !this.IsAsyncRefLocationType && this.IsCollection )
            {
                yield return target;
            }
        }

        private IEnumerable<LocationInfo> GetAsyncSingletonLocation( LocationInfo target )
        {
            if ( this.IsAsyncRefLocationType && !this.IsCollection )
            {
                yield return target;
            }
        }

        private IEnumerable<LocationInfo> GetAsyncCollectionLocation( LocationInfo target )
        {
            if ( this.IsAsyncRefLocationType && this.IsCollection )
            {
                yield return target;
            }
        }

        /// <summary>
        /// The optimization flags declare that the advice needs none of the location metadata or
        /// event arguments, only the instance, the binding and the value.
        /// </summary>
        [OnLocationGetValueAdvice]
        [MethodPointcut( "GetSyncSingletonLocation" )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
        [LocationInterceptionAdviceOptimization( LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                                 LocationInterceptionAdviceOptimizations.IgnoreEventArgs )]
        public void OnGetValue<T>( [This] object instance, [Binding] ILocationBinding<T> locationBinding, [LocationValue] out T value ) where T : class
        {
            // Reads the backing value through the binding. A non-null value means the property was
            // already filled or set, and it is returned unchanged.
            value = locationBinding.GetValue( ref instance, Arguments.Empty );

            if ( value == null )
            {
                // A cache hit returns without creating the factory delegate. GetOrAdd may run the
                // factory more than once when several threads read at the same time, but it stores
                // one result and returns that result to all callers.
                if ( services.TryGetValue( typeof (T), out object service ) )
                {
                    value = (T) service;
                }
                else
                {
                    // If GetService throws, nothing is cached and the next read retries. An
                    // optional miss caches null, so later reads find the null entry and do not
                    // look the service up again.
                    value = (T) services.GetOrAdd(
                        typeof (T),
                        t => this.GetService<T>() );
                }

                // Writing the value back to the instance lets later reads return at the first
                // check, without touching the cache.
                locationBinding.SetValue( ref instance, Arguments.Empty, value );
            }
        }

        [OnLocationGetValueAdvice]
        [MethodPointcut( "GetAsyncSingletonLocation" )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
        [LocationInterceptionAdviceOptimization( LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                                 LocationInterceptionAdviceOptimizations.IgnoreEventArgs )]
        public void OnGetAsyncValue<T>( [This] object instance, [Binding] ILocationBinding<AsyncRef<T>> locationBinding, [LocationValue] out AsyncRef<T> value ) where T : class
        {
            value = locationBinding.GetValue( ref instance, Arguments.Empty );

            if ( value.IsNull )
            {
                // The AsyncRef type is a separate key from the plain T, so synchronous and
                // asynchronous imports of one service keep separate cache entries.
                var cacheKey = typeof (AsyncRef<T>);

                if ( services.TryGetValue( cacheKey, out object service ) )
                {
                    value = (AsyncRef<T>) service;
                }
                else
                {
                    // The lookup task starts when the factory runs. A faulted task stays cached
                    // inside the AsyncRef and is handed to every later reader. Tasks started by a
                    // losing concurrent factory call are discarded.
                    value = (AsyncRef<T>) services.GetOrAdd(
                        cacheKey,
                        t => new AsyncRef<T>( this.GetServiceAsync<T>(), this.IsAsyncInitializedDeclaringType ) );
                }

                locationBinding.SetValue( ref instance, Arguments.Empty, value );
            }
        }

        [OnLocationGetValueAdvice]
        [MethodPointcut( "GetSyncCollectionLocation" )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
        [LocationInterceptionAdviceOptimization( LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                                 LocationInterceptionAdviceOptimizations.IgnoreEventArgs )]
        public void OnGetCollectionValue<T>( [This] object instance, [Binding] ILocationBinding<IReadOnlyList<T>> locationBinding, [LocationValue] out IReadOnlyList<T> value ) where T : class
        {
            // Same pattern as OnGetValue, with the list type as the cache key.
            value = locationBinding.GetValue( ref instance, Arguments.Empty );

            if ( value == null )
            {
                var cacheKey = typeof (IReadOnlyList<T>);

                if ( services.TryGetValue( cacheKey, out object service ) )
                {
                    value = (IReadOnlyList<T>) service;
                }
                else
                {
                    // GetServices builds the list synchronously. An empty list is cached and
                    // written back like any other result, so a later registration is not seen.
                    value = (IReadOnlyList<T>) services.GetOrAdd(
                        cacheKey,
                        t => this.GetServices<T>() );
                }

                locationBinding.SetValue( ref instance, Arguments.Empty, value );
            }
        }

        [OnLocationGetValueAdvice]
        [MethodPointcut( "GetAsyncCollectionLocation" )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
        [LocationInterceptionAdviceOptimization( LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                                                 LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                                 LocationInterceptionAdviceOptimizations.IgnoreEventArgs )]
        public void OnGetAsyncCollectionValue<T>( [This] object instance, [Binding] ILocationBinding<AsyncRef<IReadOnlyList<T>>> locationBinding, [LocationValue] out AsyncRef<IReadOnlyList<T>> value ) where T : class
        {
            value = locationBinding.GetValue( ref instance, Arguments.Empty );

            if ( value.IsNull )
            {
                // This key differs from the synchronous list key, so both forms of the same
                // collection are cached independently.
                var cacheKey = typeof (AsyncRef<IReadOnlyList<T>>);

                if ( services.TryGetValue( cacheKey, out object service ) )
                {
                    value = (AsyncRef<IReadOnlyList<T>>) service;
                }
                else
                {
                    value = (AsyncRef<IReadOnlyList<T>>) services.GetOrAdd(
                        cacheKey,
                        t => new AsyncRef<IReadOnlyList<T>>( this.GetServicesAsync<T>(), this.IsAsyncInitializedDeclaringType ) );
                }

                // The AsyncRef is written back even while its task is still pending; readers await
                // or test it afterwards.
                locationBinding.SetValue( ref instance, Arguments.Empty, value );
            }
        }

        /// <summary>
        /// Runs the synchronous lookup. Null means not found, which throws unless IsOptional is
        /// set. The message reads TargetLocation, which RuntimeInitialize assigns.
        /// </summary>
        private T GetService<T>() where T : class
        {
            T service = (T) this.GetServiceCore();

            if ( service == null && !this.IsOptional )
            {
                throw new ServiceNotFoundException( "Could not satisfy " +
                                                    this.TargetLocation.DeclaringType
                                                        .FullName + "." +
                                                    this.TargetLocation.Name +
                                                    ": service not found." );
            }

            return service;
        }

        private IReadOnlyList<T> GetServices<T>() where T : class
        {
            // A fresh List<T> is passed down for the subclass to append to, so finding nothing
            // yields an empty list, never null.
            List<T> list = new List<T>();
            this.GetServicesCore( list );
            return list;
        }

        /// <summary>
        /// Same rule as GetService, but the not-found exception faults the returned task instead of
        /// throwing from the getter. The message also names ContractType.
        /// </summary>
        private async Task<T> GetServiceAsync<T>() where T : class
        {
            T service = (T) await this.GetServiceCoreAsync();

            if ( service == null && !this.IsOptional )
            {
                throw new ServiceNotFoundException( string.Format( "Could not satisfy {0}.{1}: service {2} not found.",
                                                                   this.TargetLocation
                                                                       .DeclaringType.FullName,
                                                                   this.TargetLocation.Name,
                                                                   this.ContractType ) );
            }

            return service;
        }

        private async Task<IReadOnlyList<T>> GetServicesAsync<T>() where T : class
        {
            List<T> list = new List<T>();
            // The list is returned only after the subclass's task completes, so it is never
            // observed half filled through this path.
            await this.GetServicesCoreAsync( list );
            return list;
        }

        /// <summary>
        /// Assigns the property of an existing instance directly, bypassing the getter advices and
        /// the shared cache, so each call performs a new lookup. Whatever the lookup returns is
        /// assigned, including null.
        /// </summary>
        internal async ValueTask AssignServiceAsync( AsyncInitializedObject instance )
        {
            object service;

            if ( this.IsCollection )
            {
                // Only InterfaceType is known here, as a Type, so a List of that element type is
                // built by reflection through its parameterless constructor.
                var list = (IList) typeof (List<>).MakeGenericType( this.InterfaceType )
                    .GetConstructor( new Type[0] ).Invoke( new object[0] );

                await this.GetServicesCoreAsync( list );
                service = list;
            }
            else
            {
                service = await this.GetServiceCoreAsync();
            }

            // The value is set through the recorded location, so TargetLocation must already be
            // assigned by RuntimeInitialize.
            this.TargetLocation.SetValue( instance, service );
        }



        #region Serialization

        /// <summary>
        /// Deliberately empty: all state is restored afterwards by Serializer.DeserializeFields.
        /// </summary>
        protected ImportBaseAttribute( PortableFormatterConstructorContext context )
        {
        }

        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {
            }

            public override void SerializeObject( object obj,
                                                  IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                ImportBaseAttribute castObj = (ImportBaseAttribute) obj;

                // Each value is written under a name plus this type's full name. DeserializeFields
                // must read exactly the same pairs, so renaming a member or a key on one side
                // requires the same change on the other.
                initializationArguments.SetValue( nameof( ImportBaseAttribute.autoInitialize ),
                                                  castObj.autoInitialize,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                initializationArguments.SetValue( "<IsAsyncRefLocationType>k__BackingField",
                                                  castObj.IsAsyncRefLocationType,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                initializationArguments.SetValue( "<IsCollection>k__BackingField",
                                                  castObj.IsCollection,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                initializationArguments.SetValue( "<InterfaceType>k__BackingField",
                                                  castObj.InterfaceType,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                initializationArguments.SetValue( "<IsAsyncInitializedDeclaringType>k__BackingField",
                                                  castObj.IsAsyncInitializedDeclaringType,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                initializationArguments.SetValue( "<ContractType>k__BackingField",
                                                  castObj.ContractType,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                initializationArguments.SetValue( "<IsOptional>k__BackingField",
                                                  castObj.IsOptional,
                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );
            }

            public override void DeserializeFields( object obj,
                                                    IArgumentsReader initializationArguments )
            {
                // Restores the build-time state written by SerializeObject. TargetLocation is
                // absent and stays null until RuntimeInitialize runs.
                ImportBaseAttribute castObj = (ImportBaseAttribute) obj;

                castObj.autoInitialize = initializationArguments.GetValue<bool>( nameof( ImportBaseAttribute.autoInitialize ),
                                                                      "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                castObj.IsAsyncRefLocationType = initializationArguments.GetValue<bool>( "<IsAsyncRefLocationType>k__BackingField",
                                                                                         "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                castObj.IsCollection = initializationArguments.GetValue<bool>( "<IsCollection>k__BackingField",
                                                                               "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                castObj.InterfaceType = initializationArguments.GetValue<Type>( "<InterfaceType>k__BackingField",
                                                                                "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                castObj.IsAsyncInitializedDeclaringType = initializationArguments.GetValue<bool>( "<IsAsyncInitializedDeclaringType>k__BackingField",
                                                                                                  "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                castObj.ContractType = initializationArguments.GetValue<Type>( "<ContractType>k__BackingField",
                                                                               "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );

                castObj.IsOptional = initializationArguments.GetValue<bool>( "<IsOptional>k__BackingField",
                                                                             "PostSharp.VisualStudio.Services.Locator.ImportBaseAttribute" );
            }

            public override object CreateInstance( Type type,
                                                   IArgumentsReader constructorArguments )
            {
                // The abstract type cannot be created here; concrete subclasses' serializers
                // override this.
                throw new InvalidOperationException();
            }
        }

        #endregion
    }
}
