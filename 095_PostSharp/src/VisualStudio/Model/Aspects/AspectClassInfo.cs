/*
 * Represents an aspect class within a solution, along with the concurrent collection that keys
 * these classes by their declaration. Each class owns its aspect instances and its advices. Unload
 * removes the class from the solution's aspect class collection, and AspectInstanceInfo calls it
 * once the class's last instance is removed.
 */
using System.ComponentModel;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [System.Diagnostics.DebuggerTypeProxy(typeof(EnumerableViewer<AspectClassInfo>))]
    public class AspectClassInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectClassInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AspectClassInfo item )
        {
            return item.AspectClassDeclaration;
        }

        /// <summary>
        /// Checks by key only, so it is true when another class object with an equal declaration is
        /// stored, not just this one.
        /// </summary>
        public bool ContainsSameKey( AspectClassInfo item )
        {
            return this.Contains( this.GetKeyForItem( item ) );
        }

        /// <summary>
        /// Returns null instead of throwing when no class is stored under the declaration.
        /// </summary>
        public AspectClassInfo this[DeclarationInfo aspectClass]
        {
            get
            {
                if ( this.Dictionary == null )
                {
                    return null;
                }
                else
                {
                    AspectClassInfo item;
                    this.Dictionary.TryGetValue( aspectClass, out item );
                    return item;
                }
            }
        }
    }

    public class AspectClassInfo
    {
        private readonly AspectInstanceInfoCollection instances = new AspectInstanceInfoCollection();
        private readonly AdviceInfoCollection advices = new AdviceInfoCollection();
     
        public AspectClassInfo( SolutionInfo solution, DeclarationInfo declaration )
        {
            this.Solution = solution;
            this.AspectClassDeclaration = declaration;
        }

        /// <summary>
        /// Hidden from property grids; the collection is created with the object and never
        /// replaced.
        /// </summary>
        [Browsable( false )]
        public AspectInstanceInfoCollection Instances
        {
            get { return this.instances; }
        }

        public SolutionInfo Solution
        {
            get;
            private set;
        }

        public DeclarationInfo AspectClassDeclaration
        {
            get;
            private set;
        }

        public AdviceInfoCollection Advices
        {
            get { return this.advices; }
        }

        public override string ToString()
        {
            return "AspectClass:" + this.AspectClassDeclaration.ToString();
        }

        internal void Unload()
        {
            this.Solution.AspectClasses.Remove( this );
        }
    }
}
