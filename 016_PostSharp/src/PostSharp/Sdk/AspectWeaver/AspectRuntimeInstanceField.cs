namespace PostSharp.Sdk.AspectWeaver
{
    using PostSharp.Aspects.Advices;
    using PostSharp.Reflection;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.AspectInfrastructure;

    /// <summary>
    /// A pair of a prototype field and a instance field from which the prototype field is initialized.
    /// </summary>
    public sealed class AspectRuntimeInstanceField
    {
        readonly FieldDefDeclaration prototypeField;
        readonly FieldDefDeclaration instanceField;

        /// <summary>
        /// Gets the instance field canonical generic instance.
        /// </summary>
        /// <value>The instance field canonical generic instance.</value>
        public IField InstanceFieldCanonicalGenericInstance
        {
            get { return this.instanceFieldCanonicalGenericInstance; }
        }

        readonly IField instanceFieldCanonicalGenericInstance;

        /// <summary>
        /// Initializes a new instance of the <see cref="AspectRuntimeInstanceField"/> class.
        /// </summary>
        /// <param name="prototypeField">The prototype field.</param>
        /// <param name="instanceField">The instance field.</param>
        internal AspectRuntimeInstanceField( FieldDefDeclaration prototypeField, FieldDefDeclaration instanceField )
        {
            this.prototypeField = prototypeField;
            this.instanceField = instanceField;

            if ( this.instanceField != null )
            {
                this.instanceFieldCanonicalGenericInstance = GenericHelper.GetCanonicalGenericInstance( this.instanceField );
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is static, i.e. it does not have an advice instance field.
        /// </summary>
        /// <value>
        ///       <c>true</c> if this instance is static; otherwise, <c>false</c>.
        /// </value>
        public bool IsStatic
        {
            get { return this.instanceField == null; }
        }

        /// <summary>
        /// Emits the instructions that load the value of the field.
        /// </summary>
        /// <param name="instructionWriter">The instruction writer.</param>
        /// <param name="methodMappingWriter">The method mapping writer.</param>
        public void EmitLoadField( InstructionWriter instructionWriter, MethodMappingWriter methodMappingWriter = null )
        {
            if ( this.instanceField == null )
            {
                // The field belongs to the module. Just emit LDSFLD.
                instructionWriter.EmitInstructionField( OpCodeNumber.Ldsfld, this.prototypeField );
            }
            else
            {
                // The field belongs to the declaring type of a method.

                if ( methodMappingWriter == null )
                {
                    // Emit a LDARG_0.
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
                }
                else
                {
                    methodMappingWriter.EmitLoadInstance( true, instructionWriter );
                }

                instructionWriter.EmitInstructionField(
                    OpCodeNumber.Ldfld, this.instanceFieldCanonicalGenericInstance );
            }
        }

        /// <summary>
        /// Gets the prototype field.
        /// </summary>
        /// <value>The prototype field.</value>
        public FieldDefDeclaration PrototypeField
        {
            get { return this.prototypeField; }
        }

        /// <summary>
        /// Gets the instance field.
        /// </summary>
        /// <value>The instance field.</value>
        public FieldDefDeclaration InstanceField
        {
            get { return this.instanceField; }
        }
    }
}

internal class ArrayFieldReference
{
    private int index;
    private PostSharp.Sdk.CodeModel.FieldDefDeclaration arrayField;

    public ArrayFieldReference(int index, PostSharp.Sdk.CodeModel.FieldDefDeclaration arrayField)
    {
        this.SetIndex(index);
        this.SetArrayField(arrayField);
    }

    public int GetIndex()
    {
        return this.index;
    }

    private void SetIndex(int value)
    {
        this.index = value;
    }

    public PostSharp.Sdk.CodeModel.FieldDefDeclaration GetArrayField()
    {
        return this.arrayField;
    }

    private void SetArrayField(PostSharp.Sdk.CodeModel.FieldDefDeclaration value)
    {
        this.arrayField = value;
    }
}
