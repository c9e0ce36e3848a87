/*
 * Models one aspect instance applied to one declaration, the join points that application
 * produces, and a per-instance collection keyed by target declaration. An AspectTargetInfo also
 * serves as an IAspectReference, reporting the aspect's own declaration as the advice. Unload
 * detaches the target in both directions: up through its instance, and down through every join
 * point. It then removes itself from the solution. EnumerableViewer gives the debugger an array
 * snapshot of these collections.
 */
using PostSharp.VisualStudio.Model.Code;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.Aspects
{
    public class AspectTargetInfo : IAspectReference
    {
        public AspectTargetInfo( AspectInstanceInfo aspectInstance, DeclarationInfo targetDeclaration, string tags)
        {
            this.AspectInstance = aspectInstance;
            this.TargetDeclaration = targetDeclaration;
            this.Tags = tags;
        }

        /// <summary>
        /// Filled externally. Each join point here is unloaded when this target unloads.
        /// </summary>
        public JoinPointInfoCollection JoinPoints { get; } = new JoinPointInfoCollection();

        public AspectInfo Aspect
        {
            get { return AspectInstance.Aspect; }
        }

        public AspectInstanceInfo AspectInstance { get; private set; }

        /// <summary>
        /// For a target reference, the target is the object itself. JoinPointInfo returns its
        /// owning target instead.
        /// </summary>
        public AspectTargetInfo AspectTarget
        {
            get { return this; }
        }

        DeclarationInfo IAspectReference.AdviceDeclaration
        {
            get { return Aspect.AspectDeclaration; }
        }

        /// <summary>
        /// Targets always count as transformations, and they carry no semantic string.
        /// </summary>
        bool IAspectReference.IsTransformation
        {
            get { return true; }
        }

        string IAspectReference.Semantic
        {
            get { return null; }
        }

        public int LinesOfCodeAvoided { get; set; }

  

        public DeclarationInfo TargetDeclaration { get; private set; }

        public string Tags { get; }

        /// <summary>
        /// Order of effects: leave the instance's Targets first, possibly unloading the instance
        /// and then the aspect. Next unload each join point, which may unload its advice. Finally
        /// drop this reference from the solution.
        /// </summary>
        internal void Unload()
        {
            AspectInstance.Targets.Remove(this);
            if (AspectInstance.Targets.Count == 0)
            {
                AspectInstance.Unload();
            }

            foreach (JoinPointInfo joinPoint in this.JoinPoints)
            {
                joinPoint.Unload();
            }

            this.Aspect.Solution.RemoveAspectReference(this);
        }

        public override string ToString()
        {
            return "AspectTarget:" + Aspect.AspectDeclaration.ToString();
        }
    }

    [DebuggerTypeProxy(typeof(EnumerableViewer<AspectTargetInfo>))]
    public class AspectTargetInfoCollection : ConcurrentKeyedCollection<DeclarationInfo, AspectTargetInfo>
    {
        /// <summary>
        /// Keyed by declaration, so one instance has at most one target entry per declaration.
        /// </summary>
        protected override DeclarationInfo GetKeyForItem(AspectTargetInfo item)
        {
            return item.TargetDeclaration;
        }
    }

    class EnumerableViewer<T>
    {
        private readonly T[] array;

        public EnumerableViewer(IEnumerable<T> collection)
        {
            // Copies the sequence once into an array, so the debugger shows a fixed snapshot.
            this.array = new List<T>(collection).ToArray();
        }

        public T[] Values
        {
            get { return this.array; }
        }
    }
}
