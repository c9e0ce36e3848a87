/*
 * Describes a state machine whose kind is None: only the public method and state machine type are
 * recorded, and every field or name member throws NotSupportedException, so callers must check the
 * kind first.
 */
using System;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

internal sealed class UnsupportedStateMachineInfo : StateMachineInfo {
    /// <summary>
    /// The kind is always None, whichever type is passed.
    /// </summary>
    public UnsupportedStateMachineInfo(MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineTypeDef) : base(StateMachineKind.None, publicMethod, stateMachineTypeDef) {
		
	}
	/// <summary>
	/// These four field getters throw on any read.
	/// </summary>
	public override FieldDefDeclaration StateField {
		get {
			throw new NotSupportedException();
		}
	}

	public override FieldDefDeclaration InstanceField {
		get {
			throw new NotSupportedException();
		}
	}

	public override FieldDefDeclaration AsyncMethodBuilderField {
		get {
			throw new NotSupportedException();
		}
	}

	public override FieldDefDeclaration CurrentValueField {
		get {
			throw new NotSupportedException();
		}
	}

	/// <summary>
	/// Naming also throws.
	/// </summary>
	internal override string GetStateMachineName() {
		throw new NotSupportedException();
	}

	/// <summary>
	/// Throws for any parameter, null included.
	/// </summary>
	internal override string GetParameterFieldName(ParameterDeclaration parameter) {
		throw new NotSupportedException();
	}
}
