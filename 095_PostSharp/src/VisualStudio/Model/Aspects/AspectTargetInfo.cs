/*
 * Represents one declaration targeted by an aspect instance, together with the join points that
 * instance produced on it; targets are keyed by target declaration.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [DebuggerTypeProxy( typeof(EnumerableViewer<AspectTargetInfo>) )]
    public class AspectTargetInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectTargetInfo>
    {
        protected override DeclarationInfo 
            GetKeyForItem( AspectTargetInfo item )
        {
            return item.TargetDeclaration;
        }
    }

    /// <summary>
    /// Reported through IAspectReference as a transformation whose advice declaration is the aspect
    /// class declaration.
    /// </summary>
    public class AspectTargetInfo : IAspectReference
    {
        private readonly JoinPointInfoCollection joinPoints = new JoinPointInfoCollection();

        public AspectTargetInfo( AspectInstanceInfo aspectInstance, DeclarationInfo targetDeclaration )
        {
            this.AspectInstance = aspectInstance;
            this.TargetDeclaration = targetDeclaration;
        }

        public JoinPointInfoCollection JoinPoints
        {
            get { return this.joinPoints; }
        }

        public AspectClassInfo AspectClass
        {
            get { return this.AspectInstance.AspectClass; }
        }

        public AspectInstanceInfo AspectInstance
        {
            get;
            private set;
        }

        public AspectTargetInfo AspectTarget
        {
            get { return this; }
        }

        DeclarationInfo IAspectReference.AdviceDeclaration
        {
            get { return this.AspectClass.AspectClassDeclaration; }
        }

        bool IAspectReference.IsTransformation
        {
            get { return true; }
        }

        string IAspectReference.Semantic
        {
            get { return null; }
        }

        /// <summary>
        /// Unlike most properties in this model it has a public setter, so its value can change
        /// after construction.
        /// </summary>
        public int LinesOfCodeAvoided
        {
            get;
            set;
        }

        public DeclarationInfo TargetDeclaration
        {
            get;
            private set;
        }

        /// <summary>
        /// Tears down in a fixed order. First it detaches from the instance, which cascades to the
        /// instance and class when this was the last target. Next it unloads each join point, which
        /// removes it from its advice and may unload that advice. Finally it removes this target
        /// from the solution's aspect references. The join points stay in this target's own
        /// collection.
        /// </summary>
        internal void Unload()
        {
            this.AspectInstance.Targets.Remove( this );
        
            if ( this.AspectInstance.Targets.Count == 0 )
            {
                this.AspectInstance.Unload();
            }

            foreach ( var joinPoint in this.joinPoints )
            {
                joinPoint.Unload();
            }

            this.AspectClass.Solution.RemoveAspectReference( this );
        }

        public override string ToString()
        {
            return "AspectTarget:" + this.AspectClass.AspectClassDeclaration.ToString();
        }
    }
}
