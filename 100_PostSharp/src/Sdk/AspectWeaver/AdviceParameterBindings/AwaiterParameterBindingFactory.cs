/*
 * Binds an [Awaiter] advice parameter on OnMethodEntryAdvice or OnMethodResumeAdvice to a local
 * that stores an awaiter. It also provides helpers that load that local and call its IsCompleted
 * getter. The group's CreateState supplies a State object that EmitLoadParameter fills the first
 * time it is used, so later loads through the same state reuse one local. Validate requires a
 * pointer-typed parameter whose pointed-to type implements ICriticalNotifyCompletion or
 * INotifyCompletion. EmitLoadValue, EmitLoadAddress, EmitCallGetIsCompleted and GetAwaiterType all
 * read State.Awaiter, so they need a state on which EmitLoadParameter has already run.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    internal class AwaiterParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
        {
            return new AwaiterParameterBindingGroup( this, adviceGroup );
        }
    }

    internal class AwaiterParameterBindingGroup : AdviceParameterBindingGroup
    {
        public AwaiterParameterBindingGroup( AwaiterParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
        {
            return new AwaiterParameterBinding( this, adviceInfo, parameter, attribute );
        }

        public override object CreateState()
        {
            return new AwaiterParameterBinding.State();
        }
    }
    
    internal class AwaiterParameterBinding : AdviceParameterBinding
    {
        /// <summary>
        /// Holds the awaiter local once it is defined, so every load made with the same state
        /// object refers to one storage.
        /// </summary>
        internal class State
        {
            public ILocalStorage Awaiter;
        }

        readonly Assets assets;

        internal AwaiterParameterBinding(
            AwaiterParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute )
            : base( parent, adviceInfo, parameter, attribute )
        {
            var module = Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;

            // One Assets per module comes from the cache, so the four type lookups are not
            // repeated for each binding.
            assets = module.Cache.GetItem( () => new Assets( module ) );
        }

        private class Assets
        {
            public readonly ITypeSignature OnMethodEntryAdviceType;
            public readonly ITypeSignature OnMethodResumeAdviceType;
            public readonly ITypeSignature INotifyCompletionType;
            public readonly ITypeSignature ICriticalNotifyCompletionType;
            
            public Assets( ModuleDeclaration module)
            {
                this.OnMethodEntryAdviceType = module.FindType( typeof(OnMethodEntryAdvice) );
                this.OnMethodResumeAdviceType = module.FindType( typeof(OnMethodResumeAdvice) );
                this.INotifyCompletionType = module.FindType( typeof(INotifyCompletion) );
                // ICriticalNotifyCompletion is looked up without throwing, so this field is null
                // when the type cannot be resolved, and Validate then accepts INotifyCompletion
                // alone.
                this.ICriticalNotifyCompletionType = module.FindType( typeof(ICriticalNotifyCompletion), BindingOptions.DontThrowException );                
            }
        }


        public override bool Validate()
        {
            // The advice fails only when its type equals neither OnMethodEntryAdvice nor
            // OnMethodResumeAdvice, each translated into the advice type's module before
            // comparison.
            if (
                !this.assets.OnMethodEntryAdviceType.TranslateType(AdviceInfo.AdviceType.Module)
                    .Equals( AdviceInfo.AdviceType )  &&
                    
                !this.assets.OnMethodResumeAdviceType.TranslateType(AdviceInfo.AdviceType.Module)
                    .Equals( AdviceInfo.AdviceType ) )
            {
                AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( this.AdviceInfo.TargetElement.ParentMember ),
                    SeverityType.Error, "LA0151", "[Awaiter]", this.AdviceInfo.TargetElement.ParentMember,
                    "OnMethodEntryAdvice, OnMethodResumeAdvice" );
                return false;
            }

            // The advice parameter must be declared as a pointer type; otherwise LA0152 is
            // reported and validation stops.
            if ( !this.Parameter.ParameterType.IsPointer() )
            {
                AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( this.Parameter ),
                    SeverityType.Error, "LA0152", this.AdviceInfo.TargetElement );
                return false;
            }

            // Stripping the pointer leaves the awaiter type itself; for example, a parameter
            // declared as ref TaskAwaiter gives TaskAwaiter.
            var nakedParameterType = Parameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

            // The check passes if the awaiter type is assignable to ICriticalNotifyCompletion
            // (when that type was found) or to INotifyCompletion; failing both reports the same
            // LA0152 as a non-pointer parameter.
            if ( ( this.assets.ICriticalNotifyCompletionType == null ||
                   !nakedParameterType.IsAssignableTo( this.assets.ICriticalNotifyCompletionType.TranslateType( nakedParameterType.Module ) ) ) &&
                 !nakedParameterType.IsAssignableTo( this.assets.INotifyCompletionType.TranslateType( nakedParameterType.Module ) ) )
            {
                AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( this.Parameter ),
                    SeverityType.Error, "LA0152", this.AdviceInfo.TargetElement );
                return false;
            }

            return base.Validate();
        }

        public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
        {
            var state = (State) context.State;
            var methodBody = context.InstructionWriter.CurrentInstructionSequence.MethodBody;

            // The type is translated into the module of the method being written, then stripped of
            // its pointer, so the local holds the awaiter itself.
            ITypeSignature awaiterType = Parameter.ParameterType.TranslateType( methodBody.Module )
                .GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

            // With no state, or with a state that holds no local yet, a new local named "awaiter"
            // is defined in the root block; only a non-null state keeps it for later loads.
            if ( state == null || state.Awaiter == null )
            {
                ILocalStorage awaiterStorage =
                    context.MethodMappingWriter.MethodMapping.DefineLocalStorage( awaiterType, methodBody.RootInstructionBlock,
                        "awaiter", true );
                awaiterStorage.EmitLoadAddress( context.InstructionWriter );
             
                if ( state != null )
                {
                    state.Awaiter = awaiterStorage;
                    
                }
            }
            else
            {
                // A later binding that shares the state but expects another awaiter type gets
                // LA0153 reported, yet the address of the existing local is still loaded.
                if (
                    !state.Awaiter.Type.Equals(
                        awaiterType ) )
                {
                    AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error, "LA0153", this.AdviceInfo.TargetElement, awaiterType, state.Awaiter.Type );
                }
                    
                state.Awaiter.EmitLoadAddress( context.InstructionWriter );
            }
        }


        /// <summary>
        /// Needs a state on which EmitLoadParameter has already stored a local; a null state or an
        /// unset Awaiter ends in a NullReferenceException.
        /// </summary>
        public void EmitLoadValue( InstructionWriter instructionWriter, object state )
        {
            ((State) state).Awaiter.EmitLoad( instructionWriter );
        }

        public void EmitLoadAddress( InstructionWriter instructionWriter, object state )
        {
            ((State) state).Awaiter.EmitLoadAddress( instructionWriter );
        }

        public void EmitCallGetIsCompleted( InstructionWriter instructionWriter, object state )
        {

            IMethod getIsCompletedMethod;

            ITypeSignature awaiterType = this.GetAwaiterType(state);


            // If the awaiter type is a generic instance, we need to find the getter in its definition type, then make an instance at emit time.
            GenericTypeInstanceTypeSignature genericInstance = awaiterType.GetNakedType( TypeNakingOptions.Default ) as GenericTypeInstanceTypeSignature;
            // For a non-generic awaiter, the getter is taken directly from its type definition and
            // translated into the module being written.
            if ( genericInstance == null )
            {
                IType typeDefinition = ((ITypeSignature) (awaiterType as IType)).GetTypeDefinition();

                // Single() throws if the definition has no method named get_IsCompleted or has
                // more than one.
                getIsCompletedMethod = typeDefinition.Methods.GetByName( "get_IsCompleted" )
                    .Single()
                    .TranslateMethod( instructionWriter.MethodBody.Module );
            }
            else
            {
                // For a generic awaiter, the getter is found on the generic definition, then
                // instantiated with the instance's generic arguments, mapped into the getter's
                // module.
                GenericMap genericContext = genericInstance.GetGenericContext( GenericContextOptions.None );
                TypeDefDeclaration typeDefinition = ((ITypeSignature) genericInstance.GenericDefinition).GetTypeDefinition();

                MethodDefDeclaration getIsCompletedMethodDefinition = typeDefinition.Methods.GetByName( "get_IsCompleted" )
                    .Single();
                
                getIsCompletedMethod = getIsCompletedMethodDefinition.GetGenericInstance( genericContext.Translate( getIsCompletedMethodDefinition.Module ) )
                    .TranslateMethod( instructionWriter.MethodBody.Module );
            }

            // A value-type awaiter is called through its address, so the getter runs on the stored
            // local rather than on a copy; a reference type needs only the reference.
            if ( awaiterType.IsValueType() )
            {
                EmitLoadAddress( instructionWriter, state );
            }
            else
            {
                EmitLoadValue( instructionWriter, state );
            }

            instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, getIsCompletedMethod );
        }

        /// <summary>
        /// Returns the type of the stored local, which EmitLoadParameter set from the parameter's
        /// pointer-stripped type.
        /// </summary>
        public ITypeSignature GetAwaiterType( object state )
        {
            return ((State) state).Awaiter.Type;
        }

       
    }
}
