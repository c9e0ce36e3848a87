using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking;
using System;
using System.ComponentModel;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Methods that can be used to trigger the notification.
    /// </summary>    
    public static class NotifyPropertyChangedServices
    {
        static NotifyPropertyChangedServices()
        {
            NotifyPropertyChangedServices.PropertyChangingAdapter = new DefaultNotifyPropertyChangingAdapter();
        }

        private static NotifyPropertyChangingAdapter propertyChangingAdapter;

        /// <summary>
        /// Gets or sets an extension point that allows to dynamically handle objects that implemented <see cref="INotifyPropertyChanging"/>.
        /// </summary>
        [Required]
        public static NotifyPropertyChangingAdapter PropertyChangingAdapter
        {
            get
            {
                return propertyChangingAdapter;
            }
            set
            {
                propertyChangingAdapter = value;
            }
        }

        /// <summary>
        /// Forces the send of all <see cref="INotifyPropertyChanged.PropertyChanged"/> events.
        /// </summary>
        public static void RaiseEventsImmediate( object instance )
        {
            var changesTracker = PropertyChangesTracker.Current;
            if ( changesTracker.AreEventsFiring )
            {
                throw new InvalidOperationException();
            }

            changesTracker.RaisePropertyChanged( instance );
        }

        /// <summary>
        /// Suspends the sending of <see cref="INotifyPropertyChanged.PropertyChanged"/> events.
        /// </summary>
        /// <returns>A value indicating whether events were already suspended.</returns>
        public static bool SuspendEvents()
        {
            var changesTracker = PropertyChangesTracker.Current;
            if ( changesTracker.AreEventsFiring )
            {
                throw new InvalidOperationException();
            }

            return changesTracker.SuspendEvents();
        }

        /// <summary>
        /// Resumes the sending of <see cref="INotifyPropertyChanged.PropertyChanged"/> events.
        /// </summary>
        public static void ResumeEvents()
        {
            var changesTracker = PropertyChangesTracker.Current;
            if ( changesTracker.AreEventsFiring )
            {
                throw new InvalidOperationException();
            }

            changesTracker.ResumeEvents();
        }

        /// <summary>
        /// Triggers the <see cref="INotifyPropertyChanged.PropertyChanged"/> event on an object instance for a
        /// given property name. 
        /// </summary>
        /// <param name="instance">Instance to be changed.</param>
        /// <param name="propertyName">Name of a property that has changed.</param>
        public static void SignalPropertyChanged( object instance, string propertyName )
        {
            var instanceAsController = instance.QueryInterface<INotifyPropertyChangedController>();
            if ( instanceAsController != null )
            {
                PropertyChangesTracker.Current.PushOnStack( instance );
                try
                {
                    instanceAsController.StorePropertyChanged( propertyName );
                }
                finally
                {
                    PropertyChangesTracker.Current.PopFromStack();
                    PropertyChangesTracker.Current.RaisePropertyChangedIfNeeded( instance );
                }
            }
            else
            {
                throw new ArgumentException( "The object is not instrumented with NotifyPropertyChanged aspect.", nameof( instance ) );
            }
        }

        /// <summary>
        /// Triggers the <see cref="INotifyPropertyChanging.PropertyChanging"/> event on an object instance for a
        /// given property name. 
        /// </summary>
        /// <param name="instance">Instance to be changed.</param>
        /// <param name="propertyName">Name of a property that has changed.</param>
        public static void SignalPropertyChanging( object instance, string propertyName )
        {
            var instanceAsController = instance.QueryInterface<INotifyPropertyChangedController>();
            if ( instanceAsController != null )
            {
                PropertyChangesTracker.Current.PushOnStack( instance );
                try
                {
                    instanceAsController.StorePropertyChanging( propertyName );
                }
                finally
                {
                    PropertyChangesTracker.Current.PopFromStack();
                    PropertyChangesTracker.Current.ResetPropertyChangingIfNeeded( instanceAsController );
                }
            }
            else
            {
                throw new ArgumentException( "The object is not instrumented with NotifyPropertyChanged aspect.", nameof( instance ) );
            }
        }
    }
}
