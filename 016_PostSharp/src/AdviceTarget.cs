/*
 * Holds one advice method reference with its optimization flags, advice metadata and a
 * legacy-parameter flag, and turns that reference into a concrete method instance for a target
 * declaration. CreateAdviceMethod first lets each parameter binding veto the advice. It then picks
 * generic arguments for the advice method: from constraints collected while the bindings were
 * validated, when there are any, and otherwise object for every generic parameter. Finally it
 * combines them with the aspect type's generic context.
 */
using PostSharp.Sdk;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.SymbolStore;
using System.Dynamic;
using System.Linq.Expressions;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.Xml.Serialization.Configuration;
using System.Xml.XPath;

internal struct AdviceTarget
{
	private readonly long optimizations;

	private GenericMethodReference method;

	private AdviceInfo adviceInfo;

	private bool hasLegacyParameter;

	public GenericMethodReference GetMethod()
	{
		return method;
	}

	private void SetMethod(GenericMethodReference value)
	{
		method = value;
	}

	/// <summary>
	/// With no method set the result is -1, so a default slot reports all bits set instead of its
	/// stored zero.
	/// </summary>
	public long GetOptimizations()
	{
		if (GetMethod() == null)
		{
			return -1L;
		}
		return optimizations;
	}

	public AdviceInfo GetAdviceInfo()
	{
		return adviceInfo;
	}

	private void SetAdviceInfo(AdviceInfo value)
	{
		adviceInfo = value;
	}

	public bool HasMethod()
	{
		return GetMethod() != null;
	}

	public bool GetHasLegacyParameter()
	{
		return hasLegacyParameter;
	}

	private void SetHasLegacyParameter(bool value)
	{
		hasLegacyParameter = value;
	}

	public AdviceTarget(GenericMethodReference method, long optimizations, AdviceInfo adviceInfo, bool hasLegacyParameter)
	{
		this = default(AdviceTarget);
		SetAdviceInfo(adviceInfo);
		SetMethod(method);
		this.optimizations = optimizations;
		SetHasLegacyParameter(hasLegacyParameter);
	}

	/// <summary>
	/// Requires a method to be set, since its definition is read at once. Returns null when any
	/// non-null parameter binding rejects the context.
	/// </summary>
	internal IMethod CreateAdviceMethod(AspectWeaverInstance aspectWeaverInstance, MetadataDeclaration declaration, MethodMapping methodMapping, ITypeSignature targetType = null)
	{
		ModuleDeclaration moduleDeclaration = declaration.Module;
		MethodDefDeclaration method = GetMethod().Method;
		ITypeSignature[] array = null;
		if (GetAdviceInfo() != null && GetAdviceInfo().HasParameter)
		{
			AdviceParameterBindingInstanceContext adviceParameterBindingInstanceContext = new AdviceParameterBindingInstanceContext(aspectWeaverInstance, declaration, methodMapping, (MethodDefDeclaration)GetAdviceInfo().TargetElement, targetType);
			AdviceParameterBinding[] parameters = GetAdviceInfo().GetParameters();
			foreach (AdviceParameterBinding adviceParameterBinding in parameters)
			{
				if (adviceParameterBinding != null && !adviceParameterBinding.ValidateInstance(ref adviceParameterBindingInstanceContext))
				{
					return null;
				}
			}
			// When validation left a constraint collector, each generic parameter of the advice
			// method is resolved through it. A failed lookup is treated as an internal error, and
			// a null result falls back to object.
			if (adviceParameterBindingInstanceContext.GenericConstraintCollector != null)
			{
				array = new ITypeSignature[method.GenericParameters.Count];
				for (int j = 0; j < array.Length; j++)
				{
					if (!adviceParameterBindingInstanceContext.GenericConstraintCollector.TryResolveConstraint(method.GenericParameters[j], declaration.Module, out array[j]))
					{
						throw new AssertionFailedException();
					}
					if (array[j] == null)
					{
						array[j] = moduleDeclaration.Cache.GetIntrinsic(IntrinsicType.Object);
					}
				}
			}
		}
		// With no collected constraints, a method with two generic parameters gets [object,
		// object], and a non-generic method gets an empty array.
		if (array == null)
		{
			if (method.GenericParameters.Count > 0)
			{
				array = new ITypeSignature[method.GenericParameters.Count];
				for (int k = 0; k < array.Length; k++)
				{
					array[k] = moduleDeclaration.Cache.GetIntrinsic(IntrinsicType.Object);
				}
			}
			else
			{
				array = EmptyArray<ITypeSignature>.GetInstance();
			}
		}
		ITypeSignature aspectType = aspectWeaverInstance.AspectType;
		return GetMethod().GetInstance(moduleDeclaration, new GenericMap(moduleDeclaration, ((IGeneric)aspectType).GetGenericContext(GenericContextOptions.None).Translate(moduleDeclaration), array));
	}
}
