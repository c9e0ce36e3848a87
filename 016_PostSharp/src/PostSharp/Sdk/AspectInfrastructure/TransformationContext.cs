#region Using Directives

using System;

using PostSharp.Sdk.CodeModel;

#endregion

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Represents a transformation context.
    /// </summary>
    public class TransformationContext : ICloneable
    {
        private MethodSemantics methodSemantic;
        private int ordinal;
        private MetadataDeclaration originalTargetElement;
        private MetadataDeclaration targetElement;
        private PipelineTransversalState transversalState;
        private bool mustAddSymJoinPoint;

        internal TransformationContext( MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement
            , MethodSemantics semantic, PipelineTransversalState transversalState
            )
        {
            this.TargetElement = targetElement;
            this.OriginalTargetElement = originalTargetElement;
            this.TransversalState = transversalState;
            this.MethodSemantic = semantic;
        }



        /// <summary>
        /// Gets or sets the semantic of the transformation. This property is valid only when the target of the
        /// transformation is a method.
        /// </summary>
        public MethodSemantics MethodSemantic
        {
            get { return this.methodSemantic; }
            private set { this.methodSemantic = value; }
        }

        /// <summary>
        /// Gets the ordinal number of the aspect in the process of weaving all such aspects.
        /// </summary>
        public int Ordinal
        {
            get { return this.ordinal; }
            internal set { ordinal = value; }
        }

        /// <summary>
        /// Gets the element on which the transformation is applied. When the target element of a transformation
        /// is transformed by a previous aspect with instruction only, the <see cref="OriginalTargetElement"/>
        /// is of type <see cref="MethodBodyValue"/>, while this propety will equal the <see cref="MethodDefDeclaration"/>.
        /// To verify as earlier as possible that the body transformer will be applied, the coder can verify that
        /// <see cref="OriginalTargetElement" /> is a <see cref="MethodBodyValue" />. However, this method may
        /// have passed thought MethodCallInstructionTransformation.
        /// </summary>
        /// <remarks>
        /// This property is not necessarily equal to the declaration of the element
        /// to which the transformation is applied, but it a is declaration corresponding to the same original element:
        /// for instance, if you have applied a method boundary aspect to the declaration and then intend to
        /// applied a method body transformation to the instuction block, this property will return the declaration
        /// as transformed by the method boundary aspect.
        /// </remarks>
        public MetadataDeclaration OriginalTargetElement
        {
            get { return this.originalTargetElement; }
            private set { this.originalTargetElement = value; }
        }


        /// <summary>
        /// Gets a value indicating the current element of the code model on which the transformation is applied.
        /// </summary>
        /// <remarks>
        /// This property is not necessarily equal to the declaration of the element
        /// to which the transformation is applied, but it a is declaration corresponding to the same original element:
        /// for instance, if you have applied a method boundary aspect to the declaration and then intend to
        /// applied a method body transformation to the instruction block, this property will return the declaration
        /// as transformed by the method boundary aspect.
        /// </remarks>
        public MetadataDeclaration TargetElement
        {
            get { return this.targetElement; }
            private set { this.targetElement = value; }
        }

        /// <summary>
        /// Gets a value indicating to which portion of the <see cref="TargetElement"/> the transformation
        /// applies. This property should not be confused with the <see cref="MethodSemantic"/>.
        /// </summary>
        public PipelineTransversalState TransversalState
        {
            get { return this.transversalState; }
            private set { this.transversalState = value; }
        }

        /// <summary>
        /// Gets or set a value indicating whether the current instruction set is a sequence point and must be bound in
        /// symbols ugin a <see cref="JoinPointDeclaration"/>. Should be set only by an aspect framework, not by
        /// a transformation code. In methods bodies, the binding of the instruction to the current
        /// <see cref="JoinPointDeclaration"/> is done by the backend.
        /// </summary>
        public bool MustAddSymJoinPoint
        {
            get { return this.mustAddSymJoinPoint; }
            internal set { this.mustAddSymJoinPoint = value; }
        }


        #region ICloneable Members

        /// <summary>
        /// Makes a shallow clone of the context.
        /// </summary>
        /// <returns></returns>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion
    }
}
