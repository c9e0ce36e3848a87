using PostSharp.Constraints;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.WeavingSymbols;
using System;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Defines a .NET annotation.
    /// </summary>
    [InternalImplement]
    public interface IAnnotationInstance
    {
        /// <summary>
        /// Gets the <see cref="IAnnotationValue"/> of this intance.
        /// </summary>
        IAnnotationValue Value { get; }
        
        /// <summary>
        /// Gets the element to which the annotation is applied.
        /// </summary>
        MetadataDeclaration TargetElement { get; }

        /// <summary>
        /// Gets the aspect usage symbol of this instance.
        /// </summary>
        [Obsolete("Use ISymAspectUsageProvider")]
        SymAspectUsage Symbol { get; }
    }

    /// <summary>
    /// Represents the value of an annotation object. 
    /// </summary>
    [InternalImplement]
    public interface IAnnotationValue
    {
        /// <summary>
        /// Gets the constructor of the value.
        /// </summary>
        /// <value>The constructor.</value>
        IMethod Constructor { get; }
        
        /// <summary>
        /// Gets the collection of name -> value association that are already known in the current domain.
        /// </summary>
        PostSharp.Sdk.CodeModel.Collections.MemberValuePairCollection NamedArguments { get; }
        
        /// <summary>
        /// Gets the collection of positional constructors arguments.
        /// </summary>
        PostSharp.Sdk.CodeModel.Collections.MemberValuePairCollection ConstructorArguments { get; }

        /// <summary>
        /// Translates the object into another module.
        /// </summary>
        /// <param name="module">Target module.</param>
        /// <returns>The equivalent value in the target module.</returns>
        IAnnotationValue Translate(ModuleDeclaration module);
    }
}
