/*
 * Drives the caching aspects by hand, the way woven code would. A test builds a
 * CacheResultAttribute for a Repository method and calls CompileTimeInitialize and ProvideAspects
 * to get the interception aspect. It then calls OnInvoke with a MethodInterceptionArgsImpl whose
 * binding runs the real method. Repository.Calls counts real executions, so a cached result shows
 * up as an unchanged counter and an unchanged "orders #n" string. Configure sets the global
 * CacheConfiguration key builder and backend and adds a default profile when none exists. The test
 * class belongs to the "CacheConfiguration" collection, and xUnit never runs tests of one
 * collection in parallel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Caching.API;
using PostSharp.Patterns.Caching.Backends;
using PostSharp.Patterns.Caching.Backends.AspNetCache;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.KeyBuilders;
using Xunit;

namespace PostSharp.Patterns.Caching.Tests
{
    [Collection( "CacheConfiguration" )]
    public class CacheAspectTests
    {
        public sealed class Customer
        {
        }

        public sealed class Repository
        {
            /// <summary>
            /// Counts executions that reached the counting step. GetOrders puts the new count in
            /// its result, so "orders #2" means the body really ran twice.
            /// </summary>
            public int Calls;
            /// <summary>
            /// When set, GetOrders throws before it counts the call or registers any dependency.
            /// </summary>
            public bool Throws;

            public string GetOrders( Customer customer )
            {
                if ( this.Throws )
                {
                    throw new TimeoutException();
                }

                this.Calls++;
                // Registers the customer as an object dependency of the cached call in progress.
                // This link is what lets invalidation by customer, through a method or a field,
                // evict the cached result.
                CacheController.Context.AddObjectDependency( customer );
                return "orders #" + this.Calls;
            }

            public void UpdateOrders( Customer customer )
            {
            }

            public async Task<int> CountOrdersAsync( Customer customer )
            {
                // Makes the rest of the method run as a continuation, so the caller gets a task
                // instead of a value computed synchronously.
                await Task.Yield();
                return ++this.Calls;
            }
        }

        // The binding classes that the weaver generates for the two methods.
        private sealed class GetOrdersBinding : MethodBinding<string>
        {
            public static readonly GetOrdersBinding Singleton = new GetOrdersBinding();

            /// <summary>
            /// Casts the instance to Repository and the arguments to Arguments&lt;Customer&gt;, so
            /// the args passed to OnInvoke must hold exactly those types.
            /// </summary>
            public override string Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => ( (Repository) instance ).GetOrders( ( (Arguments<Customer>) arguments ).Arg0 );
        }

        public sealed class Order
        {
            public Customer Customer;
        }

        /// <summary>
        /// Reads and writes Order.Customer. SetValue is how a value passed to the invalidation
        /// aspect's OnSetValue reaches the field.
        /// </summary>
        private sealed class OrderCustomerBinding : LocationBinding<Customer>
        {
            public static readonly OrderCustomerBinding Singleton = new OrderCustomerBinding();

            public override Customer GetValue( ref object instance, Arguments index, object aspectArgs ) => ( (Order) instance ).Customer;

            public override void SetValue( ref object instance, Arguments index, Customer value, object aspectArgs ) => ( (Order) instance ).Customer = value;
        }

        private sealed class UpdateOrdersBinding : MethodBinding
        {
            public static readonly UpdateOrdersBinding Singleton = new UpdateOrdersBinding();

            public override void Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => ( (Repository) instance ).UpdateOrders( ( (Arguments<Customer>) arguments ).Arg0 );
        }

        /// <summary>
        /// Each call installs a fresh AspNetCacheBackend. The default profile is added only when
        /// missing because CacheProfileConfigurationCollection.Instance outlives a single test.
        /// </summary>
        private static void Configure()
        {
            CacheConfiguration.KeyBuilder = new StringCacheKeyBuilder();
            CacheConfiguration.Backend = new AspNetCacheBackend();
            if ( CacheProfileConfigurationCollection.Instance.Default == null )
            {
                CacheProfileConfigurationCollection.Instance.Add( new CacheProfileConfiguration { Name = CacheProfileConfiguration.DefaultName, Enabled = true } );
            }
        }

        private sealed class CountOrdersBinding : MethodBinding<Task<int>>
        {
            public static readonly CountOrdersBinding Singleton = new CountOrdersBinding();

            public override Task<int> Invoke( ref object instance, Arguments arguments, object aspectArgs )
                => ( (Repository) instance ).CountOrdersAsync( ( (Arguments<Customer>) arguments ).Arg0 );
        }

        [Fact]
        public void AsyncMethodGetsATaskOfTheCachedResult()
        {
            Configure();
            var method = typeof(Repository).GetMethod( nameof(Repository.CountOrdersAsync) );
            var attribute = new CacheResultAttribute();
            attribute.CompileTimeInitialize( method, null );
            var aspect = (IMethodInterceptionAspect) attribute.ProvideAspects( method ).Single().Aspect;
            // For a method returning Task<int>, the aspect is typed by the task's result, int, not
            // by Task<int>.
            Assert.IsType<CacheResultAspect<int>>( aspect );
            var repository = new Repository();
            var customer = new Customer();

            int Call()
            {
                var args = new MethodInterceptionArgsImpl<Task<int>>( repository, new Arguments<Customer> { Arg0 = customer } )
                           {
                               TypedBinding = CountOrdersBinding.Singleton, Method = method
                           };
                aspect.OnInvoke( args );
                // Result blocks until the task returned by the aspect has completed.
                return args.TypedReturnValue.Result;
            }

            Assert.Equal( 1, Call() );
            // The second call is served from the cache, so it still returns 1 and Calls stays at
            // 1.
            Assert.Equal( 1, Call() );
            Assert.Equal( 1, repository.Calls );
        }

        [Fact]
        public void CachedResultIsReturnedUntilAMethodInvalidatesIt()
        {
            Configure();

            var getOrders = typeof(Repository).GetMethod( nameof(Repository.GetOrders) );
            var updateOrders = typeof(Repository).GetMethod( nameof(Repository.UpdateOrders) );

            // What the weaver does at build time with [CacheResult] on GetOrders.
            var attribute = new CacheResultAttribute();
            // The attribute must accept GetOrders before it is initialized.
            Assert.True( attribute.CompileTimeValidate( getOrders ) );
            attribute.CompileTimeInitialize( getOrders, null );
            var cacheAspect = (IMethodInterceptionAspect) attribute.ProvideAspects( getOrders ).Single().Aspect;
            var invalidationConfiguration = new CacheInvalidationConfiguration();
            invalidationConfiguration.AssignProfileNameByTarget( updateOrders );
            // Invalidates by parameter 0 of UpdateOrders, which is the customer. The profile name
            // is taken from the target method.
            var invalidateAspect = new InvalidateCacheByMethodAspect( invalidationConfiguration, InvalidateCacheByMethodAspect.DependencyKind.Parameter, 0 );

            var repository = new Repository();
            var customer = new Customer();

            string CallGetOrders()
            {
                var args = new MethodInterceptionArgsImpl<string>( repository, new Arguments<Customer> { Arg0 = customer } )
                           {
                               TypedBinding = GetOrdersBinding.Singleton, Method = getOrders
                           };
                cacheAspect.OnInvoke( args );
                return args.TypedReturnValue;
            }

            Assert.Equal( "orders #1", CallGetOrders() );
            Assert.Equal( "orders #1", CallGetOrders() );
            Assert.Equal( 1, repository.Calls );

            // UpdateOrders has an empty body, so the invalidation comes from the aspect alone. It
            // uses the same customer instance that GetOrders registered as a dependency.
            invalidateAspect.OnInvoke( new MethodInterceptionArgsImpl( repository, new Arguments<Customer> { Arg0 = customer } )
                                       {
                                           TypedBinding = UpdateOrdersBinding.Singleton, Method = updateOrders
                                       } );

            // The cached "orders #1" was evicted, so the real method runs again and the counter
            // reaches 2.
            Assert.Equal( "orders #2", CallGetOrders() );
            Assert.Equal( 2, repository.Calls );
        }

        /// <summary>
        /// Repeats the build-time steps for an attribute with any settings and returns the one
        /// aspect it provides.
        /// </summary>
        private static IMethodInterceptionAspect GetOrdersAspect( CacheResultAttribute attribute )
        {
            var getOrders = typeof(Repository).GetMethod( nameof(Repository.GetOrders) );
            attribute.CompileTimeInitialize( getOrders, null );
            return (IMethodInterceptionAspect) attribute.ProvideAspects( getOrders ).Single().Aspect;
        }

        /// <summary>
        /// Performs one intercepted GetOrders call. It returns TypedReturnValue whether the value
        /// came from the cache or from running the method.
        /// </summary>
        private static string GetOrders( IMethodInterceptionAspect aspect, Repository repository, Customer customer )
        {
            var args = new MethodInterceptionArgsImpl<string>( repository, new Arguments<Customer> { Arg0 = customer } )
                       {
                           TypedBinding = GetOrdersBinding.Singleton, Method = typeof(Repository).GetMethod( nameof(Repository.GetOrders) )
                       };
            aspect.OnInvoke( args );
            return args.TypedReturnValue;
        }

        [Fact]
        public void SettingsOfTheAttributeAreKeptAtBuildTime()
        {
            var attribute = new CacheResultAttribute { Bucket = "orders" };
            attribute.CompileTimeInitialize( typeof(Repository).GetMethod( nameof(Repository.GetOrders) ), null );

            // Bucket must still hold its value after CompileTimeInitialize.
            Assert.Equal( "orders", attribute.Bucket );
        }

        [Fact]
        public void CallsWithDifferentNumbersGetDifferentKeys()
        {
            // As long, -1 and 0 have the same hash code.
            var abs = typeof(Math).GetMethod( nameof(Math.Abs), new[] { typeof(long) } );
            var builder = new StringCacheKeyBuilder();

            // Both keys name the same method, so only the argument values can make them differ.
            Assert.NotEqual( builder.BuildMethodKey( abs, new object[] { 0L } ), builder.BuildMethodKey( abs, new object[] { -1L } ) );
        }

        [Fact]
        public void FailedCachedCallLeavesNoContextBehind()
        {
            Configure();

            // The TimeoutException from the real method must pass through the aspect unchanged.
            Assert.Throws<TimeoutException>( () => GetOrders( GetOrdersAspect( new CacheResultAttribute() ), new Repository { Throws = true }, new Customer() ) );
            // After the failed call no caching context is left, so adding a dependency outside any
            // cached call throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>( () => CacheController.Context.AddObjectDependency( new Customer() ) );
        }

        // A backend that reports the items that it is asked to remove.
        private sealed class ReportingBackend : MemoryCachingBackend
        {
            /// <summary>
            /// After the base removal, raises the removal notification with reason Removal and the
            /// backend's own Id. This lets the caching layer see explicit removals.
            /// </summary>
            protected override void RemoveItemCore( string key )
            {
                base.RemoveItemCore( key );
                this.OnItemRemoved( key, CacheItemRemovalReason.Removal, this.Id );
            }
        }

        [Fact]
        public void RemovedItemWithoutAutoRefreshIsComputedAgain()
        {
            Configure();
            // Set after Configure, because Configure installs its own backend.
            CacheConfiguration.Backend = new ReportingBackend();
            var repository = new Repository();
            var customer = new Customer();
            // This call uses a separate customer and an AutoRefresh aspect. It raises Calls to 1,
            // and its result is discarded.
            GetOrders( GetOrdersAspect( new CacheResultAttribute { AutoRefresh = true } ), repository, new Customer() );
            var aspect = GetOrdersAspect( new CacheResultAttribute() );
            // First call for this customer on the aspect without AutoRefresh. The body runs, so
            // Calls becomes 2.
            Assert.Equal( "orders #2", GetOrders( aspect, repository, customer ) );

            // Builds the same key the aspect used for GetOrders with this customer and repository,
            // then removes that item through ReportingBackend.
            CacheConfiguration.Backend.RemoveItem( CacheConfiguration.KeyBuilder.BuildMethodKey(
                typeof(Repository).GetMethod( nameof(Repository.GetOrders) ), new Arguments<Customer> { Arg0 = customer }, repository ) );

            // The removed item is not refreshed in the background, so the next call runs the body
            // again and returns "orders #3".
            Assert.Equal( "orders #3", GetOrders( aspect, repository, customer ) );
        }

        [Fact]
        public void ReplacingAValueInvalidatesTheItemsOfTheReplacedValue()
        {
            Configure();
            // The test expects setting the field to invalidate the items that depend on the value
            // being replaced.
            var configuration = new CacheInvalidationConfiguration { OnSetByValue = LocationInterceptionBehavior.BeforeInvocation };
            configuration.AssignProfileNameByTarget( typeof(Order).GetField( nameof(Order.Customer) ) );
            var invalidateAspect = new InvalidateCacheByFieldOrPropertyAspect( configuration );
            var aspect = GetOrdersAspect( new CacheResultAttribute() );
            var repository = new Repository();
            var order = new Order { Customer = new Customer() };
            var replaced = order.Customer;
            Assert.Equal( "orders #1", GetOrders( aspect, repository, replaced ) );

            // The binding writes a new Customer into order.Customer. The aspect is expected to
            // invalidate items depending on the old one.
            invalidateAspect.OnSetValue( new LocationInterceptionArgsImpl<Customer>( order, null ) { TypedBinding = OrderCustomerBinding.Singleton, TypedValue = new Customer() } );

            // The result cached for the replaced customer was evicted, so the body runs a second
            // time.
            Assert.Equal( "orders #2", GetOrders( aspect, repository, replaced ) );
        }
    }
}
