/*
 * Describes one place where an advice applies under an aspect target: the advised declaration, the
 * advice, an ordinal, a semantic and a description. The aspect class and instance are read through
 * the owning target rather than stored. Unload removes the join point from its advice and unloads
 * the advice when none remain. It then removes the join point from the solution's aspect-reference
 * index, keyed by the advised declaration.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class JoinPointInfo : IAspectReference
    {

        DeclarationInfo IAspectReference.TargetDeclaration
        {
            get { return this.TargetDeclaration; }
        }

        public JoinPointInfo(AspectTargetInfo aspectTarget, DeclarationInfo advisedDeclaration, AdviceInfo advice, int ordinal, string semantic, string description)
        {
            AspectTarget = aspectTarget;
            TargetDeclaration = advisedDeclaration;
            Advice = advice;
            Ordinal = ordinal;
            Semantic = semantic;
            Description = description;
        }


        public AspectClassInfo AspectClass
        {
            get { return AspectTarget.AspectClass; }
        }

        public AspectInstanceInfo AspectInstance
        {
            get { return AspectTarget.AspectInstance; }
        }

        public AspectTargetInfo AspectTarget { get; private set; }

        
        /// <summary>
        /// The solution is reached through AspectTarget, then AspectInstance, then AspectClass, so
        /// AspectTarget must still be set. The join point stays in its target's JoinPoints list.
        /// </summary>
        internal void Unload()
        {
            Advice.JoinPoints.Remove(this);
            if (Advice.JoinPoints.Count == 0 )
            {
                Advice.Unload();
            }

            AspectClass.Solution.RemoveAspectReference(this);
        }

        public override string ToString()
        {
            return "JoinPoint:" + this.AspectClass.AspectClassDeclaration.ToString();
        }
        public DeclarationInfo TargetDeclaration { get; private set; }
        public AdviceInfo Advice { get; private set; }
        public int Ordinal { get; private set; }
        public string Semantic { get; private set; }
        public string Description { get; private set; }
    }

    [DebuggerTypeProxy(typeof(EnumerableViewer<JoinPointInfo>))]
    class JoinPointInfoCollection : System.Collections.ObjectModel.Collection<JoinPointInfo>
    {
    }
}
