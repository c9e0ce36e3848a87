using System.Collections.Generic;
using System.ComponentModel;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking;
using Xunit;

namespace PostSharp.Patterns.Model.Tests
{
    // A class implemented the way the change-notification aspect implements its target: its property setters signal
    // their change, and the controller stores changes in the tracker and raises PropertyChanged when asked to.
    internal sealed class Person : INotifyPropertyChanged, INotifyPropertyChangedController
    {
        private string name;
        private int age;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get => this.name;
            set
            {
                this.name = value;
                NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.Name) );
            }
        }

        public int Age
        {
            get => this.age;
            set
            {
                this.age = value;
                NotifyPropertyChangedServices.SignalPropertyChanged( this, nameof(this.Age) );
            }
        }

        // A method that changes several properties: the changes are raised when the method ends.
        public void Rename( string newName, int newAge )
        {
            PropertyChangesTracker.Current.PushOnStack( this );
            try
            {
                this.Name = newName;
                this.Age = newAge;
                this.Name = newName + "!";
            }
            finally
            {
                PropertyChangesTracker.Current.PopFromStack();
                PropertyChangesTracker.Current.RaisePropertyChangedIfNeeded( this );
            }
        }

        INotifyPropertyChanged INotifyPropertyChangedController.Instance => this;

        void INotifyPropertyChangedController.StorePropertyChanging( string propertyName )
            => PropertyChangesTracker.Current.StoreChangingProperty( this, new PropertyPath( propertyName ) );

        void INotifyPropertyChangedController.RaisePropertyChanging( string propertyName )
        {
        }

        void INotifyPropertyChangedController.RaiseChildPropertyChanging( PropertyPath propertyPath, bool tailChangingToNotInstrumented )
        {
        }

        void INotifyPropertyChangedController.StorePropertyChanged( string propertyName )
            => PropertyChangesTracker.Current.StoreChangedProperty( this, new PropertyPath( propertyName ) );

        void INotifyPropertyChangedController.RaisePropertyChanged( string propertyName )
            => this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );

        void INotifyPropertyChangedController.RaiseChildPropertyChanged( PropertyPath propertyPath, bool tailChangedToNotInstrumented )
        {
        }
    }

    public class NotifyPropertyChangedTests
    {
        [Fact]
        public void AccumulatedNotificationsAreRaisedAtTheEndOfABatch()
        {
            var person = new Person();
            var raised = new List<string>();
            person.PropertyChanged += ( sender, args ) => raised.Add( args.PropertyName );

            // Outside a batch, each change is raised at once.
            person.Name = "Ann";
            Assert.Equal( new[] { "Name" }, raised );

            // Inside a method of the object, the changes wait for the method to end, each property once.
            raised.Clear();
            person.Rename( "Bob", 42 );
            Assert.Equal( new[] { "Name", "Age" }, raised );

            // Suspended events are raised when events are resumed.
            raised.Clear();
            Assert.True( NotifyPropertyChangedServices.SuspendEvents() );
            person.Age = 43;
            person.Name = "Carl";
            person.Age = 44;
            Assert.Empty( raised );
            NotifyPropertyChangedServices.ResumeEvents();
            Assert.Equal( 2, raised.Count );
            Assert.Contains( "Name", raised );
            Assert.Contains( "Age", raised );
        }

        [Fact]
        public void RaiseEventsImmediateFlushesAPendingBatch()
        {
            var person = new Person();
            var raised = new List<string>();
            person.PropertyChanged += ( sender, args ) => raised.Add( args.PropertyName );

            PropertyChangesTracker.Current.PushOnStack( person );
            try
            {
                person.Age = 1;
                Assert.Empty( raised );
                NotifyPropertyChangedServices.RaiseEventsImmediate( person );
                Assert.Equal( new[] { "Age" }, raised );
            }
            finally
            {
                PropertyChangesTracker.Current.PopFromStack();
            }
        }

        // A handler that changes the object again at each event would loop for ever: the tracker stops it.
        [Fact]
        public void EndlessChangesFromHandlersAreStopped()
        {
            var person = new Person();
            var looping = true;
            person.PropertyChanged += ( sender, args ) =>
            {
                if ( looping )
                {
                    person.Age++;
                }
            };

            Assert.Throws<NotifyPropertyChangedOverflowException>( () => person.Age = 1 );
            looping = false;
            NotifyPropertyChangedServices.RaiseEventsImmediate( person );
        }

        [Fact]
        public void SignallingAnObjectWithoutTheAspectIsRefused()
        {
            Assert.Throws<System.ArgumentException>( () => NotifyPropertyChangedServices.SignalPropertyChanged( new object(), "X" ) );
        }

        // A tree of property paths that holds only a longer path (a child's property) is not empty.
        [Fact]
        public void PrefixTreeHoldingALongerPathIsNotEmpty()
        {
            var tree = new PropertyPathPrefixTree();
            Assert.True( tree.IsEmpty );
            Assert.True( tree.Add( new PropertyPath( "Address", "City" ) ) );
            Assert.False( tree.IsEmpty );
            Assert.True( tree.ContainsPrefixOf( new PropertyPath( "Address", "City" ) ) );
        }
    }
}
