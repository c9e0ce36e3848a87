/*
 * Builds the nested class that runs a rewritten iterator: a sealed type derived from
 * BaseGeneratedIteratorStateMachine<element>, whose generic parameters are the kickoff's
 * declaring-type parameters followed by its method parameters. CreateEnumerableStateMachine must
 * be called first because it sets createdType, which the constructor, fields, MoveNext,
 * CreateCallTarget and CreateCreateCopy all attach to. The call-target override calls the copied
 * original method, and CreateCopy builds a fresh instance carrying the same arguments and
 * instance. The return type is parsed once in the constructor, both to choose between the
 * enumerable and enumerator call targets and to find the element type.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Aspects.Internals.StateMachine;
using PostSharp.Sdk.AspectInfrastructure.StateMachine;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator
{
    class IteratorStateMachineGenerator
    {
        /// <summary>
        /// kickoffMethod is the method whose call site now returns the state machine; targetMethod
        /// holds the copied original body that the call target invokes.
        /// </summary>
        private readonly MethodDefDeclaration kickoffMethod;
        private readonly MethodDefDeclaration targetMethod;
        private readonly EnumerableReturnInfo enumerableReturnInfo;
        private readonly Assets assets;
        /// <summary>
        /// Null until CreateEnumerableStateMachine runs.
        /// </summary>
        private TypeDefDeclaration createdType;

        public IteratorStateMachineGenerator(MethodDefDeclaration kickoffMethod, MethodDefDeclaration targetMethod)
        {
            this.kickoffMethod = kickoffMethod;
            this.targetMethod = targetMethod;
            // The kickoff's return type is classified here; any type whose short name is not
            // IEnumerable is handled as an enumerator.
            this.enumerableReturnInfo = ParseEnumerableType(this.kickoffMethod.ReturnParameter.ParameterType);

            // Assets is obtained through the module's cache, with the lambda performing the
            // lookups from the target method's module.
            this.assets = targetMethod.Module.Cache.GetItem<Assets>(() => new Assets(targetMethod.Module));
        }

        /// <summary>
        /// Generates the state machine type, its fields, its constructor and an empty MoveNext method.
        /// </summary>
        public GeneratedIteratorStateMachine CreateEnumerableStateMachine()
        {
            // The element type is rewritten into the state machine's generic parameters before it
            // instantiates the base class.
            ITypeSignature tEnumerableElement = this.GetElementTypeWithinStateMachine();
            // This one-entry map supplies the base class's single type argument.
            var tEnumerableElementMap = new GenericMap(tEnumerableElement.Module, new List<ITypeSignature>() { tEnumerableElement }, null);

            // createdType is assigned before the constructor, fields and MoveNext are created,
            // because each of them is added to it.
            this.createdType = this.CreateStateMachineType(tEnumerableElementMap);

            MethodDefDeclaration constructorMethod = this.CreateConstructor(tEnumerableElementMap);
            FieldDefDeclaration instanceField = this.CreateField("instance", this.kickoffMethod.Module.Cache.GetIntrinsic(IntrinsicType.Object));
            FieldDefDeclaration argumentsField = this.CreateField("arguments", this.kickoffMethod.Module.Cache.GetType(typeof(Arguments)));
            CreatedEmptyMethod moveNext = this.CreateMoveNextMethod();

            return new GeneratedIteratorStateMachine(this.createdType, moveNext, constructorMethod, instanceField, argumentsField, tEnumerableElementMap);
        }

        /// <summary>
        /// Rewrites the element type so that the kickoff's type and method generic parameters
        /// become the state machine's type parameters. Type parameter i stays at position i, and
        /// method parameter j moves to position declaringTypeGpsCount + j. Example: for
        /// C&lt;T&gt;.M&lt;U&gt;() returning IEnumerable&lt;U&gt;, U (method parameter 0) becomes
        /// type parameter 1 of the state machine.
        /// </summary>
        private ITypeSignature GetElementTypeWithinStateMachine()
        {
            int kickoffGpsCount = kickoffMethod.GenericParameters.Count;
            int declaringTypeGpsCount = kickoffMethod.DeclaringType.GenericParameters.Count;

            List<ITypeSignature> kickoffMethodGps = new List<ITypeSignature>();
            List<ITypeSignature> declaringTypeGps = new List<ITypeSignature>();
            for (int i = 0; i < declaringTypeGpsCount; i++)
                declaringTypeGps.Add(GenericParameterTypeSignature.GetInstance(kickoffMethod.Module, i, GenericParameterKind.Type));
            for (int i = 0; i < kickoffGpsCount; i++)
                kickoffMethodGps.Add(GenericParameterTypeSignature.GetInstance(kickoffMethod.Module, declaringTypeGpsCount + i, GenericParameterKind.Type));
            GenericMap kickoffMap = new GenericMap(kickoffMethod.Module, declaringTypeGps, kickoffMethodGps);

            return enumerableReturnInfo.ElementType.MapGenericArguments(kickoffMap);
        }

        /// <summary>
        /// Declares the state machine as a nested type of the kickoff's declaring type. Its name
        /// comes from the kickoff's name through the debugger special-name format and is made
        /// unique among the existing nested types.
        /// </summary>
        private TypeDefDeclaration CreateStateMachineType(GenericMap tEnumerableElementMap)
        {
            TypeDefDeclaration kickoffType = this.kickoffMethod.DeclaringType;
            string declarationSpecialName = DebuggerSpecialNames.GetDeclarationSpecialName("{0}", this.kickoffMethod.Name, DebuggerSpecialDeclarationKind.StateMachineType);
            string stateMachineTypeName = kickoffType.Types.GetUniqueName(declarationSpecialName, 1);
            TypeDefDeclaration stateMachineTypeDef = new TypeDefDeclaration()
            {
                Name = stateMachineTypeName,
                Attributes = TypeAttributes.NestedPublic | TypeAttributes.Public | TypeAttributes.Sealed
            };

            kickoffType.Types.Add(stateMachineTypeDef);

            AddGenericParameters(stateMachineTypeDef, this.kickoffMethod);

            // The base type is BaseGeneratedIteratorStateMachine instantiated over the element
            // type, already expressed in the new type's generic parameters.
            stateMachineTypeDef.BaseType = this.assets.BaseGeneratedIteratorStateMachine.GetGenericInstance(tEnumerableElementMap);

            CompilerGeneratedAttributeHelper.AddAttributes(stateMachineTypeDef);

            return stateMachineTypeDef;
        }

        /// <summary>
        /// Copies the declaring type's generic parameters and then the method's onto the state
        /// machine, so a kickoff C&lt;T&gt;.M&lt;U&gt;() yields a type with parameters at positions
        /// 0 and 1. Constraints are cloned through a map that renumbers method parameters after the
        /// type parameters, so a constraint U : T becomes a constraint on parameter 1 that refers
        /// to parameter 0.
        /// </summary>
        private static void AddGenericParameters(TypeDefDeclaration stateMachineTypeDef, MethodDefDeclaration kickoffMethodDef)
        {
            var module = kickoffMethodDef.Module;
            var declaringTypeGenericParameters = kickoffMethodDef.DeclaringType.GenericParameters;
            var mehtodGenericParameters = kickoffMethodDef.GenericParameters;

            var declaringTypeGps = new ITypeSignature[declaringTypeGenericParameters.Count];
            var methodGps = new ITypeSignature[mehtodGenericParameters.Count];
            for (int i = 0; i < declaringTypeGenericParameters.Count; i++)
            {
                declaringTypeGps[i] = module.Cache.GetGenericParameter(i, GenericParameterKind.Type);
            }
            for (int i = 0; i < mehtodGenericParameters.Count; i++)
            {
                methodGps[i] = module.Cache.GetGenericParameter(i + declaringTypeGenericParameters.Count, GenericParameterKind.Type);
            }
            var mapToNewGenericParameters = new GenericMap(module, declaringTypeGps, methodGps);

            foreach (var declaringTypeGp in declaringTypeGenericParameters)
            {
                // Clone the generic parameters.

                var newGenericParameter = declaringTypeGp.Clone(module);

                // Variance is removed because the CLI allows variant generic parameters only on
                // interfaces and delegates, and the state machine is a class.
                newGenericParameter.Attributes &= ~GenericParameterAttributes.VarianceMask;
                stateMachineTypeDef.GenericParameters.Add(newGenericParameter);
                newGenericParameter.Constraints.AddRangeCloned(declaringTypeGp.Constraints, mapToNewGenericParameters);
            }

            foreach (var methodGp in mehtodGenericParameters)
            {
                var newGenericParameter = methodGp.Clone(module);

                // Method generic parameters become type generic parameters placed after those of the declaring type.
                newGenericParameter.Ordinal = stateMachineTypeDef.GenericParameters.Count;
                // The kind changes to Type so the cloned parameter is read as a parameter of the
                // state machine type rather than of a method.
                newGenericParameter.Kind = GenericParameterKind.Type;

                stateMachineTypeDef.GenericParameters.Add(newGenericParameter);
                newGenericParameter.Constraints.AddRangeCloned(methodGp.Constraints, mapToNewGenericParameters);
            }
        }

        /// <summary>
        /// Creates an internal constructor that calls the base class constructor found in Assets,
        /// instantiated over the element type; the call-site code and CreateCopy both create
        /// instances through it.
        /// </summary>
        private MethodDefDeclaration CreateConstructor(GenericMap enumerableElementInsideStateMachine)
        {
            var baseCtorGeneric = this.assets.BaseStateMachineConstructor.GetGenericMethod().GetGenericInstance(enumerableElementInsideStateMachine);
            var ctor = ConstructorBuilder.CreateDecoratingConstructor(this.createdType, baseCtorGeneric, MethodAttributes.Assembly);

            return ctor;
        }

        /// <summary>
        /// Adds an internal field to the state machine. It is used for the 'instance' field
        /// (object) and the 'arguments' field (Arguments) that the call-site code and CreateCopy
        /// fill.
        /// </summary>
        private FieldDefDeclaration CreateField(string fieldName, ITypeSignature fieldType)
        {
            var field = new FieldDefDeclaration()
            {
                Name = fieldName,
                Attributes = FieldAttributes.Assembly,
                FieldType = fieldType
            };
            this.createdType.Fields.Add(field);
            return field;
        }

        /// <summary>
        /// Creates MoveNext as a virtual instance method returning bool, with a modifiable empty
        /// body; the kickoff transformation later redirects code into its principal block and
        /// return sequence.
        /// </summary>
        private CreatedEmptyMethod CreateMoveNextMethod()
        {
            var moveNextMethod = new MethodDefDeclaration()
            {
                Name = "MoveNext",
                CallingConvention = CallingConvention.HasThis,
                Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.Virtual
            };

            this.createdType.Methods.Add(moveNextMethod);
            moveNextMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.createdType.Module.Cache.GetIntrinsic(IntrinsicType.Boolean));

            using (var writer = InstructionWriter.GetInstance())
            {
                return StateMachineGenerationHelper.CreateModifiableMethodBody(writer, moveNextMethod);
            }
        }

        /// <summary>
        /// Overrides CallTargetEnumerableMethod when the kickoff returns an IEnumerable type and
        /// CallTargetEnumeratorMethod otherwise; the override body calls the copied target method.
        /// </summary>
        public void CreateCallTarget(MethodMapping moveNextMapping)
        {
            IMethod stmMethod;
            if (this.enumerableReturnInfo.IsEnumerable)
            {
                stmMethod = this.assets.BaseStateMachineCallTargetEnumerable;
            }
            else
            {
                stmMethod = this.assets.BaseStateMachineCallTargetEnumerator;
            }

            var callTargetInstructionBlock = CodeEmittingHelper.CreateOverrideMethod(
                this.createdType,
                stmMethod,
                GenericMap.Empty);

            this.EmitCallTargetCode(callTargetInstructionBlock, moveNextMapping);
        }

        /// <summary>
        /// Splits the state machine's generic parameters back into type and method arguments for
        /// the call. The last ones, as many as the kickoff method has, become method arguments, and
        /// the rest become type arguments. Example: for C&lt;T&gt;.M&lt;U&gt;() with state machine
        /// parameters at 0 and 1, the target is called as C&lt;param 0&gt;.target&lt;param 1&gt;.
        /// </summary>
        private void EmitCallTargetCode(InstructionBlock callTargetInstructionBlock, MethodMapping moveNextMapping)
        {
            using (var writer = InstructionWriter.GetInstance())
            {
                writer.AttachInstructionSequence(callTargetInstructionBlock.AddInstructionSequence());

                List<ITypeSignature> tdGeneric = new List<ITypeSignature>();
                List<ITypeSignature> mdGeneric = new List<ITypeSignature>();

                var mdGenericParameters = this.kickoffMethod.GenericParameters.Count;
                var tdGenericParameters = this.createdType.GenericParameters.Count - mdGenericParameters;

                for (var i = 0; i < tdGenericParameters; i++)
                {
                    tdGeneric.Add(this.createdType.GenericParameters[i]);
                }
                for (var i = 0; i < mdGenericParameters; i++)
                {
                    mdGeneric.Add(this.createdType.GenericParameters[tdGenericParameters + i]);
                }
                var callMap = new GenericMap(this.targetMethod.Module, tdGeneric, mdGeneric);

                // this must be the method call
                StateMachineGenerationHelper.CallTargetMethod(writer, this.targetMethod, callMap, moveNextMapping);

                writer.EmitInstruction(OpCodeNumber.Ret);
                writer.DetachInstructionSequence();
            }
        }

        /// <summary>
        /// Overrides CreateCopy to build a new state machine of the same type, copy the arguments
        /// and instance into it through the given mapping, and return it.
        /// </summary>
        public void CreateCreateCopy(GeneratedIteratorStateMachine references, GeneratedMoveNextMethodMapping moveNextMethodMapping)
        {
            var createCopyInstructionBlock = CodeEmittingHelper.CreateOverrideMethod(
                this.createdType,
                this.assets.BaseStateMachineCreateCopy,
                references.ElementMapWithinStateMachine);

            using (var writer = InstructionWriter.GetInstance())
            {
                var instructionSequence = createCopyInstructionBlock.AddInstructionSequence();
                writer.AttachInstructionSequence(instructionSequence);

                // Within the state machine type its own generic context is used, so the new
                // instance has the same type arguments as the current one.
                LocalVariableSymbol stateMachine =
                    StateMachineGenerationHelper.EmitStateMachineInstantiation(references.Constructor.DeclaringType.GetGenericContext(GenericContextOptions.None), writer, createCopyInstructionBlock, references.Constructor);
                StateMachineGenerationHelper.EmitLoadArgumentsAndInstance(moveNextMethodMapping, writer, stateMachine, references.ArgumentsField, references.InstanceField, references.Type.GetGenericContext(GenericContextOptions.None));
                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, stateMachine);
                writer.EmitInstruction(OpCodeNumber.Ret);

                writer.DetachInstructionSequence();
            }
        }

        /// <summary>
        /// Classifies the return type by its definition's short name and takes the first generic
        /// argument as the element type, falling back to object for non-generic types. Examples:
        /// IEnumerable&lt;int&gt; gives (true, int), IEnumerator&lt;string&gt; gives (false,
        /// string), and non-generic IEnumerable gives (true, object).
        /// </summary>
        private static EnumerableReturnInfo ParseEnumerableType(ITypeSignature enumerableType)
        {
            var definition = enumerableType.GetTypeDefinition();
            var definitionGenericContext = enumerableType.GetGenericContext(GenericContextOptions.None);
            var hasGenericArgs = definitionGenericContext.GenericTypeParameterCount > 0;

            // Only the short name is compared, so any type named IEnumerable counts as enumerable
            // and every other name is handled as an enumerator.
            bool isEnumerable = definition.ShortName == "IEnumerable";

            ITypeSignature elementType = hasGenericArgs ? definitionGenericContext.GetGenericTypeParameter(0) : enumerableType.Module.Cache.GetIntrinsic(IntrinsicType.Object);
            return new EnumerableReturnInfo(isEnumerable, elementType);
        }

        /// <summary>
        /// Acts as container for methods from other assemblies
        /// </summary>
        private class Assets
        {
            public readonly IGenericTypeDefinition BaseGeneratedIteratorStateMachine;
            public readonly IMethod BaseStateMachineConstructor;
            public readonly IMethod BaseStateMachineCreateCopy;
            public readonly IMethod BaseStateMachineCallTargetEnumerable;
            public readonly IMethod BaseStateMachineCallTargetEnumerator;

            public Assets(ModuleDeclaration module)
            {
                // Looks up the open generic base class, then its constructor, CreateCopy and both
                // call-target methods by name.
                this.BaseGeneratedIteratorStateMachine = (IGenericTypeDefinition)module.FindType(typeof(BaseGeneratedIteratorStateMachine<>));
                this.BaseStateMachineConstructor = module.FindMethod(this.BaseGeneratedIteratorStateMachine, ".ctor", 0);
                this.BaseStateMachineCreateCopy = module.FindMethod(this.BaseGeneratedIteratorStateMachine, "CreateCopy");
                this.BaseStateMachineCallTargetEnumerable = module.FindMethod(this.BaseGeneratedIteratorStateMachine, "CallTargetEnumerableMethod");
                this.BaseStateMachineCallTargetEnumerator = module.FindMethod(this.BaseGeneratedIteratorStateMachine, "CallTargetEnumeratorMethod");
            }
        }
    }
}
