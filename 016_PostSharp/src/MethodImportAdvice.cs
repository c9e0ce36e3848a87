/*
 * Generates instance-initialization code that imports into an aspect field a delegate bound to a
 * method of the target type. The method is found by name and by the signature of the field
 * delegate type's Invoke method. MethodImportAdvice creates a MethodImportTransformation per
 * aspect weaver instance. Its Implement composes the generic map, finds and checks the method, and
 * registers a MethodImportInitializer, whose emitted body is the delegate creation alone.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal sealed class MethodImportAdvice : MemberImportTransformation
{
    public MethodImportAdvice( AspectWeaver aspectWeaver, GenericFieldReference aspectField, IImportMemberAdviseProperties properties )
        : base( aspectWeaver, aspectField, properties )
    {
    }

    public override AspectWeaverTransformationInstance CreateTransformation( AspectWeaverInstance aspectWeaverInstance )
    {
        return new MethodImportTransformation( this, aspectWeaverInstance );
    }

    public override string GetDisplayName( MethodSemantics semantic )
    {
        return string.Format( "Imports method '{0}' into aspect field '{1}'", this.AdviseProperties.MemberName, this.AspectField.Field.Name );
    }

    private class MethodImportTransformation : MemberImportInstance
    {
        private readonly MethodImportAdvice parent;

        public MethodImportTransformation( MethodImportAdvice parent, AspectWeaverInstance aspectWeaverInstance )
            : base( parent, aspectWeaverInstance )
        {
            this.parent = parent;
        }

        public override void Implement( TransformationContext context )
        {
            TypeDefDeclaration targetType = (TypeDefDeclaration) context.TargetElement;

            // Composes three maps in order: the field type's own generic context, the aspect
            // field's map translated into the module of the field type signature, and the aspect
            // type's context. Type parameters in the field's delegate type then resolve to
            // concrete arguments.
            GenericMap genericMap = ((IGeneric) this.parent.FieldTypeSignature).GetGenericContext( GenericContextOptions.None )
                .Apply( this.parent.AspectField.GenericMap.Translate( ((IModuleElement) this.parent.FieldTypeSignature).Module ) )
                .Apply( ((IGeneric) this.AspectWeaverInstance.AspectType).GetGenericContext( GenericContextOptions.None ) );

            // Takes Invoke on the delegate type definition and maps it to concrete types. Example:
            // a Func<T> field with T bound to string yields a signature returning string with no
            // parameters.
            IMethodSignature signature = ((IMethodSignature) targetType.Module.FindMethod(
                (INamedType) this.parent.FieldTypeSignature.GetTypeDefinition(), "Invoke" )).MapGenericArguments( genericMap );

            // Both name and mapped signature must match, so an overload with other parameter types
            // is not picked.
            GenericMethodReference method = targetType.FindMethod( this.parent.AdviseProperties.MemberName, signature );

            // A method not visible from the target type is treated exactly like a missing one; an
            // optional import just returns without registering anything.
            if ( method == null || !VisibilityHelper.IsVisible( method.Method, targetType ) )
            {
                if ( this.parent.AdviseProperties.IsRequired )
                {
                    SdkMessages.Messages.Write( targetType, SeverityType.Error, "LA0075",
                                                new object[]
                                                {
                                                    this.parent.AspectField, targetType, this.parent.AdviseProperties.MemberName,
                                                    new MethodSignature( signature )
                                                } );
                }

                return;
            }

            // The closed delegate type the emitted method pointer is wrapped in, mapped with the
            // same composed map as the signature.
            IType delegateType = targetType.Module.GetType( this.parent.FieldTypeSignature.MapGenericArguments( genericMap ) );

            this.Transformation.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                targetType,
                new MethodImportInitializer( this.parent.AspectField, this.AspectWeaverInstance, delegateType, method, this.parent.AdviseProperties.Order ),
                TypeInitializationClientScopes.Instance );
        }
    }

    private class MethodImportInitializer : MemberImportEmitter
    {
        private readonly GenericMethodReference method;
        private readonly IType delegateType;

        public MethodImportInitializer( GenericFieldReference aspectField, AspectWeaverInstance aspectWeaverInstance, IType delegateType,
                                        GenericMethodReference method, ImportMemberOrder order )
            : base( aspectField, aspectWeaverInstance, order, null )
        {
            this.delegateType = delegateType;
            this.method = method;
        }

        public override string GetDisplayName()
        {
            return "Imports method " + this.method.Method.Name;
        }

        protected override void EmitImportBody( InstructionWriter writer )
        {
            // No null branch is needed, because Implement registers this initializer only after a
            // visible method was found.
            this.EmitMethodPointer( writer, this.method, this.delegateType );
        }
    }
}
