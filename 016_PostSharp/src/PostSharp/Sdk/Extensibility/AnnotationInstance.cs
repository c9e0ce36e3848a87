#pragma warning disable 1591

using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Reflection;
using PostSharp.Sdk.Serialization;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Extensibility;
using Tvp = PostSharp.Sdk.CodeWeaver.TypeVisitorProgram;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections.FunctionalTypes;
using PostSharp.Sdk.CodeWeaver.Helpers;
using System.Xml.Serialization;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// An <see cref="IAnnotationInstance"/> specific to the aspect weaver (embedded into <see cref="AspectWeaverAttribute"/>).
    /// </summary>
    public sealed class AnnotationInstance : AnnotationValue, IAnnotationInstance
    {
        private readonly MetadataDeclaration targetElement;
        private readonly SymAspectUsage symbol;

        /// <summary>
        /// Initializes a new <see cref="AnnotationInstance"/>.
        /// </summary>
        /// <param name="symAspectUsage">The symbol on which the annotation was declared.</param>
        /// <param name="targetElement">Element to which the annotation is attached (equal to <paramref name="symAspectUsage"/>.<see cref="SymAspectUsage.Target"/>).</param>
        /// <param name="constructor">Constructor of the annotation.</param>
        public AnnotationInstance( SymAspectUsage symAspectUsage, MetadataDeclaration targetElement, IMethod constructor )
            : base( constructor )
        {
            this.targetElement = targetElement;
            this.symbol = symAspectUsage;

         
        }

        /// <summary>
        /// Gets the target of the annotation.
        /// </summary>
        public MetadataDeclaration TargetElement
        {
            get { return this.targetElement; }
        }

        /// <summary>
        /// Gets the symbol on which the annotation has been declared.
        /// </summary>
        public SymAspectUsage Symbol
        {
            get { return this.symbol; }
        }

        public IAnnotationValue Value
        {
            get { return this; }
        }
    }
   
    /// <summary>
    /// An <see cref="IAnnotationInstance"/> that can be applied to any <see cref="MetadataDeclaration"/>, independently of an <see cref="SymAspectUsage"/>.
    /// </summary>
    public sealed class SharedAnnotationInstance : IAnnotationInstance
    {
        private readonly IAnnotationValue value;
        private readonly MetadataDeclaration targetElement;
        
        [Obsolete]
        public SharedAnnotationInstance( IAnnotationValue value, MetadataDeclaration targetElement,  SymAspectUsage symAspectUsage)
            : this(value, targetElement)
        {
            this.value = value;
            this.targetElement = targetElement;

            SymAspectModule aspectModule = SymAspectModule.GetInstance(value.Constructor.Module, true);
            aspectModule.RegisterSharedAnnotationInstance(this, symAspectUsage);
        }

        public SharedAnnotationInstance(IAnnotationValue value, MetadataDeclaration targetElement)
        {
            this.value = value;
            this.targetElement = targetElement;
         }

        public IAnnotationValue Value
        {
            get { return this.value; }
        }

       

        public MetadataDeclaration TargetElement
        {
            get { return this.targetElement; }
        }

        [Obsolete]
        public SymAspectUsage Symbol
        {
            get
            {
                SymAspectModule symAspectModule = SymAspectModule.GetInstance(this.value.Constructor.Module, false);
                if (symAspectModule != null)
                    return symAspectModule.GetSymAspectUsage(this);
                else
                    return null;
            }
        }
    }

    public static class AnnotationValueExtensions
    {
        public static ObjectConstruction ToObjectConstruction( this IAnnotationValue annotationValue )
        {
            return AnnotationValue.ToObjectConstruction( annotationValue, false );
        }
    }
}
