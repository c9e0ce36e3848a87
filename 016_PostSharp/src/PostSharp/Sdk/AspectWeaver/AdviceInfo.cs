using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using AdviceInstance=PostSharp.Aspects.Advices.AdviceInstance;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Helper class containing information about an advice to apply to a code element.
    /// </summary>
    /// <remarks>
    /// <para>An <see cref="AdviceInfo"/> contains information about an advice, but not about the target element it should
    /// be applied to (apart from a reference). Therefore, an <see cref="AdviceInfo"/> instance can be applied
    /// to multiple elements.</para>
    /// <para>An advice is always defined by an annotation, but some declarative advices may specify that the advice is in fact
    /// already implemented in a custom attribute or an aspect. In this case, it is the attribute (or the aspect) that actually
    /// defines the advice, and <see cref="Annotation"/> is ignored.
    /// </para>
    /// </remarks>
    public class AdviceInfo
    {
        private readonly MetadataDeclaration targetElement;
        private AdviceParameterBinding[] parameterTable;
        private MultiDictionary<Type, AdviceParameterBinding> parameterDictionary;
        private SymJoinPointAttributes adviceAttributes;
        private AdviceInstance adviceInstance;
        private IAnnotationInstance annotation;
        private GenericMap genericContext;
        private ITypeSignature adviceType;

        /// <summary>
        /// Initializes a new <see cref="AdviceInfo"/> instance based on an annotation instance..
        /// </summary>
        /// <param name="annotationInstance">Imperative annotation defining the advice.</param>
        /// <param name="genericContext">Generic context (for generic instances).</param>
        public AdviceInfo(IAnnotationInstance annotationInstance, GenericMap genericContext)
        {
            Annotation = annotationInstance;
            GenericContext = genericContext;
            AdviceType = annotationInstance.Value.Constructor.DeclaringType;
        }

        /// <summary>
        /// Initializes a new <see cref="AdviceInfo"/> instance based on an attribute implementing
        /// the advice.
        /// </summary>
        /// <param name="adviceInstance">Advice instance implementing the advice.</param>
        /// <param name="targetElement">Element the advice is applied to.</param>
        /// <param name="genericContext">Generic context (for generic instances).</param>
        /// <param name="module">Metadata declaration of the current module.</param>
        internal AdviceInfo(AdviceInstance adviceInstance, MetadataDeclaration targetElement, GenericMap genericContext,
                            ModuleDeclaration module)
        {
            GenericContext = genericContext;
            this.targetElement = targetElement;
            AdviceInstance = adviceInstance;
            AdviceType = module.FindType(adviceInstance.GetType());
        }

 
        /// <summary>
        /// Computes the attributes of the join point advised by the current advice.
        /// </summary>
        internal void ComputeJoinPointAttributes(Project project, int? linesOfCodeAvoidedForRuntimeProcesses)
        {
            this.adviceAttributes = new SymJoinPointAttributes();

            // Set attributes from annotation
            if (this.Annotation != null)
            {
                MemberValuePair mvDescription = this.Annotation.Value.NamedArguments["Description"];
                if (mvDescription != null)
                    this.adviceAttributes.Description = (string)mvDescription.Value.Value;

                MemberValuePair mvLoc = this.Annotation.Value.NamedArguments["LinesOfCodeAvoided"];
                if (mvLoc != null)
                    this.adviceAttributes.LinesOfCodeAvoided = (int)mvLoc.Value.Value;
            }
            else
            {
                this.adviceAttributes.Description = this.AdviceInstance.Description;
                this.adviceAttributes.LinesOfCodeAvoided = this.AdviceInstance.LinesOfCodeAvoided;
            }

            // If no LOC has been specified, try to find the LOC of aspect instances depending on methods.
            if ( !this.adviceAttributes.LinesOfCodeAvoided.HasValue )
            {
                // First, use the table provided by the caller.

                if ( linesOfCodeAvoidedForRuntimeProcesses.HasValue )
                {
                    this.adviceAttributes.LinesOfCodeAvoided = linesOfCodeAvoidedForRuntimeProcesses;
                    return;
                }

                // Try to get it from the lines-of-code metrics task.
                MethodDefDeclaration methodDef = this.TargetElement as MethodDefDeclaration;
                if ( methodDef != null && methodDef.HasBody )
                {
                    LinesOfCodeMetricsTask locCalcTask = project.GetTask<LinesOfCodeMetricsTask>( true );
                    if (locCalcTask != null)
                    {
                        this.adviceAttributes.LinesOfCodeAvoided =
                            locCalcTask.EstimateLinesAvoided( methodDef ).Y;
                    }
                }
            }
        }

        /// <summary>
        /// Gets an <see cref="AdviceInstance"/>, if the advice is specified in an attribute, otherwise null.
        /// </summary>
        public AdviceInstance AdviceInstance
        {
            get { return this.adviceInstance; }
            private set { this.adviceInstance = value; }
        }

        /// <summary>
        /// Gets the <see cref="IAnnotationInstance"/> that defines the advice, if the advice is defined by
        /// and annotation, otherwise <b>null</b>.
        /// </summary>
        public IAnnotationInstance Annotation
        {
            get { return this.annotation; }
            private set { this.annotation = value; }
        }

        /// <summary>
        /// Gets the <see cref="GenericMap"/> when the advised element is a generic instance, otherwise null.
        /// </summary>
        public GenericMap GenericContext
        {
            get { return this.genericContext; }
            private set { this.genericContext = value; }
        }

        /// <summary>
        /// Gets the target element of the current advice (last element in the inheritance chain).
        /// </summary>
        public MetadataDeclaration TargetElement
        {
            get {
                if (this.AdviceInstance == null)
                    return this.Annotation.TargetElement;

                return this.targetElement;
            }
        }

        /// <summary>
        /// Gets the type of the aspect/attribute defining the current advice.
        /// </summary>
        /// <remarks>
        /// If the advice is defined by an annotation, this is the advising attribute, otherwise
        /// this is the attribute on which the advice is specified.
        /// </remarks>
        public ITypeSignature AdviceType
        {
            get { return this.adviceType; }
            private set { this.adviceType = value; }
        }


        /// <summary>
        /// Gets the name of the current advice.
        /// </summary>
        internal string GetAdviceName()
        {
            if (this.Annotation != null)
            {
                IMethod method = (IMethod)this.Annotation.Value.Constructor;
                return method.DeclaringType.Name;
            }

            return adviceInstance.GetType().FullName;
        }

        /// <summary>
        /// Gets the attributes of the advised element.
        /// </summary>
        internal SymJoinPointAttributes GetJoinPointAttributes()
        {
            return adviceAttributes;
        }

        internal void AddParameterBinding(AdviceParameterBinding parameter)
        {
            if (this.parameterDictionary == null)
            {
                this.parameterDictionary = new MultiDictionary<Type, AdviceParameterBinding>();
                this.parameterTable = new AdviceParameterBinding[4];
            }


            this.parameterDictionary.Add(parameter.Attribute.GetType(), parameter);

            int parameterOrdinal = parameter.Parameter.Ordinal;
            if (this.parameterTable.Length <= parameterOrdinal)
                Array.Resize(ref this.parameterTable, parameterOrdinal * 2);

            this.parameterTable[parameterOrdinal] = parameter;
        }

        public AdviceParameterBinding[] GetParameters()
        {
            return this.parameterTable;
        }

        public AdviceParameterBinding GetFirstParameter(Type type)
        {
            if (!HasParameter)
                return null;


            MultiDictionary<Type, AdviceParameterBinding>.Header header;

            if ( !this.parameterDictionary.InternalTryGetValue( type, out header ) )
                return null;

            return header.Items[0];
        }

        public AdviceParameterBinding GetParameter(int index)
        {
            if (!HasParameter)
                return null;

            return this.parameterTable[index];
        }

        public AdviceParameterBinding[] GetParameters(Type attributeType)
        {
            if (!HasParameter)
                return EmptyArray<AdviceParameterBinding>.GetInstance();

            return this.parameterDictionary.GetArrayByKey(attributeType);
        }

        public ICollection<Type> GetParameterTypes()
        {
            if (!HasParameter)
                return EmptyArray<Type>.GetInstance();

            return this.parameterDictionary.Keys;
        }

        public bool HasParameter
        {
            get { return !(this.parameterDictionary == null); }
        }
  
    }
}
