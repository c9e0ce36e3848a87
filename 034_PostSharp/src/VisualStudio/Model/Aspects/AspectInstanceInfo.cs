/*
 * Models aspect instances: each AspectInstanceInfo links an AspectInfo to the code location where
 * it is defined and holds its targets. An instance may start unresolved, for example at a
 * FileLocation, and is switched once to a DeclarationInfo by ResolveTargetDeclaration. Unload
 * detaches the instance from its aspect. AspectInstanceInfoCollection keys instances by Id for
 * lookup while keeping a sortable order.
 */
using PostSharp.VisualStudio.Model.Code;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class FileLocation : ICodeLocation
    {
        public FileLocation(string file, int line, int column)
        {
            this.File = file;
            this.Line = line;
            this.Column = column;
        }

        public string File { get; private set; }

        public int Line { get; private set; }

        public int Column { get; private set; }
    }

    public class AspectInstanceInfo
    {
        readonly AspectTargetInfoCollection targets = new AspectTargetInfoCollection();

        public AspectInstanceInfo( AspectInfo aspect, ICodeLocation definedOn, string id, bool resolved )
        {
            this.Aspect = aspect;
            this.DefinedOn = definedOn;
            this.Id = id;
            this.IsResolved = resolved;
        }


        public AspectTargetInfoCollection Targets
        {
            get { return this.targets; }
        }

        public AspectInfo Aspect { get; private set; }

        public ICodeLocation DefinedOn { get; private set; }

        public string Id { get; private set; }

        /// <summary>
        /// When the last instance is removed, the aspect itself is unloaded too, so an aspect is
        /// not left with no instances.
        /// </summary>
        public void Unload()
        {
            Aspect.Instances.Remove( this );
            if ( Aspect.Instances.Count == 0 )
            {
                Aspect.Unload();
            }
        }

        public override string ToString()
        {
            return "AspectInstance:" + Aspect.AspectDeclaration.ToString();
        }


        public void ResolveTargetDeclaration(DeclarationInfo targetDeclaration)
        {
            // Resolution happens only once; a second call throws instead of replacing the
            // declaration.
            if ( this.IsResolved )
                throw new InvalidOperationException();

            this.DefinedOn = targetDeclaration;
            this.IsResolved = true;
        }

        public bool IsResolved { get; private set; }
    }

    [DebuggerTypeProxy(typeof(EnumerableViewer<AspectInstanceInfo>))]
    public class AspectInstanceInfoCollection : KeyedCollection<string, AspectInstanceInfo>
    {
        public void AddRange(AspectInstanceInfoCollection instances)
        {
            // KeyedCollection.Add throws on a duplicate Id, and instances added before the
            // duplicate stay in the collection.
            foreach (AspectInstanceInfo instance in instances) this.Add(instance);
        }

        /// <summary>
        /// Sorts the underlying list in place; Id lookups are unaffected because the key dictionary
        /// does not depend on order.
        /// </summary>
        public void Sort(IComparer<AspectInstanceInfo> comparer)
        {
            ((List<AspectInstanceInfo>)this.Items).Sort(comparer);
        }

        protected override string GetKeyForItem(AspectInstanceInfo item)
        {
            return item.Id;
        }

        public AspectInstanceInfo GetItem(string id)
        {
            // KeyedCollection creates its dictionary lazily, so it is null while nothing has been
            // added; an unknown id also returns null.
            if (this.Dictionary == null) return null;

            AspectInstanceInfo item;
            this.Dictionary.TryGetValue(id, out item);
            return item;
        }
    }
}
