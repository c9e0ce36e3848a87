/*
 * Model view for the Learn items: it builds one item per Item element of the content document and
 * keeps read flags as values under a per-user registry key that stays open until Dispose. Marking
 * an item read or unread writes the registry, then raises a change notification for all properties
 * and recomputes item opacities.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Xml;
    using Microsoft.Win32;
    using PostSharp.Sdk.User;

    class RootModelView : INotifyPropertyChanged, IDisposable
    {
        private RegistryKey registryKey;
        private bool showAllItems;
        private int readItemCount;

        public RootModelView(XmlDocument document)
        {
            string keyName = UserSettings.UserRegistryKeyName + @"\Learn";
            // Opens the key for writing, creating it when it does not exist.
            this.registryKey = Registry.CurrentUser.OpenSubKey(keyName, true) ?? Registry.CurrentUser.CreateSubKey(keyName);

            foreach (XmlElement node in
                document.SelectNodes("/Content/LearningItems/Item"))
            {
                LearnItemModelView item = new LearnItemModelView(this, node);
                this.items.Add(item);
            }

            // This call sets ShowItemsText to match showAllItems before any binding reads it.
            this.OnPropertyChanged();

            this.UpdateItemOpacity();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        readonly List<LearnItemModelView> items = new List<LearnItemModelView>();

        public IList<LearnItemModelView> Items => items;

        public bool ShowAllItems
        {
            get => this.showAllItems;
            set
            {
                this.showAllItems = value;
                this.OnPropertyChanged();
            }
        }

        private void OnPropertyChanged()
        {
            this.ShowItemsText = this.showAllItems ? "Hide read items" : "Show all items";
            // A null property name tells WPF bindings that every property changed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }


        public string ShowItemsText { get; private set; }


        public void Dispose()
        {
            if (this.registryKey != null)
            {
                this.registryKey.Close();
                this.registryKey = null;
            }
        }

        public bool IsItemRead(string uniqueId)
        {
            // Missing values default to 0, meaning unread. SetItemRead stores 1 as an int, so the
            // unboxing cast holds for the values it writes.
            int value = (int) this.registryKey.GetValue(uniqueId, 0);
            return !(value == 0);
        }

        public void SetItemRead(string uniqueId, bool isRead)
        {
            if (isRead)
            {
                this.readItemCount++;
                this.registryKey.SetValue(uniqueId, 1);
            }
            else
            {
                this.readItemCount--;
                // Passing false turns deleting an absent value into a no-op instead of an
                // exception.
                this.registryKey.DeleteValue(uniqueId, false);
            }

            this.OnPropertyChanged();
            this.UpdateItemOpacity();
        }


        /// <summary>
        /// Visible items fade geometrically toward 0.2: 1, 0.8, 0.65, 0.5375 and so on. Read items
        /// are skipped unless all items are shown, so they do not use up a step.
        /// </summary>
        private void UpdateItemOpacity()
        {
            double x = 1;

            foreach (LearnItemModelView item in this.items)
            {
                if ( !item.IsRead || showAllItems )
                {
                    item.Opacity = x;
                    x = 0.2 + (x - 0.2)*0.75;
                }
            }
        }

        /// <summary>
        /// With no items this computes 0.0 divided by 0.0, which yields NaN.
        /// </summary>
        public double ReadItemPercent => (double)this.readItemCount / (double)this.items.Count;
    
        public Visibility Visibility => Visibility.Visible;
    }
}
