using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver;

/// <summary>
/// Holds a reference to a field containing the run-time representation of
/// a compile-time aspect instance.
/// </summary>
public sealed class AspectRuntimeInstanceField
{
    private readonly FieldDefDeclaration prototypeField;
    private readonly FieldDefDeclaration? instanceFieldDef;
    private readonly IField? instanceFieldRef;

    internal AspectRuntimeInstanceField( FieldDefDeclaration prototypeField, FieldDefDeclaration? instanceField )
    {
        this.prototypeField = prototypeField;
        this.instanceFieldDef = instanceField;
        if ( this.instanceFieldDef != null )
        {
            this.instanceFieldRef = this.instanceFieldDef.GetCanonicalGenericInstance();
        }
    }

    /// <summary>
    /// Gets a value indicating whether the aspect instance is stored in a static field.
    /// </summary>
    public bool IsStatic
    {
        get { return this.instanceFieldDef == null; }
    }

    /// <summary>
    /// Emits IL instructions to load the aspect into the evaluation stack.
    /// </summary>
    /// <param name="instructionWriter">Instruction writer in which instructions
    /// are to be written.</param>
    /// <param name="methodMappingWriter">Optional writer used to load the instance
    /// on which the field is read.</param>
    public void EmitLoadField( InstructionWriter instructionWriter, MethodMappingWriter? methodMappingWriter = null )
    {
        if ( this.instanceFieldDef == null )
        {
            instructionWriter.EmitInstructionField( OpCodeNumber.Ldsfld, this.prototypeField );
        }
        else
        {
            if ( methodMappingWriter == null )
            {
                instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_0 );
            }
            else
            {
                methodMappingWriter.EmitLoadInstance( true, instructionWriter );
            }

            instructionWriter.EmitInstructionField( OpCodeNumber.Ldfld, this.instanceFieldRef! );
        }
    }

    /// <summary>
    /// Gets the prototype <see cref="Sdk.CodeModel.FieldDefDeclaration"/>.
    /// </summary>
    public FieldDefDeclaration PrototypeField
    {
        get { return this.prototypeField; }
    }

    /// <summary>
    /// Gets the instance <see cref="Sdk.CodeModel.FieldDefDeclaration"/>.
    /// </summary>
    public FieldDefDeclaration? InstanceField
    {
        get { return this.instanceFieldDef; }
    }

    /// <summary>
    /// Gets the canonical generic instance of the <see cref="InstanceField"/>.
    /// </summary>
    public IField? InstanceFieldCanonicalGenericInstance
    {
        get { return this.instanceFieldRef; }
    }
}
