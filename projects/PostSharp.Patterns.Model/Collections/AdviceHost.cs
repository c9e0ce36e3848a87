using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Collections
{
    /// <summary>
    /// The advice list of an advisable collection, and the change events that its last advice queues while the
    /// collection changes, raised once the change is over.
    /// </summary>
    internal sealed class AdviceHost
    {
        private DynamicAdviceList advices;
        private readonly List<NotifyCollectionChangedEventArgs> pendingChanges = new List<NotifyCollectionChangedEventArgs>();
        private readonly object sync = new object();

        public AdviceHost( IQueryInterface owner, IExecuteActionDynamicAdvice head )
        {
            this.advices = new DynamicAdviceList( owner );
            this.advices.Initialize( head );
        }

        public bool Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice ) => this.advices.Advise( type, createAdvice );

        public bool Unadvise( Type type ) => this.advices.Unadvise( type );

        public AdviceEnumerator<T> GetEnumerator<T>() where T : class, IDynamicAdvice => this.advices.GetEnumerator<T>();

        public T QueryInterface<T>() where T : class => this.advices.QueryInterface<T>();

        public T QueryAdvice<T>() where T : class
        {
            for ( var enumerator = this.advices.GetEnumerator<IDynamicAdvice>(); enumerator.HasValue; enumerator = enumerator.GetNext() )
            {
                if ( enumerator.Current is T advice )
                {
                    return advice;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs an action through the <see cref="IExecuteActionDynamicAdvice"/> chain (which may lock or check the
        /// object), the last of which runs the action.
        /// </summary>
        public TResult Execute<TResult>( ObjectAccessLevel accessLevel, Func<TResult> func )
        {
            var action = new DelegateAction<TResult>( func );
            var enumerator = this.advices.GetEnumerator<IExecuteActionDynamicAdvice>();
            return enumerator.Current.Invoke<TResult, DelegateAction<TResult>>( accessLevel, enumerator.GetNext(), ref action );
        }

        public void QueueChange( NotifyCollectionChangedEventArgs args )
        {
            lock ( this.sync )
            {
                this.pendingChanges.Add( args );
            }
        }

        /// <summary>
        /// Raises the queued changes: <see cref="INotifyCollectionChanged.CollectionChanged"/> for each, then
        /// <see cref="INotifyPropertyChanged.PropertyChanged"/> for the given properties.
        /// </summary>
        public void RaiseEvents( object sender, NotifyCollectionChangedEventHandler collectionChanged,
                                 PropertyChangedEventHandler propertyChanged, params string[] propertyNames )
        {
            NotifyCollectionChangedEventArgs[] changes;
            lock ( this.sync )
            {
                if ( this.pendingChanges.Count == 0 )
                {
                    return;
                }

                changes = this.pendingChanges.ToArray();
                this.pendingChanges.Clear();
            }

            foreach ( var change in changes )
            {
                collectionChanged?.Invoke( sender, change );
            }

            if ( propertyChanged != null )
            {
                foreach ( var propertyName in propertyNames )
                {
                    propertyChanged( sender, new PropertyChangedEventArgs( propertyName ) );
                }
            }
        }
    }
}
