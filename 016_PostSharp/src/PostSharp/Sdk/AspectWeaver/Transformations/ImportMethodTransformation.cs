/*
 * Imports a named method of the target type into an aspect field that holds a delegate. When
 * implemented, it derives the required signature from the field type's Invoke method and looks up
 * a method with that name and signature. If no such method is visible from the target type, it
 * reports LA0075 when the import is required and otherwise stops without registering anything. On
 * success it registers a MethodImportInitializationClient in instance scope. That client's
 * EmitLoadValue builds one delegate of the field type through the base LoadDelegate, so order and
 * dispatch rules come from the base class.
 */
using System;
using System.Linq;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Concrete method import; its effects and ordering dependencies all come from the base
    /// constructor.
    /// </summary>
    internal sealed class ImportMethodTransformation : ImportMemberTransformation
    {
        public ImportMethodTransformation( AspectWeaver aspectWeaver, FieldDefDeclaration aspectField, ImportMemberAttribute attribute, AspectDependencyPosition importOrder )
            : base( aspectWeaver, aspectField, attribute, importOrder )
        {
        }

        public override AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance )
        {
            return new ImportMethodTransformationInstance( this, aspectWeaverInstance );
        }

        /// <summary>
        /// The semantic argument is not used; the text names the imported method and the aspect
        /// field.
        /// </summary>
        public override string GetDisplayName( MethodSemantics semantic )
        {
            return string.Format( "Import method '{0}' into aspect field '{1}'", this.Attribute.MemberName, this.AspectField.Name );
        }

        private class ImportMethodTransformationInstance : ImportMemberTransformationInstance
        {
            private readonly ImportMethodTransformation parent;

            public ImportMethodTransformationInstance( ImportMethodTransformation parent,
                                                       AspectWeaverInstance aspectWeaverInstance )
                : base( parent, aspectWeaverInstance )
            {
                this.parent = parent;
            }

            public override void Implement( Sdk.AspectInfrastructure.TransformationContext context )
            {
                TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;
                // The instance method signature is created by projecting the invoke method signature of the field type into the context of the field type.
                IMethodSignature signature =
                    targetType.Module.FindMethod( this.parent.FieldType, "Invoke" )
                        .MapGenericArguments( this.parent.FieldType.GetGenericContext( GenericContextOptions.None ) );

                // Trace output only; it records the member name and the signature being searched
                // for.
                CoreTrace.AspectWeaver.WriteLine( "ImportMethod: importing {0}{1}.",
                                                  this.parent.Attribute.MemberName, signature );

                // The lookup matches both the name and the mapped Invoke signature; for example, a
                // field of type Func<int, string> requires a method with that name taking an int
                // and returning a string.
                GenericMethodReference methodRef = targetType.FindMethod( this.parent.Attribute.MemberName, signature );

                // A method that is absent and a method that the target type cannot see take the
                // same failure path.
                if ( methodRef == null || !VisibilityHelper.IsVisible( methodRef.Method, (TypeDefDeclaration) context.TargetElement ))
                {
                    if ( this.parent.Attribute.IsRequired )
                        AspectWeaverMessageSource.Instance.Write(
                            SeverityType.Error,
                            "LA0075" /* The method \'7\' cannot be imported because it is not found in the master type \'8\'. A method named \'9\' with signature \'10\' is required. */,
                            this.parent.AspectField,
                            targetType,
                            this.parent.Attribute.MemberName,
                            new MethodSignature( signature )
                            );

                    CoreTrace.AspectWeaver.WriteLine( "ImportMethod: method not found." );
                    // Returning here registers no client, so no code is emitted to assign the
                    // field for this import.
                    return;
                }

                CoreTrace.AspectWeaver.WriteLine( "ImportMethod: found {0}.", methodRef );

                // The delegate type given to the client is the field type resolved in the target
                // module. Instance scope places the assignment in the target type's instance
                // initialization.
                Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient((TypeDefDeclaration)context.TargetElement,
                              new MethodImportInitializationClient(
                                  new GenericFieldReference( parent.AspectField, this.AspectWeaverInstance.AspectType.GetGenericContext(GenericContextOptions.None) ), 
                                  this.AspectWeaverInstance,
                                  targetType.Module.GetType( 
                                         this.parent.FieldType
                
                                         ),
                                         methodRef,
                                         this.parent.Attribute.Order ),
                              TypeInitializationClientScopes.Instance );
            }
        }

        /// <summary>
        /// Client whose value is a single delegate of the field type bound to the imported method.
        /// </summary>
        private class MethodImportInitializationClient : InitializationClient
        {
            private readonly GenericMethodReference method;
            private readonly IType delegateType;

            public MethodImportInitializationClient( GenericFieldReference aspectField,
                AspectWeaverInstance aspectWeaverInstance, IType delegateType, GenericMethodReference method,
                ImportMemberOrder order )
                : base( aspectField, aspectWeaverInstance, order )
            {
                this.delegateType = delegateType;
                this.method = method;
            }

            public override string GetDisplayName()
            {
                return "Import method " + this.method.Method.Name;
            }

            protected override void EmitLoadValue( InstructionWriter writer )
            {
                // Pushes only the delegate; the base Emit has already loaded the aspect instance
                // and stores the delegate into the field afterwards.
                this.LoadDelegate( writer, method, delegateType ) ;
            }
        }
    }
}
