/*
 * Keeps aspect instances keyed by Id and tracks each instance's class, location and whether its
 * target is resolved. An instance removes itself from its class's instance list on unload, and the
 * class is unloaded once that list is empty.
 */
using PostSharp.VisualStudio.Model.Code;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [System.Diagnostics.DebuggerTypeProxy(typeof(EnumerableViewer<AspectInstanceInfo>))]
    public class AspectInstanceInfoCollection : KeyedCollection<string, AspectInstanceInfo>
    {
        public void AddRange( AspectInstanceInfoCollection instances )
        {
            foreach ( AspectInstanceInfo instance in instances )
            {
                // Add throws on a duplicate Id, leaving earlier instances already added.
                this.Add( instance );
            }
        }

        /// <summary>
        /// Collection&lt;T&gt; stores a List by default, so the cast holds; sorting reorders items
        /// without changing their keys.
        /// </summary>
        public void Sort( IComparer<AspectInstanceInfo> comparer )
        {
            ((List<AspectInstanceInfo>) this.Items).Sort( comparer );
        }

        protected override string GetKeyForItem( AspectInstanceInfo item )
        {
            return item.Id;
        }

        public AspectInstanceInfo GetItem( string id )
        {
            // KeyedCollection builds its lookup dictionary only when the first item is added, so
            // an empty collection returns null here.
            if ( this.Dictionary == null )
            {
                return null;
            }
            else
            {
                AspectInstanceInfo item;
                // On a miss, TryGetValue leaves item null, so unknown ids return null.
                this.Dictionary.TryGetValue( id, out item );
                return item;
            }
        }
    }

    public class AspectInstanceInfo 
    {
        private readonly AspectTargetInfoCollection targets = new AspectTargetInfoCollection();
        
        public AspectInstanceInfo( AspectClassInfo aspectClass, ICodeLocation definedOn, string id, bool resolved )
        {
            this.AspectClass = aspectClass;
            this.DefinedOn = definedOn;
            // Id is the key used by AspectInstanceInfoCollection.
            this.Id = id;
            this.IsResolved = resolved;
        }

        public AspectTargetInfoCollection Targets
        {
            get { return this.targets; }
        }

        public AspectClassInfo AspectClass
        {
            get;
            private set;
        }

        public ICodeLocation DefinedOn
        {
            get;
            private set;
        }

        public string Id
        {
            get;
            private set;
        }

        public void Unload()
        {
            this.AspectClass.Instances.Remove( this );
            // Dropping the last instance also unloads the class.
            if ( this.AspectClass.Instances.Count == 0 )
            {
                this.AspectClass.Unload();
            }
        }

        public override string ToString()
        {
            return "AspectInstance:" + this.AspectClass.AspectClassDeclaration.ToString();
        }

        public void ResolveTargetDeclaration( DeclarationInfo targetDeclaration )
        {
            // Resolution happens once, replacing DefinedOn with the target declaration; a second
            // call throws.
            if ( this.IsResolved )
            {
                throw new InvalidOperationException();
            }

            this.DefinedOn = targetDeclaration;
            this.IsResolved = true;
        }

        public bool IsResolved
        {
            get;
            private set;
        }
    }
}
