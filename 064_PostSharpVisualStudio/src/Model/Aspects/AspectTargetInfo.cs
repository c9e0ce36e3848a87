/*
 * Ties one aspect instance to one concrete target declaration and owns the join points produced
 * there. It implements IAspectReference with itself as AspectTarget and a null semantic. Unload
 * removes the target from its instance and unloads the instance once it is empty. It then unloads
 * every join point and drops this target's entry from the solution's aspect-reference index.
 */
using System.Collections.Generic;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class AspectTargetInfo : IAspectReference
    {
        private readonly JoinPointInfoCollection joinPoints = new JoinPointInfoCollection();

        public AspectTargetInfo(AspectInstanceInfo aspectInstance, DeclarationInfo targetDeclaration)
        {
            AspectInstance = aspectInstance;
            TargetDeclaration = targetDeclaration;
        }

        public JoinPointInfoCollection JoinPoints
        {
            get { return this.joinPoints; }
        }

        public AspectClassInfo AspectClass
        {
            get { return AspectInstance.AspectClass; }
        }

        public AspectInstanceInfo AspectInstance { get; private set; }

        public AspectTargetInfo AspectTarget
        {
            get { return this; }
        }

        string IAspectReference.Semantic
        {
            get { return null; }
        }

        public DeclarationInfo TargetDeclaration { get; private set; }

        /// <summary>
        /// Enumerating joinPoints while unloading works because JoinPointInfo.Unload removes the
        /// join point from its advice's list, not from this one. The join points stay listed here
        /// afterwards.
        /// </summary>
        internal void Unload()
        {
            AspectInstance.Targets.Remove( this );
            if ( AspectInstance.Targets.Count == 0 )
            {
                AspectInstance.Unload();
            }

            foreach (JoinPointInfo joinPointInfo in this.joinPoints)
            {
                joinPointInfo.Unload();
            }

            // Removal uses this target's TargetDeclaration unique id, the same key the reference
            // was indexed under.
            AspectClass.Solution.RemoveAspectReference(this);

        }

        public override string ToString()
        {
            return "AspectTarget:" + this.AspectClass.AspectClassDeclaration.ToString();
        }
    }


    [DebuggerTypeProxy(typeof(EnumerableViewer<AspectTargetInfo>))]
    class AspectTargetInfoCollection : System.Collections.ObjectModel.Collection<AspectTargetInfo>
    {
    }
}
