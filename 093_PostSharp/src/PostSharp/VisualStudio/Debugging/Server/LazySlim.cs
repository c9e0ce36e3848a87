using System;
using System.Threading;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// A thread-safe lazy-loaded value. Like <see cref="Lazy{T}" /> but much simpler to evaluates.
    /// </summary>
    /// <typeparam name="TInstance">Type of the parameter of the lazy initialization factory, typically the type that declares the member.</typeparam>
    /// <typeparam name="TValue">Type of the property value</typeparam>
    public struct LazySlim<TInstance, TValue>
        where TValue : class
    {
        private volatile Func<TInstance, TValue> initializer;
        private volatile TValue value;

        public TValue GetValue(TInstance instance)
        {
            var init = this.initializer;
            if (init == null)
                return this.value;

            var secondValue = init(instance);

            var initialValue = Interlocked.CompareExchange(ref this.value, secondValue, null);
            Interlocked.Exchange(ref this.initializer, null);

            return initialValue ?? secondValue;
        }

        public LazySlim(Func<TInstance, TValue> initializer)
        {
            this.initializer = initializer;
            this.value = null;
        }

        public LazySlim(TValue value)
        {
            this.initializer = null;
            this.value = value;
        }
    }

    /// <summary>
    /// A thread-safe lazy-loaded keyed value.
    /// </summary>
    /// <typeparam name="TInstance">Type of the parameter of the lazy initialization factory, typically the type that declares the member.</typeparam>
    /// <typeparam name="TValue">Type of the property value</typeparam>
    public struct LazySlim<TInstance, TKey, TValue>
        where TValue : class
    {
        private volatile Func<TInstance, TKey, TValue> initializer;
        private volatile TValue value;
        private readonly TKey key;

        public TKey Key
        {
            get { return this.key; }
        }

        public TValue GetValue(TInstance instance)
        {
            var init = this.initializer;
            if (init == null)
                return this.value;

            var secondValue = init(instance, this.Key);

            var initialValue = Interlocked.CompareExchange(ref this.value, secondValue, null);
            Interlocked.Exchange(ref this.initializer, null);

            return initialValue ?? secondValue;
        }

        public LazySlim(TKey key, Func<TInstance, TKey, TValue> initializer)
        {
            this.key = key;
            this.initializer = initializer;
            this.value = null;
        }

        public LazySlim(TValue value)
        {
            this.initializer = null;
            this.key = default(TKey);
            this.value = value;
        }
    }
}
