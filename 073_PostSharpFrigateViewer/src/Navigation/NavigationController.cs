/*
 * Keeps an ordered list of navigation states and a cursor into it, much like a browser's back and
 * forward history. Setting CurrentState drops every entry after the cursor, appends the new state
 * and moves the cursor onto it. NavigateForward, NavigateBackward and SelectIndex only move the
 * cursor. Each cursor change raises CurrentStateChanged with the state at the cursor, and changes
 * to the list itself raise CollectionChanged. Enumeration walks the list from oldest to newest,
 * and Instance provides one shared controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Frigate.Viewer.Navigation
{
    /// <summary>
    /// Keeps the navigation history and the current navigation state. The current state
    /// can also be changed through this class, by Navigate methods.
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class NavigationController : INavigationController, IEnumerable<NavigationState>, INotifyCollectionChanged
    {
        /// <summary>
        /// Raised whenever the <see cref="CurrentState"/> property changes. 
        /// </summary>
        public event Action<NavigationState> CurrentStateChanged;

        public static NavigationController Instance { get; } = new NavigationController();

        [Child]
        AdvisableCollection<NavigationState> history = new AdvisableCollection<NavigationState>();


        [NotChild]
        int index = -1;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void OpenSourceView(string file, int line)
        {
        }

        /// <summary>
        /// True only when entries lie beyond the cursor: with three entries and index 1, 1 &lt; 2
        /// is true.
        /// </summary>
        public bool CanNavigateForward => index < history.Count - 1;



        public bool CanNavigateBackward
        {
            // Index 0 is the oldest entry, so going back from it is not allowed; this is also
            // false at -1.
            get { return index > 0; }
        }


        public void NavigateForward()
        {
            if (this.CanNavigateForward)
            {
                this.index++;
                this.OnCurrentStateChanged();
            }
        }

        public void NavigateBackward()
        {
            if (this.CanNavigateBackward)
            {
                this.index--;
                this.OnCurrentStateChanged();
            }
        }

        public NavigationState CurrentState
        {
            get { return this.index != -1 ? this.history[this.index] : null; }
            set
            {
                // Assigning a state equal to the current one under == does nothing, so no
                // duplicate entry is added and no event is raised.
                if (this.CurrentState == value)
                    return;

                // Apply standard behavior.

                if (this.CanNavigateForward)
                {
                    // Save elements to be cleared.

                    IList removedItems = this.history.Skip(this.index + 1).ToList();

                    // Clear the forward history.
                    while (this.CanNavigateForward)
                    {
                        // Removing from the end shrinks Count until Count - 1 equals index, which
                        // ends the loop.
                        this.history.RemoveAt(this.history.Count - 1);
                    }

                    this.CollectionChanged?.Invoke(this,
                        new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove,
                            removedItems,
                            this.index + 1) );
                }


                this.history.Add(value);
                // The cursor now points at the newly added last entry; on an empty history it goes
                // from -1 to 0.
                this.index++;
                // Raised before the Add notification, so state listeners see the new state before
                // list listeners see the new entry.
                this.OnCurrentStateChanged();

                this.CollectionChanged?.Invoke(this,
                    new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, value));
            }
        }

        public void SelectIndex(int selectedIndex)
        {
            // Selecting the current index returns early, before the range check.
            if (this.index == selectedIndex)
                return;

            if (selectedIndex < 0 ||
                selectedIndex >= this.history.Count)
                throw new ArgumentOutOfRangeException(nameof(selectedIndex));

            this.index = selectedIndex;
            this.OnCurrentStateChanged();
        }

        public void ClearHistory()
        {
            this.history.Clear();
            this.index = -1;
            // Since index is -1, listeners receive null as the current state.
            this.OnCurrentStateChanged();

            this.CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset) );
        }

   
        void OnCurrentStateChanged()
        {
            this.CurrentStateChanged?.Invoke(this.CurrentState);
        }


        #region IEnumerable<NavigationState> Members

        public IEnumerator<NavigationState> GetEnumerator()
        {
            return this.history.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.history.GetEnumerator();
        }

        #endregion
    }
}
