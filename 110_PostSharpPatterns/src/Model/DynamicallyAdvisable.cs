/*
 * Keeps a chain of dynamic advices for an object and runs calls through it. A method passed to
 * ExecuteWithAdvices is wrapped by each method-boundary advice in chain order, starting at First
 * and following Next, with entry, success and exception notifications, while other kinds of advice
 * in the chain are passed over. Interface queries are answered by the object itself first and then
 * by the advice list, and Advise, Unadvise and QueryAdvice hand off to that same list.
 */
using PostSharp.Extensibility;
using System;

namespace PostSharp.Patterns.Model
{
    public abstract class DynamicallyAdvisable : IDynamicallyAdvisable, IQueryInterface
    {
        private DynamicAdviceList advices;

        protected DynamicallyAdvisable()
        {
            this.advices = new DynamicAdviceList( this );
        }

        internal void SetAdvices( IDynamicAdvice advice )
        {
            this.advices.SetAdvices( advice );
        }

        T IQueryInterface.QueryInterface<T>()
        {
            T context = this as T;
            if ( context != null )
            {
                return context;
            }
            else
            {
                return this.advices.QueryInterface<T>();
            }
        }

        internal IDynamicAdvice Advices
        {
            get { return this.advices.First; }
        }
        bool IDynamicallyAdvisable.Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice )
        {
            return this.advices.Advise( type, createAdvice );
        }

        bool IDynamicallyAdvisable.Unadvise( Type type )
        {
            return this.advices.Unadvise( type );
        }

        T IDynamicallyAdvisable.QueryAdvice<T>()
        {
            return this.advices.QueryInterface<T>();
        }

        /// <summary>
        /// Invokes a method while evaluating the method boundary advices applied to the current object.
        /// </summary>
        /// <typeparam name="T">Type of invoked method's return type.</typeparam>
        /// <param name="concurrentAccessLevel">The concurrent access level of target method which is passed to advices.</param>
        /// <param name="action">The target method which should be invoked.</param>
        /// <returns>Return value of target method.</returns>
        protected T ExecuteWithAdvices<T>( ConcurrentAccessLevel concurrentAccessLevel, Func<T> action )
        {
            return this.ExecuteWithAdvices( concurrentAccessLevel, action, this.advices.First );
        }

        protected void ExecuteWithAdvices( ConcurrentAccessLevel concurrentAccessLevel, Action action )
        {
            // Wraps the void action as a Func that returns Nothing, so one recursive chain walk
            // serves both overloads.
            this.ExecuteWithAdvices( concurrentAccessLevel, () => { action(); return default(Nothing); }, this.advices.First );
        }

        /// <summary>
        /// Recurses along the chain: a null advice marks the end, so the action itself runs, and
        /// any advice that is not a method-boundary advice is skipped in favour of its Next.
        /// </summary>
        private T ExecuteWithAdvices<T>( ConcurrentAccessLevel concurrentAccessLevel, Func<T> action, IDynamicAdvice advice )
        {
            if ( advice == null )
                return action();


            IOnMethodBoundaryDynamicAdvice mai = advice as IOnMethodBoundaryDynamicAdvice;

            if ( mai == null )
            {
                return this.ExecuteWithAdvices( concurrentAccessLevel, action, advice.Next );
            }
            else
            {
                // Passed by reference to the entry, success and exception calls, so an advice can
                // carry its own state from entry to exit.
                object args = null;

                try
                {
                    mai.OnMethodBoundary( concurrentAccessLevel, JoinPointKind.OnEntry, ref args );

                    T result = this.ExecuteWithAdvices( concurrentAccessLevel, action, advice.Next );

                    // Reached only when the inner chain returned normally; an exception from it
                    // goes to the catch, which reports OnException and then rethrows the original
                    // exception.
                    mai.OnMethodBoundary( concurrentAccessLevel, JoinPointKind.OnSuccess, ref args );

                    return result;
                }
                catch
                {
                    mai.OnMethodBoundary( concurrentAccessLevel, JoinPointKind.OnException, ref args );
                    throw;
                }
            }
        }

		internal void ExecuteAdvices<T>( Action<T> action ) where T : class, IDynamicAdvice
		{
			// Visits every advice in the chain and calls action only on those of type T.
			for ( IDynamicAdvice advice = this.advices.First; advice != null; advice = advice.Next )
			{
				T synchronizationAdvice = advice as T;
				if ( synchronizationAdvice != null )
					action( synchronizationAdvice );
			}
		}

		internal bool ExecuteAdvicesWithStopValue<T>( Func<T, bool> action, bool stopValue ) where T : class, IDynamicAdvice
		{
			for ( T advice = (T) this.advices.First; advice != null; advice = (T) advice.Next )
			{
				// Stops at the first advice whose result equals stopValue and returns it; if none
				// does, including when the chain is empty, the opposite value is returned.
				bool retVal = action( advice );

				if ( retVal == stopValue )
					return stopValue;
			}

			return !stopValue;
		}

	}
}
