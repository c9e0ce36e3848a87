using __NotifyPropertyChangedAttribute = PostSharp.Patterns.Model.NotifyPropertyChangedAttribute;
using __ReferenceAttribute = PostSharp.Patterns.Model.ReferenceAttribute;
using __ChildAttribute = PostSharp.Patterns.Model.ChildAttribute;
using __ThreadAffineAttribute = PostSharp.Patterns.Threading.ThreadAffineAttribute;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using Microsoft.Win32;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;

// ReSharper disable once CheckNamespace

namespace PostSharp.VisualStudio.View.Learn
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class RootModelView : IDisposable
    {
        [__ChildAttribute]
        private AdvisableCollection<LearnItemModelView> items;

        [__ReferenceAttribute]
        private RegistryKey registryKey;

        private int readItemCount;
        private bool showAllItems;

        public RootModelView( XmlDocument document )
        {
            this.items = new AdvisableCollection<LearnItemModelView>();

            // Open the registry key
            this.registryKey = UserSettings.OpenRegistryKey( false, true, "Learn" );

            foreach ( XmlElement element in document.SelectNodes( "/Content/LearningItems/Item" ) )
            {
                LearnItemModelView item = new LearnItemModelView( this, element );
                this.items.Add( item );

            }

            this.UpdateItemOpacity();

        }

        public IList<LearnItemModelView> Items
        {
            get { return this.items; }
        }

        public bool ShowAllItems
        {
            get { return this.showAllItems; }

            set { this.showAllItems = value; }
        }

        public string ShowItemsText
        {
            get { return this.ShowAllItems ? "Hide read items" : "Show all items"; }
        }

        public void Dispose()
        {
            if ( this.registryKey != null )
            {
                this.registryKey.Close();
                this.registryKey = null;
            }
        }

        public bool IsItemRead( string uniqueId )
        {
            int value = (int) this.registryKey.GetValue( uniqueId, 0 );
            return value != 0;
        }

        public void SetItemRead( string uniqueId, bool isRead )
        {
            if ( isRead )
            {
                this.readItemCount++;
                this.registryKey.SetValue( uniqueId, 1 );
            }
            else
            {
                this.readItemCount--;
                this.registryKey.DeleteValue( uniqueId, false );
            }

            this.UpdateItemOpacity();
        }

        private void UpdateItemOpacity()
        {
            double opacity = 1;

            foreach ( var item in this.items )
            {
                if ( !item.IsRead || this.ShowAllItems )
                {
                    item.Opacity = opacity;
                    opacity = 0.2 + ( opacity - 0.2 ) * 0.75;
                }
            }
        }

        public double ReadItemPercent
        {
            get { return ((double) this.readItemCount / (double) this.items.Count); }
        }

        public Visibility Visibility
        {
            get
            {
                return Visibility.Visible;
            }
        }
    }
}
