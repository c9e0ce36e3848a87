using System;
using System.Collections.Generic;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Receives instructions one by one: the writer into instruction sequences (<see cref="InstructionWriter"/>),
    /// the binary and text writers of the binary layer, and translating writers derive from it.
    /// </summary>
    public abstract partial class BaseInstructionWriter
    {
        private readonly MethodBodyDeclaration methodBody;

        protected BaseInstructionWriter()
        {
        }

        protected BaseInstructionWriter( MethodBodyDeclaration methodBody )
        {
            this.methodBody = methodBody;
        }

        /// <summary>The method body being written.</summary>
        public virtual MethodBodyDeclaration MethodBody => this.methodBody;

        public abstract void EmitPrefix( InstructionPrefixes prefix );

        public abstract void EmitPrefixType( OpCodeNumber prefix, ITypeSignature type );

        public abstract void EmitInstruction( OpCodeNumber code );

        public abstract void EmitInstructionField( OpCodeNumber code, IField field );

        public abstract void EmitInstructionByte( OpCodeNumber code, byte operand );

        public abstract void EmitInstructionInt16( OpCodeNumber code, short operand );

        public abstract void EmitInstructionInt32( OpCodeNumber code, int operand );

        public abstract void EmitInstructionInt64( OpCodeNumber code, long operand );

        public abstract void EmitInstructionSingle( OpCodeNumber code, float operand );

        public abstract void EmitInstructionDouble( OpCodeNumber code, double operand );

        public abstract void EmitInstructionString( OpCodeNumber code, LiteralString operand );

        public abstract void EmitInstructionMethod( OpCodeNumber code, IMethod method );

        public abstract void EmitInstructionType( OpCodeNumber code, ITypeSignature type );

        public abstract void EmitInstructionParameter( OpCodeNumber code, ParameterDeclaration parameter );

        public abstract void EmitInstructionLocalVariable( OpCodeNumber code, LocalVariableSymbol localVariableSymbol );

        public abstract void EmitInstructionSignature( OpCodeNumber code, StandaloneSignatureDeclaration signature );

        public abstract void EmitBranchingInstruction( OpCodeNumber code, InstructionSequence sequence );

        public abstract void EmitSwitchInstruction( InstructionSequence[] switchTargets );

        public abstract void EmitSymbolSequencePoint( SymbolSequencePoint sequencePoint );

        /// <summary>Marks the next instruction as an await yield point (a writer that keeps no symbols ignores it).</summary>
        public virtual void EmitSymbolAsyncYieldPoint()
        {
        }

        /// <summary>Marks the next instruction as an await resume point (a writer that keeps no symbols ignores it).</summary>
        public virtual void EmitSymbolAsyncResumePoint()
        {
        }
    }

    /// <summary>
    /// Writes instructions into an <see cref="InstructionSequence"/>: attach a sequence, emit, detach.
    /// </summary>
    public sealed class InstructionWriter : BaseInstructionWriter, IDisposable
    {
        [ThreadStatic]
        private static InstructionWriter cached;

        private List<Instruction> instructions;
        private InstructionPrefixes pendingPrefixes;
        private ITypeSignature pendingPrefixType;
        private SymbolSequencePoint pendingSequencePoint;
        private bool pendingYieldPoint;
        private bool pendingResumePoint;
        private SymbolSequencePoint lastSequencePoint;

        /// <summary>A writer of the current thread, to be disposed after use (it then serves the next caller).</summary>
        public static InstructionWriter GetInstance()
        {
            InstructionWriter writer = cached;
            if ( writer != null )
            {
                cached = null;
                return writer;
            }

            return new InstructionWriter();
        }

        public InstructionSequence CurrentInstructionSequence { get; private set; }

        public override MethodBodyDeclaration MethodBody => this.CurrentInstructionSequence?.MethodBody;

        /// <summary>
        /// Starts writing into a sequence; what the sequence held is replaced.
        /// </summary>
        public void AttachInstructionSequence( InstructionSequence sequence )
        {
            if ( this.CurrentInstructionSequence != null )
                throw new InvalidOperationException( "The writer is already attached to an instruction sequence." );

            this.CurrentInstructionSequence = sequence ?? throw new ArgumentNullException( nameof(sequence) );
            this.instructions = new List<Instruction>();
            this.lastSequencePoint = null;
        }

        /// <summary>
        /// Ends writing into the current sequence and gives it the instructions written. A symbol sequence point
        /// that no instruction followed is put on a <c>nop</c>, unless <paramref name="flushSymbolSequencePoint"/> is
        /// <c>false</c>.
        /// </summary>
        public void DetachInstructionSequence( bool flushSymbolSequencePoint = true )
        {
            if ( this.CurrentInstructionSequence == null )
                throw new InvalidOperationException( "The writer is not attached to an instruction sequence." );

            if ( flushSymbolSequencePoint && this.pendingSequencePoint != null )
                this.EmitInstruction( OpCodeNumber.Nop );

            this.CurrentInstructionSequence.Instructions = this.instructions;
            this.CurrentInstructionSequence = null;
            this.instructions = null;
            this.ResetPending();
        }

        private void ResetPending()
        {
            this.pendingPrefixes = InstructionPrefixes.None;
            this.pendingPrefixType = null;
            this.pendingSequencePoint = null;
            this.pendingYieldPoint = false;
            this.pendingResumePoint = false;
        }

        /// <summary>Emits a <c>nop</c> when nothing was written into the current sequence yet.</summary>
        public void EmitNopIfNecessary()
        {
            if ( this.instructions.Count == 0 )
                this.EmitInstruction( OpCodeNumber.Nop );
        }

        private void Add( OpCodeNumber code, long number = 0, double real = 0, object operand = null )
        {
            if ( this.instructions == null )
                throw new InvalidOperationException( "The writer is not attached to an instruction sequence." );

            if ( !OpCodeMap.IsValid( code ) )
                throw new ArgumentOutOfRangeException( nameof(code) );

            Instruction instruction = Instruction.Create( this.MethodBody, code, this.pendingPrefixes, this.pendingPrefixType, number, real, operand );
            instruction.SymbolSequencePoint = this.pendingSequencePoint;
            instruction.PrecedingSymbolSequencePoint = this.lastSequencePoint;
            this.lastSequencePoint = this.pendingSequencePoint ?? this.lastSequencePoint;
            instruction.IsAsyncYieldPoint = this.pendingYieldPoint;
            instruction.IsAsyncResumePoint = this.pendingResumePoint;
            this.instructions.Add( instruction );
            this.ResetPending();
        }

        public override void EmitPrefix( InstructionPrefixes prefix ) => this.pendingPrefixes |= prefix;

        public override void EmitPrefixType( OpCodeNumber prefix, ITypeSignature type )
        {
            if ( prefix != OpCodeNumber.Constrained )
                throw new ArgumentOutOfRangeException( nameof(prefix) );

            this.pendingPrefixes |= InstructionPrefixes.Constrained;
            this.pendingPrefixType = this.GetTypeOperand( type );
        }

        // A type operand that is a signature (an intrinsic, a generic instance, an array …) is given as the module's
        // TypeSpec of it, created now: the writer of the module sizes its tables before it writes the bodies. A boxed type
        // stands for its class (a boxed intrinsic for the runtime type of the intrinsic, e.g. System.Object); a generic
        // parameter (as a generic map gives it, e.g. a state machine's) for its !n or !!n.
        private ITypeSignature GetTypeOperand( ITypeSignature type )
        {
            ModuleDeclaration module = this.MethodBody.Module;

            if ( type is GenericParameterDeclaration genericParameter )
                type = module.Cache.GetGenericParameter( genericParameter.Ordinal, genericParameter.Kind );

            if ( type is TypeSignatures.BoxedTypeSignature boxed )
            {
                type = boxed.ElementType is TypeSignatures.IntrinsicTypeSignature intrinsic
                    ? module.Cache.GetType( TypeSignatures.IntrinsicTypeSignature.GetSystemType( intrinsic.IntrinsicType ) )
                    : boxed.ElementType;
            }

            return type is TypeSignatures.TypeSignature signature ? module.TypeSpecs.GetBySignature( signature ) : type;
        }

        public override void EmitInstruction( OpCodeNumber code ) => this.Add( code );

        public override void EmitInstructionField( OpCodeNumber code, IField field ) => this.Add( code, operand: field );

        public override void EmitInstructionByte( OpCodeNumber code, byte operand ) => this.Add( code, operand );

        public override void EmitInstructionInt16( OpCodeNumber code, short operand ) => this.Add( code, operand );

        public override void EmitInstructionInt32( OpCodeNumber code, int operand ) => this.Add( code, operand );

        public override void EmitInstructionInt64( OpCodeNumber code, long operand ) => this.Add( code, operand );

        public override void EmitInstructionSingle( OpCodeNumber code, float operand ) => this.Add( code, real: operand );

        public override void EmitInstructionDouble( OpCodeNumber code, double operand ) => this.Add( code, real: operand );

        public override void EmitInstructionString( OpCodeNumber code, LiteralString operand ) => this.Add( code, operand: operand );

        public override void EmitInstructionMethod( OpCodeNumber code, IMethod method ) => this.Add( code, operand: method );

        public override void EmitInstructionType( OpCodeNumber code, ITypeSignature type ) => this.Add( code, operand: this.GetTypeOperand( type ) );

        public override void EmitInstructionParameter( OpCodeNumber code, ParameterDeclaration parameter )
        {
            MethodDefDeclaration method = this.MethodBody?.Method;
            int ordinal = parameter.Ordinal + ( method != null && !method.IsStatic ? 1 : 0 );
            this.Add( code, ordinal, operand: parameter );
        }

        public override void EmitInstructionLocalVariable( OpCodeNumber code, LocalVariableSymbol localVariableSymbol )
            => this.Add( code, localVariableSymbol.LocalVariable.Ordinal, operand: localVariableSymbol );

        public void EmitInstructionLocalVariable( OpCodeNumber code, LocalVariableDeclaration localVariable )
            => this.EmitInstructionLocalVariable( code, new LocalVariableSymbol( localVariable, null ) );

        public override void EmitInstructionSignature( OpCodeNumber code, StandaloneSignatureDeclaration signature ) => this.Add( code, operand: signature );

        public override void EmitBranchingInstruction( OpCodeNumber code, InstructionSequence sequence )
            => this.Add( code, operand: sequence ?? throw new ArgumentNullException( nameof(sequence) ) );

        public override void EmitSwitchInstruction( InstructionSequence[] switchTargets )
            => this.Add( OpCodeNumber.Switch, switchTargets.Length, operand: switchTargets.Clone() );

        public override void EmitSymbolSequencePoint( SymbolSequencePoint sequencePoint ) => this.pendingSequencePoint = sequencePoint;

        public override void EmitSymbolAsyncYieldPoint() => this.pendingYieldPoint = true;

        public override void EmitSymbolAsyncResumePoint() => this.pendingResumePoint = true;

        public void Dispose()
        {
            if ( this.CurrentInstructionSequence != null )
                this.DetachInstructionSequence();

            cached = this;
        }
    }
}
