/*
 * Routes each IL instruction to a per-opcode handler method, so derived classes can act on only
 * the opcodes they care about. The constructor fills an opcode-number-keyed table with delegates.
 * Execute looks up the instruction's opcode in that table and invokes the delegate with the
 * instruction and the caller's state. Opcodes that have compact or short encodings, such as the
 * fixed-index argument and local loads, the short-operand loads and stores, the small integer
 * constants and the short branches, are folded by private adapters into one public virtual
 * handler. Each public handler is empty by default, so an opcode a derived class does not override
 * is silently ignored.
 */
using System;

// ReSharper disable InconsistentNaming


namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Calls the Handle_XXX virtual methods of the derived class.
    /// </summary>
    /// <typeparam name="T">State type (allow a dispatcher to be stateless).</typeparam>
    internal class OpCodeActionDispatcher<T>
    {
        /// <summary>
        /// Entry point for one instruction: whatever the derived class does for this opcode happens
        /// inside this call, and the same state value is handed on unchanged so a handler can
        /// accumulate results in it across successive calls.
        /// </summary>
        public void Execute( Instruction instruction, T state )
        {
            // The table is keyed by the opcode number alone, so every instruction with the same
            // opcode reaches the same delegate; operands are read later from the instruction
            // itself by the handler or its adapter.
            Action<Instruction, T> a = actions.GetValue( instruction.OpCodeNumber );
            // The delegate was created from an instance method of this object, so a virtual
            // handler runs the most derived override, not the empty base body.
            a( instruction, state );
        }

        /// <summary>
        /// Filled once in the constructor and never changed afterwards, so dispatch needs no
        /// locking once construction has finished; each entry is an open delegate bound to this
        /// instance.
        /// </summary>
        private readonly OpCodeDictionary<Action<Instruction, T>> actions = new OpCodeDictionary<Action<Instruction, T>>();

        /// <summary>
        /// Protected, so only a derived class can create a dispatcher. Delegates to virtual methods
        /// are bound here, during base construction, but they are only invoked later from Execute,
        /// so derived fields are initialized by the time any override runs.
        /// </summary>
        protected OpCodeActionDispatcher()
        {
            // Each registration pairs an opcode number with a method group; the method group
            // resolves to the overload whose signature matches Action of Instruction and T, which
            // matters where a private two-parameter adapter shares its name with a public
            // three-parameter virtual.
            actions.SetValue( OpCodeNumber.Nop, Handle_Nop );
            // The four fixed-index argument loads go to private adapters that supply the implicit
            // index, so a derived class overrides only the single indexed Handle_Ldarg to see
            // every form of argument load.
            actions.SetValue( OpCodeNumber.Ldarg_0, Handle_Ldarg_0 );
            actions.SetValue( OpCodeNumber.Ldarg_1, Handle_Ldarg_1 );
            actions.SetValue( OpCodeNumber.Ldarg_2, Handle_Ldarg_2 );
            actions.SetValue( OpCodeNumber.Ldarg_3, Handle_Ldarg_3 );
            actions.SetValue( OpCodeNumber.Ldloc_0, Handle_Ldloc_0 );
            actions.SetValue( OpCodeNumber.Ldloc_1, Handle_Ldloc_1 );
            actions.SetValue( OpCodeNumber.Ldloc_2, Handle_Ldloc_2 );
            actions.SetValue( OpCodeNumber.Ldloc_3, Handle_Ldloc_3 );
            actions.SetValue( OpCodeNumber.Stloc_0, Handle_Stloc_0 );
            actions.SetValue( OpCodeNumber.Stloc_1, Handle_Stloc_1 );
            actions.SetValue( OpCodeNumber.Stloc_2, Handle_Stloc_2 );
            actions.SetValue( OpCodeNumber.Stloc_3, Handle_Stloc_3 );
            // Short-operand forms of argument and local access also go through adapters, which
            // read the one-byte operand and pass it as the index to the same indexed handler used
            // by the fixed and long forms.
            actions.SetValue( OpCodeNumber.Ldarg_S, Handle_Ldarg_S );
            actions.SetValue( OpCodeNumber.Ldarga_S, Handle_Ldarga_S );
            actions.SetValue( OpCodeNumber.Starg_S, Handle_Starg_S );
            actions.SetValue( OpCodeNumber.Ldloc_S, Handle_Ldloc_S );
            actions.SetValue( OpCodeNumber.Ldloca_S, Handle_Ldloca_S );
            actions.SetValue( OpCodeNumber.Stloc_S, Handle_Stloc_S );
            actions.SetValue( OpCodeNumber.Ldnull, Handle_Ldnull );
            actions.SetValue( OpCodeNumber.Ldc_I4_M1, Handle_Ldc_I4_M1 );
            actions.SetValue( OpCodeNumber.Ldc_I4_0, Handle_Ldc_I4_0 );
            actions.SetValue( OpCodeNumber.Ldc_I4_1, Handle_Ldc_I4_1 );
            actions.SetValue( OpCodeNumber.Ldc_I4_2, Handle_Ldc_I4_2 );
            actions.SetValue( OpCodeNumber.Ldc_I4_3, Handle_Ldc_I4_3 );
            actions.SetValue( OpCodeNumber.Ldc_I4_4, Handle_Ldc_I4_4 );
            actions.SetValue( OpCodeNumber.Ldc_I4_5, Handle_Ldc_I4_5 );
            actions.SetValue( OpCodeNumber.Ldc_I4_6, Handle_Ldc_I4_6 );
            actions.SetValue( OpCodeNumber.Ldc_I4_7, Handle_Ldc_I4_7 );
            actions.SetValue( OpCodeNumber.Ldc_I4_8, Handle_Ldc_I4_8 );
            // The short constant form is sign-adjusted in its adapter before reaching the shared
            // Handle_Ldc_I4, so the value the override receives is the constant the instruction
            // really loads.
            actions.SetValue( OpCodeNumber.Ldc_I4_S, Handle_Ldc_I4_S );
            // Handle_Ldc_I4 here binds to the private two-parameter overload, which reads the
            // 32-bit operand; the public virtual of the same name takes an extra value and cannot
            // be converted to this delegate type.
            actions.SetValue( OpCodeNumber.Ldc_I4, Handle_Ldc_I4 );
            actions.SetValue( OpCodeNumber.Ldc_I8, Handle_Ldc_I8 );
            actions.SetValue( OpCodeNumber.Ldc_R4, Handle_Ldc_R4 );
            actions.SetValue( OpCodeNumber.Ldc_R8, Handle_Ldc_R8 );
            actions.SetValue( OpCodeNumber.Dup, Handle_Dup );
            actions.SetValue( OpCodeNumber.Pop, Handle_Pop );
            actions.SetValue( OpCodeNumber.Jmp, Handle_Jmp );
            actions.SetValue( OpCodeNumber.Call, Handle_Call );
            actions.SetValue( OpCodeNumber.Calli, Handle_Calli );
            actions.SetValue( OpCodeNumber.Ret, Handle_Ret );
            // Short branch forms are registered to private adapters that forward to the long-form
            // handler, so overriding Handle_Br, Handle_Brfalse and the other long branch handlers
            // also covers their short encodings.
            actions.SetValue( OpCodeNumber.Br_S, Handle_Br_S );
            actions.SetValue( OpCodeNumber.Brfalse_S, Handle_Brfalse_S );
            actions.SetValue( OpCodeNumber.Brtrue_S, Handle_Brtrue_S );
            actions.SetValue( OpCodeNumber.Beq_S, Handle_Beq_S );
            actions.SetValue( OpCodeNumber.Bge_S, Handle_Bge_S );
            actions.SetValue( OpCodeNumber.Bgt_S, Handle_Bgt_S );
            actions.SetValue( OpCodeNumber.Ble_S, Handle_Ble_S );
            actions.SetValue( OpCodeNumber.Blt_S, Handle_Blt_S );
            actions.SetValue( OpCodeNumber.Bne_Un_S, Handle_Bne_Un_S );
            actions.SetValue( OpCodeNumber.Bge_Un_S, Handle_Bge_Un_S );
            actions.SetValue( OpCodeNumber.Bgt_Un_S, Handle_Bgt_Un_S );
            actions.SetValue( OpCodeNumber.Ble_Un_S, Handle_Ble_Un_S );
            actions.SetValue( OpCodeNumber.Blt_Un_S, Handle_Blt_Un_S );
            // Long branch forms go straight to their public virtual handlers; the instruction
            // passed in still carries its original opcode, so an override can tell a short branch
            // from a long one if it needs to.
            actions.SetValue( OpCodeNumber.Br, Handle_Br );
            actions.SetValue( OpCodeNumber.Brfalse, Handle_Brfalse );
            actions.SetValue( OpCodeNumber.Brtrue, Handle_Brtrue );
            actions.SetValue( OpCodeNumber.Beq, Handle_Beq );
            actions.SetValue( OpCodeNumber.Bge, Handle_Bge );
            actions.SetValue( OpCodeNumber.Bgt, Handle_Bgt );
            actions.SetValue( OpCodeNumber.Ble, Handle_Ble );
            actions.SetValue( OpCodeNumber.Blt, Handle_Blt );
            actions.SetValue( OpCodeNumber.Bne_Un, Handle_Bne_Un );
            actions.SetValue( OpCodeNumber.Bge_Un, Handle_Bge_Un );
            actions.SetValue( OpCodeNumber.Bgt_Un, Handle_Bgt_Un );
            actions.SetValue( OpCodeNumber.Ble_Un, Handle_Ble_Un );
            actions.SetValue( OpCodeNumber.Blt_Un, Handle_Blt_Un );
            // Switch has no short or long variant, so it is registered directly with no adapter.
            actions.SetValue( OpCodeNumber.Switch, Handle_Switch );
            // From here on, most opcodes map one to one onto a public virtual handler with the
            // same suffix; no operand is decoded for them, and an override reads whatever it needs
            // from the instruction.
            actions.SetValue( OpCodeNumber.Ldind_I1, Handle_Ldind_I1 );
            actions.SetValue( OpCodeNumber.Ldind_U1, Handle_Ldind_U1 );
            actions.SetValue( OpCodeNumber.Ldind_I2, Handle_Ldind_I2 );
            actions.SetValue( OpCodeNumber.Ldind_U2, Handle_Ldind_U2 );
            actions.SetValue( OpCodeNumber.Ldind_I4, Handle_Ldind_I4 );
            actions.SetValue( OpCodeNumber.Ldind_U4, Handle_Ldind_U4 );
            actions.SetValue( OpCodeNumber.Ldind_I8, Handle_Ldind_I8 );
            actions.SetValue( OpCodeNumber.Ldind_I, Handle_Ldind_I );
            actions.SetValue( OpCodeNumber.Ldind_R4, Handle_Ldind_R4 );
            actions.SetValue( OpCodeNumber.Ldind_R8, Handle_Ldind_R8 );
            actions.SetValue( OpCodeNumber.Ldind_Ref, Handle_Ldind_Ref );
            actions.SetValue( OpCodeNumber.Stind_Ref, Handle_Stind_Ref );
            actions.SetValue( OpCodeNumber.Stind_I1, Handle_Stind_I1 );
            actions.SetValue( OpCodeNumber.Stind_I2, Handle_Stind_I2 );
            actions.SetValue( OpCodeNumber.Stind_I4, Handle_Stind_I4 );
            actions.SetValue( OpCodeNumber.Stind_I8, Handle_Stind_I8 );
            actions.SetValue( OpCodeNumber.Stind_R4, Handle_Stind_R4 );
            actions.SetValue( OpCodeNumber.Stind_R8, Handle_Stind_R8 );
            // Arithmetic, bitwise and shift opcodes each have their own handler; no two of them
            // share a handler, so an analysis that treats several alike must override each one.
            actions.SetValue( OpCodeNumber.Add, Handle_Add );
            actions.SetValue( OpCodeNumber.Sub, Handle_Sub );
            actions.SetValue( OpCodeNumber.Mul, Handle_Mul );
            actions.SetValue( OpCodeNumber.Div, Handle_Div );
            actions.SetValue( OpCodeNumber.Div_Un, Handle_Div_Un );
            actions.SetValue( OpCodeNumber.Rem, Handle_Rem );
            actions.SetValue( OpCodeNumber.Rem_Un, Handle_Rem_Un );
            actions.SetValue( OpCodeNumber.And, Handle_And );
            actions.SetValue( OpCodeNumber.Or, Handle_Or );
            actions.SetValue( OpCodeNumber.Xor, Handle_Xor );
            actions.SetValue( OpCodeNumber.Shl, Handle_Shl );
            actions.SetValue( OpCodeNumber.Shr, Handle_Shr );
            actions.SetValue( OpCodeNumber.Shr_Un, Handle_Shr_Un );
            actions.SetValue( OpCodeNumber.Neg, Handle_Neg );
            actions.SetValue( OpCodeNumber.Not, Handle_Not );
            // Plain conversion opcodes are registered individually; the checked and
            // unsigned-source conversions further down have separate handlers and are not folded
            // into these.
            actions.SetValue( OpCodeNumber.Conv_I1, Handle_Conv_I1 );
            actions.SetValue( OpCodeNumber.Conv_I2, Handle_Conv_I2 );
            actions.SetValue( OpCodeNumber.Conv_I4, Handle_Conv_I4 );
            actions.SetValue( OpCodeNumber.Conv_I8, Handle_Conv_I8 );
            actions.SetValue( OpCodeNumber.Conv_R4, Handle_Conv_R4 );
            actions.SetValue( OpCodeNumber.Conv_R8, Handle_Conv_R8 );
            actions.SetValue( OpCodeNumber.Conv_U4, Handle_Conv_U4 );
            actions.SetValue( OpCodeNumber.Conv_U8, Handle_Conv_U8 );
            actions.SetValue( OpCodeNumber.Callvirt, Handle_Callvirt );
            actions.SetValue( OpCodeNumber.Cpobj, Handle_Cpobj );
            actions.SetValue( OpCodeNumber.Ldobj, Handle_Ldobj );
            actions.SetValue( OpCodeNumber.Ldstr, Handle_Ldstr );
            actions.SetValue( OpCodeNumber.Newobj, Handle_Newobj );
            actions.SetValue( OpCodeNumber.Castclass, Handle_Castclass );
            actions.SetValue( OpCodeNumber.Isinst, Handle_Isinst );
            actions.SetValue( OpCodeNumber.Conv_R_Un, Handle_Conv_R_Un );
            actions.SetValue( OpCodeNumber.Unbox, Handle_Unbox );
            actions.SetValue( OpCodeNumber.Throw, Handle_Throw );
            actions.SetValue( OpCodeNumber.Ldfld, Handle_Ldfld );
            actions.SetValue( OpCodeNumber.Ldflda, Handle_Ldflda );
            actions.SetValue( OpCodeNumber.Stfld, Handle_Stfld );
            actions.SetValue( OpCodeNumber.Ldsfld, Handle_Ldsfld );
            actions.SetValue( OpCodeNumber.Ldsflda, Handle_Ldsflda );
            actions.SetValue( OpCodeNumber.Stsfld, Handle_Stsfld );
            actions.SetValue( OpCodeNumber.Stobj, Handle_Stobj );
            // Overflow-checked conversions from an unsigned source each get their own handler,
            // distinct from the signed-source checked conversions registered later.
            actions.SetValue( OpCodeNumber.Conv_Ovf_I1_Un, Handle_Conv_Ovf_I1_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I2_Un, Handle_Conv_Ovf_I2_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I4_Un, Handle_Conv_Ovf_I4_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I8_Un, Handle_Conv_Ovf_I8_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U1_Un, Handle_Conv_Ovf_U1_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U2_Un, Handle_Conv_Ovf_U2_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U4_Un, Handle_Conv_Ovf_U4_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U8_Un, Handle_Conv_Ovf_U8_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I_Un, Handle_Conv_Ovf_I_Un );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U_Un, Handle_Conv_Ovf_U_Un );
            actions.SetValue( OpCodeNumber.Box, Handle_Box );
            actions.SetValue( OpCodeNumber.Newarr, Handle_Newarr );
            actions.SetValue( OpCodeNumber.Ldlen, Handle_Ldlen );
            actions.SetValue( OpCodeNumber.Ldelema, Handle_Ldelema );
            actions.SetValue( OpCodeNumber.Ldelem_I1, Handle_Ldelem_I1 );
            actions.SetValue( OpCodeNumber.Ldelem_U1, Handle_Ldelem_U1 );
            actions.SetValue( OpCodeNumber.Ldelem_I2, Handle_Ldelem_I2 );
            actions.SetValue( OpCodeNumber.Ldelem_U2, Handle_Ldelem_U2 );
            actions.SetValue( OpCodeNumber.Ldelem_I4, Handle_Ldelem_I4 );
            actions.SetValue( OpCodeNumber.Ldelem_U4, Handle_Ldelem_U4 );
            actions.SetValue( OpCodeNumber.Ldelem_I8, Handle_Ldelem_I8 );
            actions.SetValue( OpCodeNumber.Ldelem_I, Handle_Ldelem_I );
            actions.SetValue( OpCodeNumber.Ldelem_R4, Handle_Ldelem_R4 );
            actions.SetValue( OpCodeNumber.Ldelem_R8, Handle_Ldelem_R8 );
            actions.SetValue( OpCodeNumber.Ldelem_Ref, Handle_Ldelem_Ref );
            actions.SetValue( OpCodeNumber.Stelem_I, Handle_Stelem_I );
            actions.SetValue( OpCodeNumber.Stelem_I1, Handle_Stelem_I1 );
            actions.SetValue( OpCodeNumber.Stelem_I2, Handle_Stelem_I2 );
            actions.SetValue( OpCodeNumber.Stelem_I4, Handle_Stelem_I4 );
            actions.SetValue( OpCodeNumber.Stelem_I8, Handle_Stelem_I8 );
            actions.SetValue( OpCodeNumber.Stelem_R4, Handle_Stelem_R4 );
            actions.SetValue( OpCodeNumber.Stelem_R8, Handle_Stelem_R8 );
            actions.SetValue( OpCodeNumber.Stelem_Ref, Handle_Stelem_Ref );
            // The general Ldelem and Stelem forms are registered separately from the type-suffixed
            // element opcodes above, so an override of one does not cover the other.
            actions.SetValue( OpCodeNumber.Ldelem, Handle_Ldelem );
            actions.SetValue( OpCodeNumber.Stelem, Handle_Stelem );
            actions.SetValue( OpCodeNumber.Unbox_Any, Handle_Unbox_Any );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I1, Handle_Conv_Ovf_I1 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U1, Handle_Conv_Ovf_U1 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I2, Handle_Conv_Ovf_I2 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U2, Handle_Conv_Ovf_U2 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I4, Handle_Conv_Ovf_I4 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U4, Handle_Conv_Ovf_U4 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I8, Handle_Conv_Ovf_I8 );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U8, Handle_Conv_Ovf_U8 );
            actions.SetValue( OpCodeNumber.Refanyval, Handle_Refanyval );
            actions.SetValue( OpCodeNumber.Ckfinite, Handle_Ckfinite );
            actions.SetValue( OpCodeNumber.Mkrefany, Handle_Mkrefany );
            actions.SetValue( OpCodeNumber.Ldtoken, Handle_Ldtoken );
            actions.SetValue( OpCodeNumber.Conv_U2, Handle_Conv_U2 );
            actions.SetValue( OpCodeNumber.Conv_U1, Handle_Conv_U1 );
            actions.SetValue( OpCodeNumber.Conv_I, Handle_Conv_I );
            actions.SetValue( OpCodeNumber.Conv_Ovf_I, Handle_Conv_Ovf_I );
            actions.SetValue( OpCodeNumber.Conv_Ovf_U, Handle_Conv_Ovf_U );
            actions.SetValue( OpCodeNumber.Add_Ovf, Handle_Add_Ovf );
            actions.SetValue( OpCodeNumber.Add_Ovf_Un, Handle_Add_Ovf_Un );
            actions.SetValue( OpCodeNumber.Mul_Ovf, Handle_Mul_Ovf );
            actions.SetValue( OpCodeNumber.Mul_Ovf_Un, Handle_Mul_Ovf_Un );
            actions.SetValue( OpCodeNumber.Sub_Ovf, Handle_Sub_Ovf );
            actions.SetValue( OpCodeNumber.Sub_Ovf_Un, Handle_Sub_Ovf_Un );
            actions.SetValue( OpCodeNumber.Endfinally, Handle_Endfinally );
            // Unlike the short branches, Leave and Leave_S are each registered to their own public
            // handler, so a derived class must override both to see every leave.
            actions.SetValue( OpCodeNumber.Leave, Handle_Leave );
            actions.SetValue( OpCodeNumber.Leave_S, Handle_Leave_S );
            actions.SetValue( OpCodeNumber.Stind_I, Handle_Stind_I );
            actions.SetValue( OpCodeNumber.Conv_U, Handle_Conv_U );
            actions.SetValue( OpCodeNumber.Arglist, Handle_Arglist );
            actions.SetValue( OpCodeNumber.Ceq, Handle_Ceq );
            actions.SetValue( OpCodeNumber.Cgt, Handle_Cgt );
            actions.SetValue( OpCodeNumber.Cgt_Un, Handle_Cgt_Un );
            actions.SetValue( OpCodeNumber.Clt, Handle_Clt );
            actions.SetValue( OpCodeNumber.Clt_Un, Handle_Clt_Un );
            actions.SetValue( OpCodeNumber.Ldftn, Handle_Ldftn );
            actions.SetValue( OpCodeNumber.Ldvirtftn, Handle_Ldvirtftn );
            // The long-operand forms of argument and local access are registered to private
            // adapters that read a 16-bit operand and forward to the same indexed handlers used by
            // the fixed and one-byte forms.
            actions.SetValue( OpCodeNumber.Ldarg, Handle_Ldarg );
            actions.SetValue( OpCodeNumber.Ldarga, Handle_Ldarga );
            actions.SetValue( OpCodeNumber.Starg, Handle_Starg );
            actions.SetValue( OpCodeNumber.Ldloc, Handle_Ldloc );
            actions.SetValue( OpCodeNumber.Ldloca, Handle_Ldloca );
            actions.SetValue( OpCodeNumber.Stloc, Handle_Stloc );
            actions.SetValue( OpCodeNumber.Localloc, Handle_Localloc );
            actions.SetValue( OpCodeNumber.Endfilter, Handle_Endfilter );
            actions.SetValue( OpCodeNumber.Initobj, Handle_Initobj );
            actions.SetValue( OpCodeNumber.Cpblk, Handle_Cpblk );
            actions.SetValue( OpCodeNumber.Initblk, Handle_Initblk );
            actions.SetValue( OpCodeNumber.Rethrow, Handle_Rethrow );
            actions.SetValue( OpCodeNumber.Sizeof, Handle_Sizeof );
            actions.SetValue( OpCodeNumber.Refanytype, Handle_Refanytype );
        }

        /// <summary>
        /// The default handler body is empty, so an opcode the derived class does not override is
        /// accepted and ignored rather than rejected.
        /// </summary>
        public virtual void Handle_Nop( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Receives every argument load: the fixed forms with index 0 to 3, the short form with its
        /// byte operand and the long form with its 16-bit operand, so an override sees a single
        /// index regardless of encoding.
        /// </summary>
        public virtual void Handle_Ldarg( Instruction instruction, T state, int operand )
        {
        }

        /// <summary>
        /// Supplies the index implied by the opcode; the instruction is still passed through so an
        /// override can read its position or opcode.
        /// </summary>
        private void Handle_Ldarg_0( Instruction instruction, T state )
        {
            Handle_Ldarg( instruction, state, 0 );
        }

        private void Handle_Ldarg_1( Instruction instruction, T state )
        {
            Handle_Ldarg( instruction, state, 1 );
        }

        private void Handle_Ldarg_2( Instruction instruction, T state )
        {
            Handle_Ldarg( instruction, state, 2 );
        }

        private void Handle_Ldarg_3( Instruction instruction, T state )
        {
            Handle_Ldarg( instruction, state, 3 );
        }

        /// <summary>
        /// Shared target for every local load; the index comes from the opcode for the fixed forms
        /// and from the operand for the short and long forms.
        /// </summary>
        public virtual void Handle_Ldloc( Instruction instruction, T state, int operand )
        {
        }

        private void Handle_Ldloc_0( Instruction instruction, T state )
        {
            Handle_Ldloc( instruction, state, 0 );
        }

        private void Handle_Ldloc_1( Instruction instruction, T state )
        {
            Handle_Ldloc( instruction, state, 1 );
        }

        private void Handle_Ldloc_2( Instruction instruction, T state )
        {
            Handle_Ldloc( instruction, state, 2 );
        }

        private void Handle_Ldloc_3( Instruction instruction, T state )
        {
            Handle_Ldloc( instruction, state, 3 );
        }

        /// <summary>
        /// Shared target for every local store, following the same index rules as Handle_Ldloc.
        /// </summary>
        public virtual void Handle_Stloc( Instruction instruction, T state, int operand )
        {
        }

        private void Handle_Stloc_0( Instruction instruction, T state )
        {
            Handle_Stloc( instruction, state, 0 );
        }

        private void Handle_Stloc_1( Instruction instruction, T state )
        {
            Handle_Stloc( instruction, state, 1 );
        }

        private void Handle_Stloc_2( Instruction instruction, T state )
        {
            Handle_Stloc( instruction, state, 2 );
        }

        private void Handle_Stloc_3( Instruction instruction, T state )
        {
            Handle_Stloc( instruction, state, 3 );
        }

        /// <summary>
        /// Forwards the one-byte argument index; the cast to int does not sign-extend here, unlike
        /// the constant adapter below.
        /// </summary>
        private void Handle_Ldarg_S( Instruction instruction, T state )
        {
            // Because no sbyte reinterpretation is applied, a byte of 200 reaches Handle_Ldarg as
            // index 200, not as a negative number.
            Handle_Ldarg( instruction, state, (int)instruction.ByteOperand );
        }

        /// <summary>
        /// Shared target for taking an argument's address, called from the short and long adapters
        /// with the decoded index; there is no fixed-index form for it.
        /// </summary>
        public virtual void Handle_Ldarga( Instruction instruction, T state, int operand )
        {
        }

        private void Handle_Ldarga_S( Instruction instruction, T state )
        {
            Handle_Ldarga( instruction, state, (int)instruction.ByteOperand );
        }

        /// <summary>
        /// Shared target for argument stores, called only from the short and long adapters with the
        /// decoded index.
        /// </summary>
        public virtual void Handle_Starg( Instruction instruction, T state, int operand )
        {
        }

        private void Handle_Starg_S( Instruction instruction, T state )
        {
            Handle_Starg( instruction, state, (int)instruction.ByteOperand );
        }

        private void Handle_Ldloc_S( Instruction instruction, T state )
        {
            Handle_Ldloc( instruction, state, (int)instruction.ByteOperand );
        }

        /// <summary>
        /// Shared target for taking a local's address, reached from both the short and the long
        /// adapter.
        /// </summary>
        public virtual void Handle_Ldloca( Instruction instruction, T state, int operand )
        {
        }

        private void Handle_Ldloca_S( Instruction instruction, T state )
        {
            Handle_Ldloca( instruction, state, (int)instruction.ByteOperand );
        }

        private void Handle_Stloc_S( Instruction instruction, T state )
        {
            Handle_Stloc( instruction, state, (int)instruction.ByteOperand );
        }

        /// <summary>
        /// Ldnull has no operand, so the handler gets only the instruction and the state.
        /// </summary>
        public virtual void Handle_Ldnull( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Receives the loaded constant already decoded: minus one to eight from the fixed forms,
        /// the sign-corrected byte from the short form, and the 32-bit operand from the long form.
        /// </summary>
        public virtual void Handle_Ldc_I4( Instruction instruction, T state, int value )
        {
        }

        /// <summary>
        /// The minus-one form passes -1 explicitly, so an override does not need to know which
        /// opcode produced the value.
        /// </summary>
        private void Handle_Ldc_I4_M1( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, -1 );
        }

        private void Handle_Ldc_I4_0( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 0 );
        }

        private void Handle_Ldc_I4_1( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 1 );
        }

        private void Handle_Ldc_I4_2( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 2 );
        }

        private void Handle_Ldc_I4_3( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 3 );
        }

        private void Handle_Ldc_I4_4( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 4 );
        }

        private void Handle_Ldc_I4_5( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 5 );
        }

        private void Handle_Ldc_I4_6( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 6 );
        }

        private void Handle_Ldc_I4_7( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 7 );
        }

        private void Handle_Ldc_I4_8( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, 8 );
        }

        /// <summary>
        /// The short form stores its constant in one byte that the adapter must treat as signed
        /// before handing it on.
        /// </summary>
        private void Handle_Ldc_I4_S( Instruction instruction, T state )
        {
            // Reinterpreting the byte as sbyte in an unchecked context turns 255 into -1 and 200
            // into -56, while 127 stays 127; the result is then widened to int for Handle_Ldc_I4.
            Handle_Ldc_I4( instruction, state, (int)unchecked((sbyte)instruction.ByteOperand) );
        }

        /// <summary>
        /// Adapter for the long constant form; it shares its name with the public virtual but,
        /// having two parameters, it is the overload chosen by the delegate registration.
        /// </summary>
        private void Handle_Ldc_I4( Instruction instruction, T state )
        {
            Handle_Ldc_I4( instruction, state, instruction.Int32Operand );
        }

        /// <summary>
        /// Unlike Handle_Ldc_I4, the 64-bit and floating constant handlers receive no decoded
        /// value, so an override must read the operand from the instruction itself.
        /// </summary>
        public virtual void Handle_Ldc_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldc_R4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldc_R8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Dup( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Pop( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Jmp( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Call( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Calli( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Ret has its own handler; it is not folded into any branch handler, so control-flow
        /// overrides must handle it separately.
        /// </summary>
        public virtual void Handle_Ret( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Forwards to Handle_Br with the same instruction, so the short and long unconditional
        /// branch share a single handler; each short conditional branch adapter below does the same
        /// for its long form.
        /// </summary>
        private void Handle_Br_S( Instruction instruction, T state )
        {
            Handle_Br( instruction, state );
        }

        private void Handle_Brfalse_S( Instruction instruction, T state )
        {
            Handle_Brfalse( instruction, state );
        }

        private void Handle_Brtrue_S( Instruction instruction, T state )
        {
            Handle_Brtrue( instruction, state );
        }

        private void Handle_Beq_S( Instruction instruction, T state )
        {
            Handle_Beq( instruction, state );
        }

        private void Handle_Bge_S( Instruction instruction, T state )
        {
            Handle_Bge( instruction, state );
        }

        private void Handle_Bgt_S( Instruction instruction, T state )
        {
            Handle_Bgt( instruction, state );
        }

        private void Handle_Ble_S( Instruction instruction, T state )
        {
            Handle_Ble( instruction, state );
        }

        private void Handle_Blt_S( Instruction instruction, T state )
        {
            Handle_Blt( instruction, state );
        }

        private void Handle_Bne_Un_S( Instruction instruction, T state )
        {
            Handle_Bne_Un( instruction, state );
        }

        private void Handle_Bge_Un_S( Instruction instruction, T state )
        {
            Handle_Bge_Un( instruction, state );
        }

        private void Handle_Bgt_Un_S( Instruction instruction, T state )
        {
            Handle_Bgt_Un( instruction, state );
        }

        private void Handle_Ble_Un_S( Instruction instruction, T state )
        {
            Handle_Ble_Un( instruction, state );
        }

        private void Handle_Blt_Un_S( Instruction instruction, T state )
        {
            Handle_Blt_Un( instruction, state );
        }

        /// <summary>
        /// Receives both long and short unconditional branches; the target is not decoded here, so
        /// an override reads it from the instruction.
        /// </summary>
        public virtual void Handle_Br( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Brfalse( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Brtrue( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Beq( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Bge( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Bgt( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ble( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Blt( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Bne_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Bge_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Bgt_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ble_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Blt_Un( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Switch reaches this handler with no decoding of its target list; the instruction carries
        /// everything an override needs.
        /// </summary>
        public virtual void Handle_Switch( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_I1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_U1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_I2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_U2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_I4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_U4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_I( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_R4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_R8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldind_Ref( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_Ref( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_I1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_I2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_I4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_R4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_R8( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Each arithmetic handler sees only the instruction and the state; the checked forms such
        /// as Add_Ovf arrive at separate handlers further down.
        /// </summary>
        public virtual void Handle_Add( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Sub( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Mul( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Div( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Div_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Rem( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Rem_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_And( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Or( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Xor( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Shl( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Shr( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Shr_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Neg( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Not( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Conversion handlers are all independent; overriding Handle_Conv_I1 does not affect
        /// Conv_Ovf_I1 or Conv_Ovf_I1_Un, which have their own handlers.
        /// </summary>
        public virtual void Handle_Conv_I1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_I2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_I4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_R4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_R8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_U4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_U8( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Callvirt is kept apart from Call and Calli, so an analysis of method calls must override
        /// all three.
        /// </summary>
        public virtual void Handle_Callvirt( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Cpobj( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldobj( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldstr( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Newobj( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Castclass( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Isinst( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_R_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Unbox( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Throw( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldfld( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldflda( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stfld( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldsfld( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldsflda( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stsfld( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stobj( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// The unsigned-source checked conversions have handlers separate from the signed-source
        /// ones starting at Handle_Conv_Ovf_I1.
        /// </summary>
        public virtual void Handle_Conv_Ovf_I1_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I2_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I4_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I8_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U1_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U2_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U4_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U8_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Box( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Newarr( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldlen( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelema( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Each typed element load has its own handler; the general Handle_Ldelem form receives
        /// only the untyped opcode.
        /// </summary>
        public virtual void Handle_Ldelem_I1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_U1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_I2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_U2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_I4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_U4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_I( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_R4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_R8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldelem_Ref( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_I( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_I1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_I2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_I4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_R4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_R8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem_Ref( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Reached only by the general Ldelem opcode, not by the type-suffixed element loads.
        /// </summary>
        public virtual void Handle_Ldelem( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stelem( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Unbox_Any( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U4( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U8( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Refanyval( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ckfinite( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Mkrefany( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldtoken( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_U2( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_U1( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_I( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_I( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_Ovf_U( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Add_Ovf( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Add_Ovf_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Mul_Ovf( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Mul_Ovf_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Sub_Ovf( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Sub_Ovf_Un( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Endfinally and Endfilter, further down, have separate handlers and are not treated as
        /// returns or branches.
        /// </summary>
        public virtual void Handle_Endfinally( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Reached only by the long Leave opcode; there is no adapter folding Leave_S into it.
        /// </summary>
        public virtual void Handle_Leave( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Public and separate, unlike the short branches, so code that treats Leave and Leave_S
        /// alike must override both handlers.
        /// </summary>
        public virtual void Handle_Leave_S( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Stind_I( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Conv_U( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Arglist( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ceq( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Cgt( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Cgt_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Clt( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Clt_Un( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldftn( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Ldvirtftn( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Private adapter for the long argument-load form; it has the same name as the public
        /// virtual, and the constructor's delegate binds to this two-parameter overload.
        /// </summary>
        private void Handle_Ldarg( Instruction instruction, T state )
        {
            // The 16-bit operand is passed as the int index, so the long form reaches the same
            // handler as the fixed and one-byte forms.
            Handle_Ldarg( instruction, state, instruction.Int16Operand );
        }

        private void Handle_Ldarga( Instruction instruction, T state )
        {
            Handle_Ldarga( instruction, state, instruction.Int16Operand );
        }

        private void Handle_Starg( Instruction instruction, T state )
        {
            Handle_Starg( instruction, state, instruction.Int16Operand );
        }

        private void Handle_Ldloc( Instruction instruction, T state )
        {
            Handle_Ldloc( instruction, state, instruction.Int16Operand );
        }

        private void Handle_Ldloca( Instruction instruction, T state )
        {
            Handle_Ldloca( instruction, state, instruction.Int16Operand );
        }

        /// <summary>
        /// Last of the long-form adapters; like the others, it only decodes the operand and adds no
        /// behavior of its own.
        /// </summary>
        private void Handle_Stloc( Instruction instruction, T state )
        {
            Handle_Stloc( instruction, state, instruction.Int16Operand );
        }

        /// <summary>
        /// The remaining opcodes map directly onto their own empty virtual handlers, with no
        /// operand decoding in this class.
        /// </summary>
        public virtual void Handle_Localloc( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Endfilter( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Initobj( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Cpblk( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Initblk( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Rethrow( Instruction instruction, T state )
        {
        }

        public virtual void Handle_Sizeof( Instruction instruction, T state )
        {
        }

        /// <summary>
        /// Refanytype has no short or long variant and is dispatched like every other single-form
        /// opcode, straight from the table to this handler.
        /// </summary>
        public virtual void Handle_Refanytype( Instruction instruction, T state )
        {
        }
    }
}
