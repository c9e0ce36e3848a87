/*
 * Builds a learning hub view model from an XML document: each /Content/LearningItems/Item element
 * becomes an item, and every Refresh rescores the items and regroups them, highest score first,
 * under two fixed categories. Each item's read state lives as a value in a registry key opened by
 * the constructor and closed by Dispose. Read lookups and updates go through that key, so they
 * must not run after Dispose.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Platform;
using PostSharp.Settings.Licensing;
using PostSharp.Sdk.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class LearningHubViewModel : IDisposable
    {
        /// <summary>
        /// Owns the item view models as aggregation children; the categories below only hold
        /// references to them.
        /// </summary>
        [Child]
        AdvisableCollection<LearningItemViewModel> items = new AdvisableCollection<LearningItemViewModel>();
        #region References

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        AdvisableCollection<LearningItemCategoryViewModel> categories = new AdvisableCollection<LearningItemCategoryViewModel>
        {
            new LearningItemCategoryViewModel(LearningItemCategory.AreaOfInterest, "Stay focused on your goals"),
            new LearningItemCategoryViewModel(LearningItemCategory.None, "Learn and grow")
        };

        #endregion

        int readItemCount;

        bool showAllItems;

        public LearningHubViewModel(XmlDocument document)
        {
            this.registryKey = UserSettings.OpenRegistryKey(false, true, "Learn");

            XmlNodeList itemNodes = document.SelectNodes("/Content/LearningItems/Item");
            if (itemNodes != null)
            {
                // Document order becomes descending numbers: with three Item elements, the first
                // gets 3, then 2, then 1.
                int order = itemNodes.Count;
                foreach (XmlElement itemElement in itemNodes)
                {
                    LearningItemViewModel item = new LearningItemViewModel(this, itemElement, order);
                    this.items.Add(item);
                    order--;
                }
            }

            this.Refresh();
        }

        public void Refresh()
        {
            this.SortItems();
        }

        private void SortItems()
        {
            // Replaced with a new set on every sort rather than reused.
            this.AreasOfInterest = new AreasOfInterestSet();

            Dictionary<LearningItemCategory, LearningItemCategoryViewModel> mapping = new Dictionary<LearningItemCategory, LearningItemCategoryViewModel>();
            foreach (LearningItemCategoryViewModel category in this.categories)
            {
                category.Items.Clear();
                // Add throws on a repeated category, so the fixed category list must stay free of
                // duplicates.
                mapping.Add(category.Category, category);
            }

            foreach (LearningItemViewModel item in this.items)
            {
                item.ComputeScore();
            }

            // Items with equal scores keep their collection order because OrderByDescending is a
            // stable sort.
            foreach (LearningItemViewModel item in this.items.OrderByDescending(i => i.Score).ToList())
            {
                // An item whose category is neither of the two listed categories makes this
                // indexer throw KeyNotFoundException.
                mapping[item.Category].Items.Add(item);
            }
        }

        public bool ShowAllItems
        {
            get { return this.showAllItems; }
            set
            {
                this.showAllItems = value;
            }
        }

        public string ShowItemsText
        {
            get { return this.ShowAllItems ? "Hide read items" : "Show all items"; }
        }

        [Child]
        public AreasOfInterestSet AreasOfInterest { get; private set; }

        public AdvisableCollection<LearningItemCategoryViewModel> Categories
        {
            get { return this.categories; }
        }

        [Reference]
        IRegistryKey registryKey;

        /// <summary>
        /// A second call does nothing because the key is nulled after closing.
        /// </summary>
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
            // A missing value defaults to 0, so items never marked count as unread.
            return (int) this.registryKey.GetValue(uniqueId, 0) != 0;
        }

        public void SetItemRead(string uniqueId, bool isRead)
        {
            if (isRead)
            {
                // The counter moves by one on each call, whatever the item's previous state.
                this.readItemCount++;
                this.registryKey.SetDWordValue(uniqueId, 1);
            }
            else
            {
                this.readItemCount--;
                this.registryKey.DeleteValue(uniqueId, false);
            }
        }

        public double ReadItemPercent
        {
            // Divides the counter by all items, for example 2 of 8 gives 0.25; with no items the
            // double division yields NaN or infinity rather than throwing.
            get { return (double)this.readItemCount / (double)this.items.Count; }
        }

        public Visibility Visibility
        {
            get { return Visibility.Visible; }
        }
    }
}
