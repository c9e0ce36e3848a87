/*
 * Routes each CIL instruction to a per-opcode visit method through a table built once in the
 * constructor, and passes a caller-supplied value of type T through unchanged. Dispatch reads the
 * opcode number, fetches the stored delegate and invokes it. Subclasses change behaviour only by
 * overriding the public virtual Visit methods, all of which do nothing by default. Private
 * wrappers fold encodings together: the constant, short and long forms of argument, local and
 * Ldc_I4 opcodes arrive with an explicit int, and short branches reuse the long-branch handler.
 * Dispatch returns nothing, so results travel back through T or through subclass state.
 */
using System;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Generic over the context type T, so each subclass chooses what travels with every instruction;
/// the class itself never reads or stores T. Construction is protected, so instances exist only as
/// subclasses that override the Visit methods they care about. A registered opcode whose Visit
/// method is not overridden is silently ignored.
/// </summary>
class InstructionDispatcher<T>
{
    /// <summary>
    /// Maps opcode numbers to handlers that take the instruction and the context. The field is
    /// private and readonly, and the constructor is the only code here that writes to it. The
    /// mapping is therefore fixed once construction finishes, and subclasses cannot add or replace
    /// routes; they change behaviour through overrides instead.
    /// </summary>
    readonly OpCodeDictionary<Action<Instruction, T>> routes;

    /// <summary>
    /// Entry point for callers walking a method body: call it once per instruction, in whatever
    /// order the walk needs. It returns nothing, so anything a handler computes must be recorded in
    /// the argument or in fields of the subclass.
    /// </summary>
    public void Dispatch(Instruction instruction, T argument)
    {
        // The lookup key is the opcode number alone; operands are left for the handler to read. A
        // null instruction fails here with a NullReferenceException before any handler runs. For
        // opcodes such as Ldc_I4_S, the delegate found is the private wrapper registered below,
        // not the public virtual.
        Action<Instruction, T> action = this.routes.GetValue( instruction.OpCodeNumber );
        // Runs the handler synchronously on the calling thread; an exception thrown by an override
        // propagates straight to the caller of Dispatch without wrapping.
        action(instruction, argument);
    }

