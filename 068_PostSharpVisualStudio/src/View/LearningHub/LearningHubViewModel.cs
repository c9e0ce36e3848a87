/*
 * Builds the view model behind a learning hub from an XML content document and remembers which
 * items the user has read. The constructor opens the "Learn" user-settings registry key, wraps
 * each Item element in a LearningItemViewModel, then calls Refresh. Refresh regroups every item
 * under its category, highest score first. Read state lives in the registry key, one value per
 * item id, so the key must stay open until Dispose closes it.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Sdk.CodeModel;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Xml;
using PostSharp.VisualStudio.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged]
    [PostSharp.Patterns.Threading.ThreadAffine]

    internal class LearningHubViewModel : IDisposable
    {


        /// <summary>
        /// Held for the instance's lifetime; every read-state method uses it, and Dispose nulls it
        /// after closing.
        /// </summary>
        [Reference]
        private PostSharp.Platform.IRegistryKey registryKey;

        

        public void Refresh()
        {
            SortItems();
        }


        [Child]
        private AdvisableCollection<LearningItemViewModel> items = new AdvisableCollection<LearningItemViewModel>();
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<LearningItemCategoryViewModel> categories = new AdvisableCollection<LearningItemCategoryViewModel>
            {
                new LearningItemCategoryViewModel(LearningItemCategory.AreaOfInterest, "Stay focused on your goals"),
                
                new LearningItemCategoryViewModel(LearningItemCategory.None, "Learn and grow"),
                
            };

        /// <summary>
        /// Rebuilds the grouping from scratch: category lists are emptied and scores recomputed
        /// before any item is placed, so repeated calls never duplicate entries.
        /// </summary>
        private void SortItems()
        {
            this.AreasOfInterest = new AreasOfInterestSet();
            Dictionary<LearningItemCategory, LearningItemCategoryViewModel> dict = new Dictionary<LearningItemCategory, LearningItemCategoryViewModel>();

            foreach (var category in categories)
            {
                category.Items.Clear();
                // Add throws on a repeated category; the two seeded categories are distinct.
                dict.Add(category.Category, category);
            }

            foreach (var item in this.items)
            {
                item.ComputeScore();
            }

            // Sort items.
            foreach( var item in this.items.OrderByDescending(i => i.Score).ToList())
            {
                // Every item's Category must be AreaOfInterest or None, or this lookup throws.
                dict[item.Category].Items.Add(item);
            }

        }

        

        
        /// <summary>
        /// Changed only by SetItemRead; it starts at zero and is not loaded from the registry.
        /// </summary>
        private int readItemCount;

        
        private bool showAllItems;

        public bool ShowAllItems
        {
            get { return this.showAllItems; }
            set { this.showAllItems = value; }
        }

        public string ShowItemsText
        {
            get
            {
                if (!this.ShowAllItems)
                {
                    return "Show all items";
                }
                else
                {
                    return "Hide read items";
                }
            }
        }

        
        private AreasOfInterestSet areasOfInterest;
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
            // An id with no stored value counts as unread, because the default 0 is returned.
            return (int)registryKey.GetValue(uniqueId, 0) != 0;
        }
        public void SetItemRead(string uniqueId, bool isRead)
        {
            // Marking read stores 1; marking unread removes the value, which IsItemRead then
            // treats as 0.
            if (isRead)
            {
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
            // With no items this is 0/0 in floating point, giving NaN.
            get { return ((double)this.readItemCount / (double)this.items.Count); }
        }

        public Visibility Visibility
        {
            get { return Visibility.Visible; }
        }
        [Child]
        public AreasOfInterestSet AreasOfInterest

        {
            get { return this.areasOfInterest; }
            private set { this.areasOfInterest = value; }
        }

        public AdvisableCollection<LearningItemCategoryViewModel> Categories
        {
            get { return this.categories; }
        }

        public LearningHubViewModel(XmlDocument document)
        {
            this.registryKey = PostSharp.Sdk.User.UserSettings.OpenRegistryKey(false, true, "Learn");

            var nodes = document.SelectNodes("/Content/LearningItems/Item");
            if (nodes != null)
            {
                // Items are numbered downward from the node count, so with three Item elements the
                // first gets 3 and the last gets 1.
                int i = nodes.Count;
                foreach (XmlElement element in nodes)
                {
                    LearningItemViewModel itemViewModel = new LearningItemViewModel(this, element, i);
                    this.items.Add(itemViewModel);
                    i--;
                }
            }


            // Refresh must run after all items are added, so that categories and AreasOfInterest
            // are filled.
            this.Refresh();
        }
    }
}
