using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Represents the value of an annotation, that is, an instance of <see cref="T:PostSharp.Sdk.CodeModel.TypeDefDeclaration"/>
    /// coupled with instances of <see cref="T:PostSharp.Sdk.Extensibility.NamedArgumentValue"/>.
    /// </summary>
    public class AnnotationValue : IAnnotationValue
    {
        private static readonly TagId embeddedAttributeCtorMapTagId = TagId.Register("DE46A0AC-DAE3-46B7-8664-0DDD84EDADA5");

        private IMethod constructor;
        private readonly MemberValuePairCollection constructorArguments = new MemberValuePairCollection();
        private readonly MemberValuePairCollection namedArguments = new MemberValuePairCollection();

        /// <summary>
        /// Initializes a new annotation value for a given constructor (on the executing module).
        /// </summary>
        /// <param name="constructor">Constructor on the executing module. The declaring type must be a custom attribute type.</param>
        public AnnotationValue(IMethod constructor)
        {
            this.constructor = constructor;
        }

        /// <summary>
        /// Gets the collection of constructor arguments.
        /// </summary>
        public MemberValuePairCollection ConstructorArguments => this.constructorArguments;

        /// <summary>
        /// Translates the current annotation value into a given module.
        /// </summary>
        /// <param name="module">Target module.</param>
        /// <returns>The current instance if it already belongs to <paramref name="module"/>, otherwise a translated copy.</returns>
        public IAnnotationValue Translate(ModuleDeclaration module)
        {
            if (module == this.constructor.Module)
                return this;
            else
            {
                var result = new AnnotationValue((IMethod)this.constructor.Translate(module));

                foreach (var arg in constructorArguments)
                {
                    result.constructorArguments.Add(arg.Translate(module));
                }

                foreach (var arg in namedArguments)
                {
                    result.namedArguments.Add(arg.Translate(module));
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the collection of named arguments.
        /// </summary>
        public MemberValuePairCollection NamedArguments => this.namedArguments;

        /// <summary>
        /// Gets the constructor of the custom attribute type.
        /// </summary>
        public IMethod Constructor => this.constructor;

        /// <summary>
        /// Converts an <see cref="ObjectConstruction"/> to an <see cref="AnnotationValue"/>. 
        /// </summary>
        /// <param name="objectConstruction">An object construction.</param>
        /// <param name="module">Module in which the annotation value is created.</param>
        /// <returns>An <see cref="AnnotationValue"/>, or <c>null</c> if no matching constructor or member was found.</returns>
        public static AnnotationValue FromObjectConstruction(
            ObjectConstruction objectConstruction,
            ModuleDeclaration module )
        {
            if (objectConstruction == null)
                return null;


            IMethod constructor = null;
            
            ITypeSignature typeSig = module.FindType(objectConstruction.TypeName, BindingOptions.MapRuntimeToReferenceTypeName);
            TypeDefDeclaration typeDef = typeSig.GetTypeDefinition();
            
            foreach ( MethodDefDeclaration typeDefConstructor in typeDef.Methods.GetByName(".ctor"))
            {
                if ( typeDefConstructor.Parameters.Count == objectConstruction.ConstructorArguments.Count )
                {
                    bool isApplicable = true;
                    IMethod constructorInstance = typeDefConstructor.GetGenericInstance(typeSig.GetGenericContext(GenericContextOptions.None)).TranslateMethod(module);

                    for (int i = 0; i < typeDefConstructor.Parameters.Count; i++)
                    {
                        object argValue = objectConstruction.ConstructorArguments[i];
                        ITypeSignature expectedParamType = constructorInstance.GetParameterType(i).GetNakedType(TypeNakingOptions.None);
                        if ( argValue == null )
                        {
                            if (expectedParamType.IsValueType())
                            {
                                isApplicable = false;
                                break;
                            }
                        }
                        else if (!expectedParamType.IsAssignableFromRuntimeValue(argValue))
                        {
                            isApplicable = false;
                            break;
                        }
                    }

                    if (isApplicable)
                        constructor = constructorInstance;

                }
            }
            

            if (constructor == null)
            {
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown,
                    SeverityType.Warning,
                    "PS0202",
                    new object[]
                    {
                        objectConstruction.TypeName,
                        string.Join(", ", objectConstruction.ConstructorArguments.Select(o => o == null ? "null" : o.GetType().FullName))
                    });

                return null;
            }



            AnnotationValue annotationValue = new AnnotationValue(constructor);

            for (int i = 0; i < objectConstruction.ConstructorArguments.Count; i++)
            {
                var ps = SerializationType.GetSerializationType(constructor.GetParameterType(i));
                annotationValue.ConstructorArguments.Add(new MemberValuePair(MemberKind.Parameter, i, null,
                    ps.FromRuntimeValue(objectConstruction.ConstructorArguments[i])));
            }



            foreach (KeyValuePair<string, object> namedArgument in objectConstruction.NamedArguments)
            {
                MemberKind memberKind;
                ITypeSignature valueType;


                var property = typeDef.FindProperty( namedArgument.Key );
                if ( property != null )
                {
                    memberKind = MemberKind.Property;
                    valueType = property.GetPropertyType(constructor.DeclaringType);

                }
                else
                {
                    var field = typeDef.FindField(namedArgument.Key);
                    if ( field == null )
                    {
                        CoreMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "PS0121", new object[] { constructor.DeclaringType.ToString(), namedArgument.Key } );
                        return null;
                    }

                    valueType = field.GetFieldType(constructor.DeclaringType);
                    memberKind = MemberKind.Field;
                }

                var s = SerializationType.GetSerializationType(valueType);
                annotationValue.NamedArguments.Add(new MemberValuePair(memberKind, annotationValue.namedArguments.Count, namedArgument.Key,
                    s.FromRuntimeValue(namedArgument.Value)));
            }

            return annotationValue;
        }

        /// <summary>
        /// Converts a <see cref="AnnotationValue"/> to an instance of <see cref="ObjectConstruction"/>.
        /// </summary>
        /// <param name="annotationValue">An annotation value.</param>
        /// <param name="target">IL object which is the target of the cutom attribute instance:
        /// it should be an assembly, module, type,
        /// method or event.</param>
        /// <returns>An instance of <see cref="ObjectConstruction"/>.</returns>
        public static ObjectConstruction ToObjectConstruction(IAnnotationValue annotationValue, object target)
        {
            if (annotationValue == null)
                return null;

            object[] ctorArgs = new object[annotationValue.ConstructorArguments.Count];
            for (int i = 0; i < ctorArgs.Length; i++)
            {
                ctorArgs[i] = annotationValue.ConstructorArguments[i].Value.GetRuntimeValue();
            }

            ConstructorInfo constructor;
            if (target != null)
            {
                constructor = GetMappedConstructor(annotationValue, target);
            }
            else
            {
                constructor = (ConstructorInfo)annotationValue.Constructor.GetSystemMethod(null, null, BindingOptions.Default);
            }

            var result = new ObjectConstruction(constructor, ctorArgs);

            foreach (MemberValuePair namedArgument in annotationValue.NamedArguments)
            {
                result.NamedArguments.Add(namedArgument.MemberName, namedArgument.Value.GetRuntimeValue());
            }


            return result;
        }

        static ConstructorInfo GetMappedConstructor(IAnnotationValue annotationValue, object target)
        {
            var ctor = annotationValue.Constructor;

            var attributeType = ctor.DeclaringType;

            // This is for those attributes, such as [module:CompilationRelaxations( CompilationRelaxations.NoStringInterning )], which are
            // embedded in code at some point. In this case, we have to resolve them by identity, and not by name with the code that defines them.
            var embeddedAttributeInfo = ctor.GetTag<(bool, Dictionary<IAssemblyName, ConstructorInfo>)?>(embeddedAttributeCtorMapTagId);
            if (embeddedAttributeInfo == null)
            {
                var isEmbedded = attributeType.CustomAttributes.Any(x => StringComparer.Ordinal.Equals(x.Constructor.DeclaringType.Name, "Microsoft.CodeAnalysis.EmbeddedAttribute"));
                embeddedAttributeInfo = (isEmbedded, isEmbedded ? new Dictionary<IAssemblyName, ConstructorInfo>() : null);
                ctor.SetTag(embeddedAttributeCtorMapTagId, embeddedAttributeInfo);
            }

            if (embeddedAttributeInfo.Value.Item1)
            {
                var assembly = target as Assembly ??
                                                (target as MemberInfo)?.DeclaringType?.Assembly ??
                                                (target as Type)?.Assembly;

                if (assembly != null)
                {
                    var assemblyName = AssemblyNameWrapper.GetWrapper(assembly);
                    if (!embeddedAttributeInfo.Value.Item2.TryGetValue( assemblyName, out var correspondingCtor ))
                    {
                        var correspondingType = assembly.GetType(attributeType.GetReflectionName());
                        var parameterTypes = new Type[ctor.ParameterCount];

                        for (int i = 0; i < parameterTypes.Length; i++)
                        {
                            parameterTypes[i] = ctor.GetParameterType(i).GetSystemType(null, null, BindingOptions.Default);
                        }

                        correspondingCtor = correspondingType.GetConstructor( parameterTypes );
                        embeddedAttributeInfo.Value.Item2[assemblyName] = correspondingCtor;
                    }

                    return correspondingCtor;
                }
                else
                {
                    return (ConstructorInfo)ctor.GetSystemMethod(null, null, BindingOptions.Default);
                }
            }
            else
            {
                return (ConstructorInfo)ctor.GetSystemMethod(null, null, BindingOptions.Default);
            }
        }

        /// <summary>
        /// Does nothing; calls to this method are never compiled.
        /// </summary>
        [Obsolete("This class is no longer disposable.")]
        [Conditional("NEVER")]
        protected void AssertNotDisposed()
        {
        }


        /// <summary>
        /// Returns <b>true</b> if the current <see cref="AnnotationValue"/> is disposed (for internal use only).
        /// </summary>
        [Obsolete("IDisposable is going to be removed from this class")]
        public bool IsDisposed => this.constructor == null;




        /// <summary>
        /// Clears the current <see cref="AnnotationValue"/> object (you should not call this method explicitly; call 
        /// <see cref="M:System.IDisposable.Dispose"/> instead).
        /// </summary>
        /// <param name="disposing">True to clear members, false to free unmanaged resources.</param>
        [Obsolete("IDisposable is going to be removed from this class")]
        protected virtual void Dispose(bool disposing)
        {            
        }

        /// <summary>
        /// Clears the current <see cref="AnnotationValue"/> object.
        /// </summary>
        [Obsolete("IDisposable is going to be removed from this class")]
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Represents the value of an annotation, that is, an instance of <see cref="T:PostSharp.Sdk.CodeModel.TypeDefDeclaration"/>
    /// coupled with instances of <see cref="T:PostSharp.Sdk.Extensibility.NamedArgumentValue"/>
    /// and a target element.
    /// </summary>
    public sealed class AnnotationInstance : AnnotationValue, IAnnotationInstance
    {
        /// <summary>
        /// Gets the target element.
        /// </summary>
        private readonly MetadataDeclaration targetElement;

        /// <summary>
        /// Initializes a new <see cref="AnnotationInstance"/>.
        /// </summary>
        /// <param name="targetElement">Target element.</param>
        /// <param name="constructor">Constructor on the executing module. The declaring type must be a custom attribute type.</param>
        public AnnotationInstance(MetadataDeclaration targetElement, IMethod constructor)
            : base(constructor)
        {
            this.targetElement = targetElement;
        }


        /// <summary>
        /// Gets the target element.
        /// </summary>
        public MetadataDeclaration TargetElement => this.targetElement;

        /// <summary>
        /// Gets the value of the annotation.
        /// </summary>
        public IAnnotationValue Value => this;
    }




    /// <summary>
    /// Represents an annotation instance made of a shared <see cref="IAnnotationValue"/> and a target element.
    /// </summary>
    public sealed class SharedAnnotationInstance : IAnnotationInstance
    {
        private readonly IAnnotationValue value;
        private readonly MetadataDeclaration targetElement;

        /// <param name="value">An instance of <see cref="IAnnotationValue"/>.</param>
        /// <param name="targetElement">The target element of this annotation instance.</param>
        public SharedAnnotationInstance(IAnnotationValue value, MetadataDeclaration targetElement)
        {
            this.value = value;
            this.targetElement = targetElement;
        }

        /// <summary>
        /// Gets the value of the annotation.
        /// </summary>
        public IAnnotationValue Value => this.value;

        /// <summary>
        /// Gets the target element, i.e. the element to wich the attribute has been applied.
        /// </summary>
        public MetadataDeclaration TargetElement => this.targetElement;
    }

    /// <summary>
    /// Helper methods for the <see cref="AnnotationValue"/> class.
    /// </summary>
    public static class AnnotationValueExtensions
    {
        /// <summary>
        /// Converts a <see cref="AnnotationValue"/> to an instance of <see cref="ObjectConstruction"/>.
        /// </summary>
        /// <param name="annotationValue">An annotation value.</param>
        /// <returns>An instance of <see cref="ObjectConstruction"/>.</returns>
        public static ObjectConstruction ToObjectConstruction(this IAnnotationValue annotationValue)
        {
            return AnnotationValue.ToObjectConstruction(annotationValue, null);
        }
    }
}
