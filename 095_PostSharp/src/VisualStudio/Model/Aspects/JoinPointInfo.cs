/*
 * Models a single join point: the place where one advice of an aspect target applies to a
 * declaration, with its ordinal, semantic, description and lines of code avoided. The collection
 * keys each join point by itself, and because JoinPointInfo does not override Equals or
 * GetHashCode, distinct objects never collide. Unload removes the join point from its advice,
 * unloads that advice when no join points remain, and removes the reference from the solution.
 */
using System;
using System.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Aspects
{
    [DebuggerTypeProxy( typeof(EnumerableViewer<JoinPointInfo>) )]
    public class JoinPointInfoCollection : ConcurrentKeyedCollection<JoinPointInfo, JoinPointInfo>
    {
        protected override JoinPointInfo GetKeyForItem( JoinPointInfo item )
        {
            return item;
        }
    }

    public class JoinPointInfo : IAspectReference
    {
        DeclarationInfo IAspectReference.TargetDeclaration
        {
            get { return this.TargetDeclaration; }
        }

        public AspectClassInfo AspectClass
        {
            get { return this.AspectTarget.AspectClass; }
        }

        /// <summary>
        /// Comes from the advice, whereas an aspect target reports its aspect class declaration
        /// here.
        /// </summary>
        DeclarationInfo IAspectReference.AdviceDeclaration
        {
            get { return this.Advice.AdviceDeclaration; }
        }

        bool IAspectReference.IsTransformation
        {
            get { return true; }
        }

        public AspectTargetInfo AspectTarget
        {
            get;
            private set;
        }

        public DeclarationInfo TargetDeclaration
        {
            get;
            private set;
        }

        public AdviceInfo Advice
        {
            get;
            private set;
        }

        public int Ordinal
        {
            get;
            private set;
        }

        public string Semantic
        {
            get;
            private set;
        }

        public string Description
        {
            get;
            private set;
        }

        public int LinesOfCodeAvoided
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike the other reference types, a null description is stored as an empty string, so
        /// ToString and readers never see null.
        /// </summary>
        public JoinPointInfo( AspectTargetInfo aspectTarget, [Required] DeclarationInfo advisedDeclaration, AdviceInfo advice, int ordinal, string semantic, string description, int linesOfCodeAvoided )

        {
            this.AspectTarget = aspectTarget;
            this.TargetDeclaration = advisedDeclaration;
            this.Advice = advice;
            this.Ordinal = ordinal;
            this.Semantic = semantic;
            this.LinesOfCodeAvoided = linesOfCodeAvoided;
            this.Description = description ?? "";
        }

        /// <summary>
        /// The join point itself is the key in JoinPointInfoCollection. The count check follows
        /// removal, so removing the last join point is what triggers Advice.Unload.
        /// </summary>
        internal void Unload()
        {
            this.Advice.JoinPoints.RemoveKey( this );

            if ( this.Advice.JoinPoints.Count == 0 )
            {
                this.Advice.Unload();
            }

            this.AspectClass.Solution.RemoveAspectReference( this );
        }

        public override string ToString()
        {
            return String.Format( "JoinPoint Aspect={0}, Target={1}, Description={2}", this.AspectClass.AspectClassDeclaration.ToString(), this.TargetDeclaration.ToString(), this.Description );
        }
    }
}