    /// <summary>
    /// Fills the routing table. Each method group, such as this.VisitNop, becomes a delegate bound
    /// to this instance. Because the target is virtual, the delegate calls the most-derived
    /// override, so registering in the base constructor still reaches subclass code. The delegates
    /// are only created here, not invoked, so subclass fields that are not yet set are not touched.
    /// </summary>
    protected InstructionDispatcher()
    {
        // The table must exist before the first SetValue call below; every registration that
        // follows writes into this one instance.
        this.routes = new OpCodeDictionary<Action<Instruction, T>>();

        // Where a public virtual takes just the instruction and the context, it is registered
        // directly and receives the raw instruction untouched.
        this.routes.SetValue( OpCodeNumber.Nop, this.VisitNop );
        // The four constant-ordinal argument loads go through private wrappers that turn the
        // opcode itself into an explicit ordinal. An override of VisitLdarg therefore sees Ldarg_2
        // as ordinal 2 without decoding the opcode. The ordinal is passed as encoded; nothing here
        // adjusts it for an implicit this parameter.
        this.routes.SetValue( OpCodeNumber.Ldarg_0, this.Ldarg_0 );
        this.routes.SetValue( OpCodeNumber.Ldarg_1, this.Ldarg_1 );
        this.routes.SetValue( OpCodeNumber.Ldarg_2, this.Ldarg_2 );
        this.routes.SetValue( OpCodeNumber.Ldarg_3, this.Ldarg_3 );
        // Constant-ordinal local loads and stores follow the same pattern, feeding VisitLdloc and
        // VisitStloc with ordinals 0 to 3.
        this.routes.SetValue( OpCodeNumber.Ldloc_0, this.Ldloc_0 );
        this.routes.SetValue( OpCodeNumber.Ldloc_1, this.Ldloc_1 );
        this.routes.SetValue( OpCodeNumber.Ldloc_2, this.Ldloc_2 );
        this.routes.SetValue( OpCodeNumber.Ldloc_3, this.Ldloc_3 );
        this.routes.SetValue( OpCodeNumber.Stloc_0, this.Stloc_0 );
        this.routes.SetValue( OpCodeNumber.Stloc_1, this.Stloc_1 );
        this.routes.SetValue( OpCodeNumber.Stloc_2, this.Stloc_2 );
        this.routes.SetValue( OpCodeNumber.Stloc_3, this.Stloc_3 );
        // Short forms carry their index in a one-byte operand. Their wrappers read that operand
        // and forward it to the same ordinal-taking virtual as the constant and long forms, so one
        // override covers every encoding of an access.
        this.routes.SetValue( OpCodeNumber.Ldarg_S, this.Ldarg_S );
        this.routes.SetValue( OpCodeNumber.Ldarga_S, this.Ldarga_S );
        this.routes.SetValue( OpCodeNumber.Starg_S, this.Starg_S );
        this.routes.SetValue( OpCodeNumber.Ldloc_S, this.Ldloc_S );
        this.routes.SetValue( OpCodeNumber.Ldloca_S, this.Ldloca_S );
        this.routes.SetValue( OpCodeNumber.Stloc_S, this.Stloc_S );
        // Ldnull has no operand and belongs to no family, so it is routed straight to its virtual.
        this.routes.SetValue( OpCodeNumber.Ldnull, this.VisitLdnull );
        // Ldc_I4_M1 through Ldc_I4_8 each map to a wrapper that supplies the constant the opcode
        // implies, from -1 up to 8.
        this.routes.SetValue( OpCodeNumber.Ldc_I4_M1, this.Ldc_I4_M1 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_0, this.Ldc_I4_0 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_1, this.Ldc_I4_1 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_2, this.Ldc_I4_2 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_3, this.Ldc_I4_3 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_4, this.Ldc_I4_4 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_5, this.Ldc_I4_5 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_6, this.Ldc_I4_6 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_7, this.Ldc_I4_7 );
        this.routes.SetValue( OpCodeNumber.Ldc_I4_8, this.Ldc_I4_8 );
        // Ldc_I4_S needs its own wrapper because its operand byte is read as a signed value; the
        // wrapper shows the conversion.
        this.routes.SetValue( OpCodeNumber.Ldc_I4_S, this.Ldc_I4_S );
        // The target type is Action<Instruction, T>, so overload resolution here picks the private
        // two-parameter VisitLdcI4 wrapper rather than the public three-parameter virtual.
        // Renaming or removing that wrapper would make this line bind differently or fail to
        // compile.
        this.routes.SetValue( OpCodeNumber.Ldc_I4, this.VisitLdcI4 );
        // Eight-byte integer and floating-point constants are not folded into VisitLdcI4; their
        // virtuals get the raw instruction and must read the operand themselves.
        this.routes.SetValue( OpCodeNumber.Ldc_I8, this.VisitLdcI8 );
        this.routes.SetValue( OpCodeNumber.Ldc_R4, this.VisitLdcR4 );
        this.routes.SetValue( OpCodeNumber.Ldc_R8, this.VisitLdcR8 );
        this.routes.SetValue( OpCodeNumber.Dup, this.VisitDup );
        this.routes.SetValue( OpCodeNumber.Pop, this.VisitPop );
        this.routes.SetValue( OpCodeNumber.Jmp, this.VisitJmp );
        // Call, Calli and Jmp keep separate virtuals. Callvirt is registered further down with the
        // object-model opcodes and is likewise not merged with Call.
        this.routes.SetValue( OpCodeNumber.Call, this.VisitCall );
        this.routes.SetValue( OpCodeNumber.Calli, this.VisitCalli );
        this.routes.SetValue( OpCodeNumber.Ret, this.VisitRet );
        // Each of the thirteen short branch forms is routed to a private wrapper that calls the
        // matching long-form virtual, so an override of VisitBr also handles Br_S. An override
        // that needs to know which encoding it received can still inspect the instruction's opcode
        // number.
        this.routes.SetValue( OpCodeNumber.Br_S, this.Br_S );
        this.routes.SetValue( OpCodeNumber.Brfalse_S, this.Brfalse_S );
        this.routes.SetValue( OpCodeNumber.Brtrue_S, this.Brtrue_S );
        this.routes.SetValue( OpCodeNumber.Beq_S, this.Beq_S );
        this.routes.SetValue( OpCodeNumber.Bge_S, this.Bge_S );
        this.routes.SetValue( OpCodeNumber.Bgt_S, this.Bgt_S );
        this.routes.SetValue( OpCodeNumber.Ble_S, this.Ble_S );
        this.routes.SetValue( OpCodeNumber.Blt_S, this.Blt_S );
        this.routes.SetValue( OpCodeNumber.Bne_Un_S, this.Bne_Un_S );
        this.routes.SetValue( OpCodeNumber.Bge_Un_S, this.Bge_Un_S );
        this.routes.SetValue( OpCodeNumber.Bgt_Un_S, this.Bgt_Un_S );
        this.routes.SetValue( OpCodeNumber.Ble_Un_S, this.Ble_Un_S );
        this.routes.SetValue( OpCodeNumber.Blt_Un_S, this.Blt_Un_S );
        // Long branch forms go straight to the virtuals that the short-form wrappers also call.
        this.routes.SetValue( OpCodeNumber.Br, this.VisitBr );
        this.routes.SetValue( OpCodeNumber.Brfalse, this.VisitBrfalse );
        this.routes.SetValue( OpCodeNumber.Brtrue, this.VisitBrtrue );
        this.routes.SetValue( OpCodeNumber.Beq, this.VisitBeq );
        this.routes.SetValue( OpCodeNumber.Bge, this.VisitBge );
        this.routes.SetValue( OpCodeNumber.Bgt, this.VisitBgt );
        this.routes.SetValue( OpCodeNumber.Ble, this.VisitBle );
        this.routes.SetValue( OpCodeNumber.Blt, this.VisitBlt );
        this.routes.SetValue( OpCodeNumber.Bne_Un, this.VisitBneUn );
        this.routes.SetValue( OpCodeNumber.Bge_Un, this.VisitBgeUn );
        this.routes.SetValue( OpCodeNumber.Bgt_Un, this.VisitBgtUn );
        this.routes.SetValue( OpCodeNumber.Ble_Un, this.VisitBleUn );
        this.routes.SetValue( OpCodeNumber.Blt_Un, this.VisitBltUn );
        // Switch is not merged with the branch family; the override must read the target list from
        // the instruction itself.
        this.routes.SetValue( OpCodeNumber.Switch, this.VisitSwitch );
        // Indirect loads and stores keep one virtual per type suffix. Stind_I is registered
        // separately near the end of the table.
        this.routes.SetValue( OpCodeNumber.Ldind_I1, this.VisitLdindI1 );
        this.routes.SetValue( OpCodeNumber.Ldind_U1, this.VisitLdindU1 );
        this.routes.SetValue( OpCodeNumber.Ldind_I2, this.VisitLdindI2 );
        this.routes.SetValue( OpCodeNumber.Ldind_U2, this.VisitLdindU2 );
        this.routes.SetValue( OpCodeNumber.Ldind_I4, this.VisitLdindI4 );
        this.routes.SetValue( OpCodeNumber.Ldind_U4, this.VisitLdindU4 );
        this.routes.SetValue( OpCodeNumber.Ldind_I8, this.VisitLdindI8 );
        this.routes.SetValue( OpCodeNumber.Ldind_I, this.VisitLdindI );
        this.routes.SetValue( OpCodeNumber.Ldind_R4, this.VisitLdindR4 );
        this.routes.SetValue( OpCodeNumber.Ldind_R8, this.VisitLdindR8 );
        this.routes.SetValue( OpCodeNumber.Ldind_Ref, this.VisitLdindRef );
        this.routes.SetValue( OpCodeNumber.Stind_Ref, this.VisitStindRef );
        this.routes.SetValue( OpCodeNumber.Stind_I1, this.VisitStindI1 );
        this.routes.SetValue( OpCodeNumber.Stind_I2, this.VisitStindI2 );
        this.routes.SetValue( OpCodeNumber.Stind_I4, this.VisitStindI4 );
        this.routes.SetValue( OpCodeNumber.Stind_I8, this.VisitStindI8 );
        this.routes.SetValue( OpCodeNumber.Stind_R4, this.VisitStindR4 );
        this.routes.SetValue( OpCodeNumber.Stind_R8, this.VisitStindR8 );
        // Arithmetic, bitwise and shift opcodes each get their own virtual, with no folding. The
        // overflow-checked arithmetic variants are registered separately further down.
        this.routes.SetValue( OpCodeNumber.Add, this.VisitAdd );
        this.routes.SetValue( OpCodeNumber.Sub, this.VisitSub );
        this.routes.SetValue( OpCodeNumber.Mul, this.VisitMul );
        this.routes.SetValue( OpCodeNumber.Div, this.VisitDiv );
        this.routes.SetValue( OpCodeNumber.Div_Un, this.VisitDivUn );
        this.routes.SetValue( OpCodeNumber.Rem, this.VisitRem );
        this.routes.SetValue( OpCodeNumber.Rem_Un, this.VisitRemUn );
        this.routes.SetValue( OpCodeNumber.And, this.VisitAnd );
        this.routes.SetValue( OpCodeNumber.Or, this.VisitOr );
        this.routes.SetValue( OpCodeNumber.Xor, this.VisitXor );
        this.routes.SetValue( OpCodeNumber.Shl, this.VisitShl );
        this.routes.SetValue( OpCodeNumber.Shr, this.VisitShr );
        this.routes.SetValue( OpCodeNumber.Shr_Un, this.VisitShrUn );
        this.routes.SetValue( OpCodeNumber.Neg, this.VisitNeg );
        this.routes.SetValue( OpCodeNumber.Not, this.VisitNot );
        // Plain conversions keep one virtual per target type. Conv_U2, Conv_U1, Conv_I and Conv_U
        // appear later in the table but are routed the same way.
        this.routes.SetValue( OpCodeNumber.Conv_I1, this.VisitConvI1 );
        this.routes.SetValue( OpCodeNumber.Conv_I2, this.VisitConvI2 );
        this.routes.SetValue( OpCodeNumber.Conv_I4, this.VisitConvI4 );
        this.routes.SetValue( OpCodeNumber.Conv_I8, this.VisitConvI8 );
        this.routes.SetValue( OpCodeNumber.Conv_R4, this.VisitConvR4 );
        this.routes.SetValue( OpCodeNumber.Conv_R8, this.VisitConvR8 );
        this.routes.SetValue( OpCodeNumber.Conv_U4, this.VisitConvU4 );
        this.routes.SetValue( OpCodeNumber.Conv_U8, this.VisitConvU8 );
        // Object-model opcodes such as Callvirt, Newobj and the field accesses pass the raw
        // instruction, and the override resolves its operand.
        this.routes.SetValue( OpCodeNumber.Callvirt, this.VisitCallvirt );
        this.routes.SetValue( OpCodeNumber.Cpobj, this.VisitCpobj );
        this.routes.SetValue( OpCodeNumber.Ldobj, this.VisitLdobj );
        this.routes.SetValue( OpCodeNumber.Ldstr, this.VisitLdstr );
        this.routes.SetValue( OpCodeNumber.Newobj, this.VisitNewobj );
        this.routes.SetValue( OpCodeNumber.Castclass, this.VisitCastclass );
        this.routes.SetValue( OpCodeNumber.Isinst, this.VisitIsinst );
        this.routes.SetValue( OpCodeNumber.Conv_R_Un, this.VisitConvRUn );
        this.routes.SetValue( OpCodeNumber.Unbox, this.VisitUnbox );
        this.routes.SetValue( OpCodeNumber.Throw, this.VisitThrow );
        this.routes.SetValue( OpCodeNumber.Ldfld, this.VisitLdfld );
        this.routes.SetValue( OpCodeNumber.Ldflda, this.VisitLdflda );
        this.routes.SetValue( OpCodeNumber.Stfld, this.VisitStfld );
        this.routes.SetValue( OpCodeNumber.Ldsfld, this.VisitLdsfld );
        this.routes.SetValue( OpCodeNumber.Ldsflda, this.VisitLdsflda );
        this.routes.SetValue( OpCodeNumber.Stsfld, this.VisitStsfld );
        this.routes.SetValue( OpCodeNumber.Stobj, this.VisitStobj );
        // Overflow-checked conversions from an unsigned source each map to their own virtual,
        // distinct from the signed-source Conv_Ovf group registered later.
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I1_Un, this.VisitConvOvfI1Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I2_Un, this.VisitConvOvfI2Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I4_Un, this.VisitConvOvfI4Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I8_Un, this.VisitConvOvfI8Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U1_Un, this.VisitConvOvfU1Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U2_Un, this.VisitConvOvfU2Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U4_Un, this.VisitConvOvfU4Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U8_Un, this.VisitConvOvfU8Un );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I_Un, this.VisitConvOvfIUn );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U_Un, this.VisitConvOvfUUn );
        // Box, array creation and array element opcodes follow; the typed element loads and stores
        // keep one virtual per element type.
        this.routes.SetValue( OpCodeNumber.Box, this.VisitBox );
        this.routes.SetValue( OpCodeNumber.Newarr, this.VisitNewarr );
        this.routes.SetValue( OpCodeNumber.Ldlen, this.VisitLdlen );
        this.routes.SetValue( OpCodeNumber.Ldelema, this.VisitLdelema );
        this.routes.SetValue( OpCodeNumber.Ldelem_I1, this.VisitLdelemI1 );
        this.routes.SetValue( OpCodeNumber.Ldelem_U1, this.VisitLdelemU1 );
        this.routes.SetValue( OpCodeNumber.Ldelem_I2, this.VisitLdelemI2 );
        this.routes.SetValue( OpCodeNumber.Ldelem_U2, this.VisitLdelemU2 );
        this.routes.SetValue( OpCodeNumber.Ldelem_I4, this.VisitLdelemI4 );
        this.routes.SetValue( OpCodeNumber.Ldelem_U4, this.VisitLdelemU4 );
        this.routes.SetValue( OpCodeNumber.Ldelem_I8, this.VisitLdelemI8 );
        this.routes.SetValue( OpCodeNumber.Ldelem_I, this.VisitLdelemI );
        this.routes.SetValue( OpCodeNumber.Ldelem_R4, this.VisitLdelemR4 );
        this.routes.SetValue( OpCodeNumber.Ldelem_R8, this.VisitLdelemR8 );
        this.routes.SetValue( OpCodeNumber.Ldelem_Ref, this.VisitLdelemRef );
        this.routes.SetValue( OpCodeNumber.Stelem_I, this.VisitStelemI );
        this.routes.SetValue( OpCodeNumber.Stelem_I1, this.VisitStelemI1 );
        this.routes.SetValue( OpCodeNumber.Stelem_I2, this.VisitStelemI2 );
        this.routes.SetValue( OpCodeNumber.Stelem_I4, this.VisitStelemI4 );
        this.routes.SetValue( OpCodeNumber.Stelem_I8, this.VisitStelemI8 );
        this.routes.SetValue( OpCodeNumber.Stelem_R4, this.VisitStelemR4 );
        this.routes.SetValue( OpCodeNumber.Stelem_R8, this.VisitStelemR8 );
        this.routes.SetValue( OpCodeNumber.Stelem_Ref, this.VisitStelemRef );
        // Ldelem and Stelem with a type operand are routed separately from their typed
        // counterparts. An override of VisitLdelemI4 therefore does not see a Ldelem whose operand
        // names a 32-bit integer type.
        this.routes.SetValue( OpCodeNumber.Ldelem, this.VisitLdelem );
        this.routes.SetValue( OpCodeNumber.Stelem, this.VisitStelem );
        this.routes.SetValue( OpCodeNumber.Unbox_Any, this.VisitUnboxAny );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I1, this.VisitConvOvfI1 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U1, this.VisitConvOvfU1 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I2, this.VisitConvOvfI2 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U2, this.VisitConvOvfU2 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I4, this.VisitConvOvfI4 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U4, this.VisitConvOvfU4 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I8, this.VisitConvOvfI8 );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U8, this.VisitConvOvfU8 );
        this.routes.SetValue( OpCodeNumber.Refanyval, this.VisitRefanyval );
        this.routes.SetValue( OpCodeNumber.Ckfinite, this.VisitCkfinite );
        this.routes.SetValue( OpCodeNumber.Mkrefany, this.VisitMkrefany );
        this.routes.SetValue( OpCodeNumber.Ldtoken, this.VisitLdtoken );
        this.routes.SetValue( OpCodeNumber.Conv_U2, this.VisitConvU2 );
        this.routes.SetValue( OpCodeNumber.Conv_U1, this.VisitConvU1 );
        this.routes.SetValue( OpCodeNumber.Conv_I, this.VisitConvI );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_I, this.VisitConvOvfI );
        this.routes.SetValue( OpCodeNumber.Conv_Ovf_U, this.VisitConvOvfU );
        // Overflow-checked arithmetic gets its own virtuals, so an override of VisitAdd does not
        // see Add_Ovf or Add_Ovf_Un.
        this.routes.SetValue( OpCodeNumber.Add_Ovf, this.VisitAddOvf );
        this.routes.SetValue( OpCodeNumber.Add_Ovf_Un, this.VisitAddOvfUn );
        this.routes.SetValue( OpCodeNumber.Mul_Ovf, this.VisitMulOvf );
        this.routes.SetValue( OpCodeNumber.Mul_Ovf_Un, this.VisitMulOvfUn );
        this.routes.SetValue( OpCodeNumber.Sub_Ovf, this.VisitSubOvf );
        this.routes.SetValue( OpCodeNumber.Sub_Ovf_Un, this.VisitSubOvfUn );
        this.routes.SetValue( OpCodeNumber.Endfinally, this.VisitEndfinally );
        // Unlike the short conditional branches, Leave_S is not folded into Leave. Each has its
        // own virtual, so code that handles exits from protected regions must override both.
        this.routes.SetValue( OpCodeNumber.Leave, this.VisitLeave );
        this.routes.SetValue( OpCodeNumber.Leave_S, this.VisitLeaveS );
        this.routes.SetValue( OpCodeNumber.Stind_I, this.VisitStindI );
        this.routes.SetValue( OpCodeNumber.Conv_U, this.VisitConvU );
        this.routes.SetValue( OpCodeNumber.Arglist, this.VisitArglist );
        // Comparison opcodes that push a result, rather than branch, each have their own virtual.
        this.routes.SetValue( OpCodeNumber.Ceq, this.VisitCeq );
        this.routes.SetValue( OpCodeNumber.Cgt, this.VisitCgt );
        this.routes.SetValue( OpCodeNumber.Cgt_Un, this.VisitCgtUn );
        this.routes.SetValue( OpCodeNumber.Clt, this.VisitClt );
        this.routes.SetValue( OpCodeNumber.Clt_Un, this.VisitCltUn );
        this.routes.SetValue( OpCodeNumber.Ldftn, this.VisitLdftn );
        this.routes.SetValue( OpCodeNumber.Ldvirtftn, this.VisitLdvirtftn );
        // The long forms of argument and local access resolve to private two-parameter overloads
        // defined near the end of the class. These read the two-byte operand and forward it to the
        // same ordinal-taking virtuals used by the constant and short forms.
        this.routes.SetValue( OpCodeNumber.Ldarg, this.VisitLdarg );
        this.routes.SetValue( OpCodeNumber.Ldarga, this.VisitLdarga );
        this.routes.SetValue( OpCodeNumber.Starg, this.VisitStarg );
        this.routes.SetValue( OpCodeNumber.Ldloc, this.VisitLdloc );
        this.routes.SetValue( OpCodeNumber.Ldloca, this.VisitLdloca );
        this.routes.SetValue( OpCodeNumber.Stloc, this.VisitStloc );
        // The remaining opcodes cover stack allocation, filter exit, object and block
        // initialization, rethrow, sizeof and typed-reference type extraction; each is routed
        // straight to its virtual.
        this.routes.SetValue( OpCodeNumber.Localloc, this.VisitLocalloc );
        this.routes.SetValue( OpCodeNumber.Endfilter, this.VisitEndfilter );
        this.routes.SetValue( OpCodeNumber.Initobj, this.VisitInitobj );
        this.routes.SetValue( OpCodeNumber.Cpblk, this.VisitCpblk );
        this.routes.SetValue( OpCodeNumber.Initblk, this.VisitInitblk );
        this.routes.SetValue( OpCodeNumber.Rethrow, this.VisitRethrow );
        this.routes.SetValue( OpCodeNumber.Sizeof, this.VisitSizeof );
        this.routes.SetValue( OpCodeNumber.Refanytype, this.VisitRefanytype );
    }

    /// <summary>
    /// Default no-op handler. Like every public virtual here, leaving it unoverridden makes the
    /// opcode a silent pass-through when dispatched.
    /// </summary>
    public virtual void VisitNop(Instruction instruction, T argument) { }
    /// <summary>
    /// Receives every encoding of an argument load with the index already decoded. Ldarg_0 to
    /// Ldarg_3 supply a constant, Ldarg_S supplies the byte operand and Ldarg the two-byte operand.
    /// For example, a Ldarg_S with operand 5 and a Ldarg with operand 5 both arrive here with
    /// ordinal 5.
    /// </summary>
    public virtual void VisitLdarg(Instruction instruction, T argument, int ordinal) { }
    /// <summary>
    /// The opcode fixes the ordinal, so these wrappers never read the instruction's operand.
    /// </summary>
    private void Ldarg_0(Instruction instruction, T argument) { this.VisitLdarg(instruction, argument, 0); }
    private void Ldarg_1(Instruction instruction, T argument) { this.VisitLdarg(instruction, argument, 1); }
    private void Ldarg_2(Instruction instruction, T argument) { this.VisitLdarg(instruction, argument, 2); }
    private void Ldarg_3(Instruction instruction, T argument) { this.VisitLdarg(instruction, argument, 3); }
    /// <summary>
    /// Receives all six encodings of a local load, from Ldloc_0 through Ldloc, with the slot index
    /// as ordinal.
    /// </summary>
    public virtual void VisitLdloc(Instruction instruction, T argument, int ordinal) { }
    private void Ldloc_0(Instruction instruction, T argument) { this.VisitLdloc(instruction, argument, 0); }
    private void Ldloc_1(Instruction instruction, T argument) { this.VisitLdloc(instruction, argument, 1); }
    private void Ldloc_2(Instruction instruction, T argument) { this.VisitLdloc(instruction, argument, 2); }
    private void Ldloc_3(Instruction instruction, T argument) { this.VisitLdloc(instruction, argument, 3); }
    /// <summary>
    /// Receives all six encodings of a local store, with the same ordinal decoding as VisitLdloc.
    /// </summary>
    public virtual void VisitStloc(Instruction instruction, T argument, int ordinal) { }
    private void Stloc_0(Instruction instruction, T argument) { this.VisitStloc(instruction, argument, 0); }
    private void Stloc_1(Instruction instruction, T argument) { this.VisitStloc(instruction, argument, 1); }
    private void Stloc_2(Instruction instruction, T argument) { this.VisitStloc(instruction, argument, 2); }
    private void Stloc_3(Instruction instruction, T argument) { this.VisitStloc(instruction, argument, 3); }
    /// <summary>
    /// The byte operand is cast straight to int. Unlike Ldc_I4_S, it gets no sbyte
    /// reinterpretation, because here it is an index rather than a signed constant.
    /// </summary>
    private void Ldarg_S(Instruction instruction, T argument) { this.VisitLdarg(instruction, argument, (int) instruction.ByteOperand); }
    /// <summary>
    /// Receives both encodings of taking an argument's address, Ldarga_S and Ldarga; there are no
    /// constant-ordinal forms for this access.
    /// </summary>
    public virtual void VisitLdarga(Instruction instruction, T argument, int ordinal) { }
    private void Ldarga_S(Instruction instruction, T argument) { this.VisitLdarga(instruction, argument, (int) instruction.ByteOperand); }
    /// <summary>
    /// Receives Starg_S and Starg with the decoded argument index.
    /// </summary>
    public virtual void VisitStarg(Instruction instruction, T argument, int ordinal) { }
    private void Starg_S(Instruction instruction, T argument) { this.VisitStarg(instruction, argument, (int) instruction.ByteOperand); }
    private void Ldloc_S(Instruction instruction, T argument) { this.VisitLdloc(instruction, argument, (int) instruction.ByteOperand); }
    /// <summary>
    /// Receives Ldloca_S and Ldloca with the decoded local index.
    /// </summary>
    public virtual void VisitLdloca(Instruction instruction, T argument, int ordinal) { }
    private void Ldloca_S(Instruction instruction, T argument) { this.VisitLdloca(instruction, argument, (int) instruction.ByteOperand); }
    private void Stloc_S(Instruction instruction, T argument) { this.VisitStloc(instruction, argument, (int) instruction.ByteOperand); }
    public virtual void VisitLdnull(Instruction instruction, T argument) { }
    /// <summary>
    /// Receives every 32-bit integer constant load with its value decoded, twelve opcodes in all:
    /// Ldc_I4_M1, Ldc_I4_0 through Ldc_I4_8, Ldc_I4_S and Ldc_I4. An analysis that tracks constants
    /// needs only this override and can ignore which encoding produced the value.
    /// </summary>
    public virtual void VisitLdcI4(Instruction instruction, T argument, int operand) { }
    /// <summary>
    /// Each wrapper passes the constant its opcode stands for; Ldc_I4_M1 supplies -1.
    /// </summary>
    private void Ldc_I4_M1(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, -1); }
    private void Ldc_I4_0(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 0); }
    private void Ldc_I4_1(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 1); }
    private void Ldc_I4_2(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 2); }
    private void Ldc_I4_3(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 3); }
    private void Ldc_I4_4(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 4); }
    private void Ldc_I4_5(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 5); }
    private void Ldc_I4_6(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 6); }
    private void Ldc_I4_7(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 7); }
    private void Ldc_I4_8(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, 8); }
    /// <summary>
    /// The operand byte is reinterpreted as signed before widening: 127 stays 127, 128 becomes -128
    /// and 255 becomes -1. The unchecked context keeps that reinterpretation from throwing
    /// OverflowException when the code is compiled as checked.
    /// </summary>
    private void Ldc_I4_S(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, (int) unchecked((sbyte) instruction.ByteOperand)); }
    /// <summary>
    /// Shares the VisitLdcI4 name with the public virtual but takes only two parameters, which lets
    /// the constructor register it as an Action&lt;Instruction, T&gt;. It forwards the full 32-bit
    /// operand unchanged.
    /// </summary>
    private void VisitLdcI4(Instruction instruction, T argument) { this.VisitLdcI4(instruction, argument, instruction.Int32Operand); }
    /// <summary>
    /// The eight-byte integer and floating-point constant loads get no decoded value; an override
    /// must read the operand from the instruction.
    /// </summary>
    public virtual void VisitLdcI8(Instruction instruction, T argument) { }
    public virtual void VisitLdcR4(Instruction instruction, T argument) { }
    public virtual void VisitLdcR8(Instruction instruction, T argument) { }
    public virtual void VisitDup(Instruction instruction, T argument) { }
    public virtual void VisitPop(Instruction instruction, T argument) { }
    public virtual void VisitJmp(Instruction instruction, T argument) { }
    public virtual void VisitCall(Instruction instruction, T argument) { }
    public virtual void VisitCalli(Instruction instruction, T argument) { }
    public virtual void VisitRet(Instruction instruction, T argument) { }
    /// <summary>
    /// The short-branch wrappers pass on the same instruction object, so an override can still read
    /// the branch target and the opcode number.
    /// </summary>
    private void Br_S(Instruction instruction, T argument) { this.VisitBr(instruction, argument); }
    private void Brfalse_S(Instruction instruction, T argument) { this.VisitBrfalse(instruction, argument); }
    private void Brtrue_S(Instruction instruction, T argument) { this.VisitBrtrue(instruction, argument); }
    private void Beq_S(Instruction instruction, T argument) { this.VisitBeq(instruction, argument); }
    private void Bge_S(Instruction instruction, T argument) { this.VisitBge(instruction, argument); }
    private void Bgt_S(Instruction instruction, T argument) { this.VisitBgt(instruction, argument); }
    private void Ble_S(Instruction instruction, T argument) { this.VisitBle(instruction, argument); }
    private void Blt_S(Instruction instruction, T argument) { this.VisitBlt(instruction, argument); }
    private void Bne_Un_S(Instruction instruction, T argument) { this.VisitBneUn(instruction, argument); }
    private void Bge_Un_S(Instruction instruction, T argument) { this.VisitBgeUn(instruction, argument); }
    private void Bgt_Un_S(Instruction instruction, T argument) { this.VisitBgtUn(instruction, argument); }
    private void Ble_Un_S(Instruction instruction, T argument) { this.VisitBleUn(instruction, argument); }
    private void Blt_Un_S(Instruction instruction, T argument) { this.VisitBltUn(instruction, argument); }
    /// <summary>
    /// Receives both Br and Br_S. Likewise, each conditional branch virtual below also receives its
    /// _S counterpart.
    /// </summary>
    public virtual void VisitBr(Instruction instruction, T argument) { }
    public virtual void VisitBrfalse(Instruction instruction, T argument) { }
    public virtual void VisitBrtrue(Instruction instruction, T argument) { }
    public virtual void VisitBeq(Instruction instruction, T argument) { }
    public virtual void VisitBge(Instruction instruction, T argument) { }
    public virtual void VisitBgt(Instruction instruction, T argument) { }
    public virtual void VisitBle(Instruction instruction, T argument) { }
    public virtual void VisitBlt(Instruction instruction, T argument) { }
    public virtual void VisitBneUn(Instruction instruction, T argument) { }
    public virtual void VisitBgeUn(Instruction instruction, T argument) { }
    public virtual void VisitBgtUn(Instruction instruction, T argument) { }
    public virtual void VisitBleUn(Instruction instruction, T argument) { }
    public virtual void VisitBltUn(Instruction instruction, T argument) { }
    /// <summary>
    /// Receives only Switch; no other opcode is routed here.
    /// </summary>
    public virtual void VisitSwitch(Instruction instruction, T argument) { }
    /// <summary>
    /// Indirect load and store handlers, one per type suffix; Stind_I arrives separately at
    /// VisitStindI further down.
    /// </summary>
    public virtual void VisitLdindI1(Instruction instruction, T argument) { }
    public virtual void VisitLdindU1(Instruction instruction, T argument) { }
    public virtual void VisitLdindI2(Instruction instruction, T argument) { }
    public virtual void VisitLdindU2(Instruction instruction, T argument) { }
    public virtual void VisitLdindI4(Instruction instruction, T argument) { }
    public virtual void VisitLdindU4(Instruction instruction, T argument) { }
    public virtual void VisitLdindI8(Instruction instruction, T argument) { }
    public virtual void VisitLdindI(Instruction instruction, T argument) { }
    public virtual void VisitLdindR4(Instruction instruction, T argument) { }
    public virtual void VisitLdindR8(Instruction instruction, T argument) { }
    public virtual void VisitLdindRef(Instruction instruction, T argument) { }
    public virtual void VisitStindRef(Instruction instruction, T argument) { }
    public virtual void VisitStindI1(Instruction instruction, T argument) { }
    public virtual void VisitStindI2(Instruction instruction, T argument) { }
    public virtual void VisitStindI4(Instruction instruction, T argument) { }
    public virtual void VisitStindI8(Instruction instruction, T argument) { }
    public virtual void VisitStindR4(Instruction instruction, T argument) { }
    public virtual void VisitStindR8(Instruction instruction, T argument) { }
    /// <summary>
    /// Arithmetic, bitwise, shift and unary handlers each receive exactly one opcode.
    /// </summary>
    public virtual void VisitAdd(Instruction instruction, T argument) { }
    public virtual void VisitSub(Instruction instruction, T argument) { }
    public virtual void VisitMul(Instruction instruction, T argument) { }
    public virtual void VisitDiv(Instruction instruction, T argument) { }
    public virtual void VisitDivUn(Instruction instruction, T argument) { }
    public virtual void VisitRem(Instruction instruction, T argument) { }
    public virtual void VisitRemUn(Instruction instruction, T argument) { }
    public virtual void VisitAnd(Instruction instruction, T argument) { }
    public virtual void VisitOr(Instruction instruction, T argument) { }
    public virtual void VisitXor(Instruction instruction, T argument) { }
    public virtual void VisitShl(Instruction instruction, T argument) { }
    public virtual void VisitShr(Instruction instruction, T argument) { }
    public virtual void VisitShrUn(Instruction instruction, T argument) { }
    public virtual void VisitNeg(Instruction instruction, T argument) { }
    public virtual void VisitNot(Instruction instruction, T argument) { }
    /// <summary>
    /// Conversion handlers, one per opcode, with no grouping of checked with unchecked or signed
    /// with unsigned forms.
    /// </summary>
    public virtual void VisitConvI1(Instruction instruction, T argument) { }
    public virtual void VisitConvI2(Instruction instruction, T argument) { }
    public virtual void VisitConvI4(Instruction instruction, T argument) { }
    public virtual void VisitConvI8(Instruction instruction, T argument) { }
    public virtual void VisitConvR4(Instruction instruction, T argument) { }
    public virtual void VisitConvR8(Instruction instruction, T argument) { }
    public virtual void VisitConvU4(Instruction instruction, T argument) { }
    public virtual void VisitConvU8(Instruction instruction, T argument) { }
    /// <summary>
    /// Handlers for Callvirt, object copy and load, string load, construction, casts, unboxing,
    /// throwing and field access; each receives the undecoded instruction.
    /// </summary>
    public virtual void VisitCallvirt(Instruction instruction, T argument) { }
    public virtual void VisitCpobj(Instruction instruction, T argument) { }
    public virtual void VisitLdobj(Instruction instruction, T argument) { }
    public virtual void VisitLdstr(Instruction instruction, T argument) { }
    public virtual void VisitNewobj(Instruction instruction, T argument) { }
    public virtual void VisitCastclass(Instruction instruction, T argument) { }
    public virtual void VisitIsinst(Instruction instruction, T argument) { }
    public virtual void VisitConvRUn(Instruction instruction, T argument) { }
    public virtual void VisitUnbox(Instruction instruction, T argument) { }
    public virtual void VisitThrow(Instruction instruction, T argument) { }
    public virtual void VisitLdfld(Instruction instruction, T argument) { }
    public virtual void VisitLdflda(Instruction instruction, T argument) { }
    public virtual void VisitStfld(Instruction instruction, T argument) { }
    public virtual void VisitLdsfld(Instruction instruction, T argument) { }
    public virtual void VisitLdsflda(Instruction instruction, T argument) { }
    public virtual void VisitStsfld(Instruction instruction, T argument) { }
    public virtual void VisitStobj(Instruction instruction, T argument) { }
    /// <summary>
    /// Checked conversions from an unsigned source; each receives exactly one opcode.
    /// </summary>
    public virtual void VisitConvOvfI1Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI2Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI4Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI8Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU1Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU2Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU4Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU8Un(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfIUn(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfUUn(Instruction instruction, T argument) { }
    /// <summary>
    /// Boxing and array handlers, including one per typed element load and store.
    /// </summary>
    public virtual void VisitBox(Instruction instruction, T argument) { }
    public virtual void VisitNewarr(Instruction instruction, T argument) { }
    public virtual void VisitLdlen(Instruction instruction, T argument) { }
    public virtual void VisitLdelema(Instruction instruction, T argument) { }
    public virtual void VisitLdelemI1(Instruction instruction, T argument) { }
    public virtual void VisitLdelemU1(Instruction instruction, T argument) { }
    public virtual void VisitLdelemI2(Instruction instruction, T argument) { }
    public virtual void VisitLdelemU2(Instruction instruction, T argument) { }
    public virtual void VisitLdelemI4(Instruction instruction, T argument) { }
    public virtual void VisitLdelemU4(Instruction instruction, T argument) { }
    public virtual void VisitLdelemI8(Instruction instruction, T argument) { }
    public virtual void VisitLdelemI(Instruction instruction, T argument) { }
    public virtual void VisitLdelemR4(Instruction instruction, T argument) { }
    public virtual void VisitLdelemR8(Instruction instruction, T argument) { }
    public virtual void VisitLdelemRef(Instruction instruction, T argument) { }
    public virtual void VisitStelemI(Instruction instruction, T argument) { }
    public virtual void VisitStelemI1(Instruction instruction, T argument) { }
    public virtual void VisitStelemI2(Instruction instruction, T argument) { }
    public virtual void VisitStelemI4(Instruction instruction, T argument) { }
    public virtual void VisitStelemI8(Instruction instruction, T argument) { }
    public virtual void VisitStelemR4(Instruction instruction, T argument) { }
    public virtual void VisitStelemR8(Instruction instruction, T argument) { }
    public virtual void VisitStelemRef(Instruction instruction, T argument) { }
    /// <summary>
    /// Receive the type-operand forms of element load and store, separate from the typed handlers
    /// above.
    /// </summary>
    public virtual void VisitLdelem(Instruction instruction, T argument) { }
    public virtual void VisitStelem(Instruction instruction, T argument) { }
    public virtual void VisitUnboxAny(Instruction instruction, T argument) { }
    /// <summary>
    /// Checked conversions from a signed source, one opcode each.
    /// </summary>
    public virtual void VisitConvOvfI1(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU1(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI2(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU2(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI4(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU4(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI8(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU8(Instruction instruction, T argument) { }
    /// <summary>
    /// Typed-reference, finiteness-check and token-load handlers, one opcode each.
    /// </summary>
    public virtual void VisitRefanyval(Instruction instruction, T argument) { }
    public virtual void VisitCkfinite(Instruction instruction, T argument) { }
    public virtual void VisitMkrefany(Instruction instruction, T argument) { }
    public virtual void VisitLdtoken(Instruction instruction, T argument) { }
    public virtual void VisitConvU2(Instruction instruction, T argument) { }
    public virtual void VisitConvU1(Instruction instruction, T argument) { }
    public virtual void VisitConvI(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfI(Instruction instruction, T argument) { }
    public virtual void VisitConvOvfU(Instruction instruction, T argument) { }
    /// <summary>
    /// Overflow-checked arithmetic handlers, kept separate from VisitAdd, VisitMul and VisitSub.
    /// </summary>
    public virtual void VisitAddOvf(Instruction instruction, T argument) { }
    public virtual void VisitAddOvfUn(Instruction instruction, T argument) { }
    public virtual void VisitMulOvf(Instruction instruction, T argument) { }
    public virtual void VisitMulOvfUn(Instruction instruction, T argument) { }
    public virtual void VisitSubOvf(Instruction instruction, T argument) { }
    public virtual void VisitSubOvfUn(Instruction instruction, T argument) { }
    public virtual void VisitEndfinally(Instruction instruction, T argument) { }
    /// <summary>
    /// Leave and Leave_S reach separate handlers, unlike the short conditional branches. An
    /// override that wants every exit from a protected region must implement both.
    /// </summary>
    public virtual void VisitLeave(Instruction instruction, T argument) { }
    public virtual void VisitLeaveS(Instruction instruction, T argument) { }
    public virtual void VisitStindI(Instruction instruction, T argument) { }
    public virtual void VisitConvU(Instruction instruction, T argument) { }
    public virtual void VisitArglist(Instruction instruction, T argument) { }
    /// <summary>
    /// Comparison handlers that push a result rather than branch.
    /// </summary>
    public virtual void VisitCeq(Instruction instruction, T argument) { }
    public virtual void VisitCgt(Instruction instruction, T argument) { }
    public virtual void VisitCgtUn(Instruction instruction, T argument) { }
    public virtual void VisitClt(Instruction instruction, T argument) { }
    public virtual void VisitCltUn(Instruction instruction, T argument) { }
    /// <summary>
    /// Function-pointer loads, one opcode each.
    /// </summary>
    public virtual void VisitLdftn(Instruction instruction, T argument) { }
    public virtual void VisitLdvirtftn(Instruction instruction, T argument) { }
    /// <summary>
    /// Private two-parameter overloads for the long forms, which the constructor registers under
    /// the same names as the public ordinal-taking virtuals; overload resolution against
    /// Action&lt;Instruction, T&gt; picks these. Each reads the two-byte operand, casts it to int
    /// and forwards it, so a Ldloc with operand 10 reaches VisitLdloc with ordinal 10.
    /// </summary>
    private void VisitLdarg(Instruction instruction, T argument) { this.VisitLdarg(instruction, argument, (int) instruction.Int16Operand); }
    private void VisitLdarga(Instruction instruction, T argument) { this.VisitLdarga(instruction, argument, (int) instruction.Int16Operand); }
    private void VisitStarg(Instruction instruction, T argument) { this.VisitStarg(instruction, argument, (int) instruction.Int16Operand); }
    private void VisitLdloc(Instruction instruction, T argument) { this.VisitLdloc(instruction, argument, (int) instruction.Int16Operand); }
    private void VisitLdloca(Instruction instruction, T argument) { this.VisitLdloca(instruction, argument, (int) instruction.Int16Operand); }
    private void VisitStloc(Instruction instruction, T argument) { this.VisitStloc(instruction, argument, (int) instruction.Int16Operand); }
    /// <summary>
    /// The remaining handlers each receive exactly one opcode.
    /// </summary>
    public virtual void VisitLocalloc(Instruction instruction, T argument) { }
    public virtual void VisitEndfilter(Instruction instruction, T argument) { }
    public virtual void VisitInitobj(Instruction instruction, T argument) { }
    public virtual void VisitCpblk(Instruction instruction, T argument) { }
    public virtual void VisitInitblk(Instruction instruction, T argument) { }
    public virtual void VisitRethrow(Instruction instruction, T argument) { }
    public virtual void VisitSizeof(Instruction instruction, T argument) { }
    /// <summary>
    /// Receives Refanytype only; like the other handlers, it does nothing unless overridden.
    /// </summary>
    public virtual void VisitRefanytype(Instruction instruction, T argument) { }
}
