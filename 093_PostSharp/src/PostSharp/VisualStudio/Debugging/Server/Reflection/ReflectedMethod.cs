/*
 * Describes one method definition of a loaded CLR module and answers PostSharp-specific questions
 * about it: whether it is aspect or generated code, which methods it is linked to, and how it
 * relates to its async state machine. The constructor reads all metadata at once through the
 * module's metadata import: names, attribute flags and the tokens of related methods. Related
 * methods are kept as tokens and resolved into objects through the declaring module's cache when
 * read. Sequence points are fetched on demand by sending a serialized request to another debugger
 * component.
 */
using Dia2Lib;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using PostSharp.VisualStudio.Debugging.Server.Messaging;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    class ReflectedMethod : IReflectedMethod
    {
        // These would generally be init-only but they need to be assigned before calling the constructor.
        private string name;
        private string fullName;

        /// <summary>
        /// Each link stores the related method's token and resolves it through
        /// DeclaringModule.GetMethodDef when read. Building one method therefore never builds the
        /// methods it points to.
        /// </summary>
        private LazySlim<ReflectedMethod, int?, IReflectedMethod> targetMethod;
        private LazySlim<ReflectedMethod, int?, IReflectedMethod> sourceMethod;
        private LazySlim<ReflectedMethod, int[], IReadOnlyList<IReflectedMethod>> bindingMethods;
        private LazySlim<ReflectedMethod, int?, IReflectedMethod> asyncMoveNextMethod;
        private LazySlim<ReflectedMethod, int?, IReflectedMethod> asyncKickOffMethod;
        /// <summary>
        /// Created last in the constructor with a factory that calls LoadSequencePoints, so no
        /// request is sent until SequencePoints is read.
        /// </summary>
        private LazySlim<ReflectedMethod, SequencePointSet> sequencePoints;
        private IReflectionProvider provider;

        private bool isAspectMethod;
        private bool isAspectGeneratedCode;
        private bool isCompilerGeneratedCode;
        private DebuggerStepOverAspectBehavior stepOverAspectBehavior;
             

        public IReflectionProvider ReflectionProvider => provider;
        public IReflectedModule DeclaringModule { get; }
        public int Token { get; }
        /// <summary>
        /// The method id pairs the metadata token with a version of 0.
        /// </summary>
        public DkmClrMethodId Id => new DkmClrMethodId(this.Token, 0);

        public string Name => this.name;
        public string FullName => this.fullName;

        public IReflectedMethod TargetMethod => this.targetMethod.GetValue( this );
        public IReflectedMethod SourceMethod => this.sourceMethod.GetValue( this );
        public IReadOnlyList<IReflectedMethod> BindingMethods => this.bindingMethods.GetValue( this );

        public IReflectedMethod AsyncMoveNextMethod => this.asyncMoveNextMethod.GetValue( this );
        public IReflectedMethod AsyncKickOffMethod => this.asyncKickOffMethod.GetValue( this );
        /// <summary>
        /// AsyncMoveNextMethod is set by LoadKickOffMethod and AsyncKickOffMethod by
        /// LoadMoveNextMethod. So a method counts as MoveNext only when its kick-off method was
        /// found, and as kick-off only when its MoveNext was found. Checking these resolves the
        /// linked method.
        /// </summary>
        public bool IsAsyncMoveNextMethod => this.AsyncKickOffMethod != null;
        public bool IsAsyncKickOffMethod => this.AsyncMoveNextMethod != null;

        /// <summary>
        /// A MoveNext method also reports the aspect flags of its kick-off method.
        /// Compiler-generated status is not carried over this way.
        /// </summary>
        public bool IsAspectMethod => this.isAspectMethod || (this.IsAsyncMoveNextMethod && this.AsyncKickOffMethod.IsAspectMethod);
        public bool IsAspectGeneratedCode => this.isAspectGeneratedCode || (this.IsAsyncMoveNextMethod && this.AsyncKickOffMethod.IsAspectGeneratedCode);
        public bool IsCompilerGeneratedCode => this.isCompilerGeneratedCode;

        /// <summary>
        /// The names follow the attributes. A method carrying a target-method attribute is a source
        /// method, and one carrying a source-method attribute is a target method.
        /// </summary>
        public bool IsSourceMethod => this.TargetMethod != null;
        public bool IsTargetMethod => this.SourceMethod != null;
        public DebuggerStepOverAspectBehavior StepOverAspectBehavior => this.stepOverAspectBehavior;

        public SequencePointSet SequencePoints => this.sequencePoints.GetValue( this );

        public ReflectedMethod( IReflectionProvider provider, IReflectedModule declaringModule, int token )
        {
            this.provider = provider;
            this.DeclaringModule = declaringModule;
            this.Token = token;
            // The default links hold a fixed result: null, or an empty list for binding methods.
            // The properties therefore work when no attribute is found or the metadata could not
            // be read. Only the Load methods that find their attribute replace these links.
            this.sourceMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( null );
            this.targetMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( null );
            this.bindingMethods = new LazySlim<ReflectedMethod, int[], IReadOnlyList<IReflectedMethod>>( new IReflectedMethod[0] );
            this.asyncMoveNextMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( null );
            this.asyncKickOffMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( null );

            // Both branches end in LoadMethodDataShared. Any component type other than IDE or
            // Monitor stops construction with an exception.
            switch ( DkmComponentAnalyzer.GetComponentType( this.DeclaringModule.RuntimeInstance ) )
            {
                case DkmComponentType.IDE:
                    this.LoadMethodDataIDE( this.DeclaringModule, this.Id );
                    break;

                case DkmComponentType.Monitor:
                    this.LoadMethodDataMonitor( this.DeclaringModule, this.Id );
                    break;

                default:
                    throw new InvalidOperationException( "Cannot create ReflectedMethod outside of Dkm component (instrument thread first?)." );
            }


            this.sequencePoints = new LazySlim<ReflectedMethod, SequencePointSet>( m => m.LoadSequencePoints() );

        }

        private void LoadMethodDataIDE( IReflectedModule reflectedModule, DkmClrMethodId method )
        {
            this.LoadMethodDataShared( reflectedModule, method );
        }

        private void LoadMethodDataMonitor( IReflectedModule reflectedModule, DkmClrMethodId method )
        {
            this.LoadMethodDataShared( reflectedModule, method );
        }

        private void LoadMethodDataShared( IReflectedModule reflectedModule, DkmClrMethodId method )
        {

            // An instruction address at IL offset 0 is built only to reach the module instance and
            // method id through the debugger API. The casts assume the module's runtime and module
            // instances are the CLR wrappers.
            var instructionAddress = DkmClrInstructionAddress.Create(
                ((DkmClrRuntimeInstanceWrapper) reflectedModule.RuntimeInstance).DkmClrRuntimeInstance, 
                ((DkmClrModuleInstanceWrapper)reflectedModule.RuntimeModuleInstance).DkmModuleInstance, 
                method, 0, 0, null );
            
            var methodToken = method.Token;

            IMetadataImport metadataImport = null; 

            try
            {
                // Open metadata
                metadataImport = (IMetadataImport)instructionAddress.ModuleInstance.GetMetaDataImport();

                // Load method data.
                MetadataImportHelpers.GetMethodName( metadataImport, instructionAddress.MethodId.Token, out this.name );
                // The names are written straight into the fields through out parameters, before
                // any attribute is read.
                MetadataImportHelpers.GetMethodFullName( metadataImport, instructionAddress.MethodId.Token, out this.fullName );

                // Each loader reads its own attribute and sets only its own fields. If one throws,
                // the loaders after it do not run and their fields keep their defaults.
                this.LoadCompilerGeneratedAttribute( methodToken, metadataImport );
                this.LoadAspectGeneratedCodeAttribute( methodToken, metadataImport );
                this.LoadAspectMethodAttribute( methodToken, metadataImport );
                this.LoadTargetMethodAttribute( methodToken, metadataImport );
                this.LoadSourceMethodAttribute( methodToken, metadataImport );
                this.LoadBindingMethodAttributes( methodToken, metadataImport );
                this.LoadKickOffMethod( methodToken, metadataImport );
                // Must run after the name is read, because it only acts on a method called
                // MoveNext.
                this.LoadMoveNextMethod( methodToken, metadataImport );


            }
            catch ( COMException ce )
            {
                // These two HRESULTs are treated as unreadable metadata. Construction goes on with
                // whatever was loaded before the error, and everything else keeps its default.
                if ( ce.HResult == unchecked((int)0x8013110D) )
                {
                    metadataImport = null;
                }
                else if ( ce.HResult == unchecked((int)0x80070008) )
                {
                    metadataImport = null;
                }
                else
                {
                    // Other COM errors propagate unchanged. A rethrow from this block is not
                    // caught by the later catch clauses, so these errors get no module details
                    // attached.
                    throw;
                }
            }
            catch ( BadImageFormatException )
            {
                // A malformed image is handled like the two HRESULTs above: loading stops and the
                // method keeps its defaults.
                metadataImport = null;
            }
            catch ( Exception ex ) when ( !instructionAddress.ModuleInstance.IsUnloaded )
            {
                // This handler runs only while the module is still loaded. It attaches module
                // flags, layout and runtime type to the exception before rethrowing. An exception
                // from an unloaded module propagates without these details.
                ex.Data["ModuleClrFlags"] = instructionAddress.ModuleInstance.ClrFlags.ToString();
                ex.Data["ModuleFlags"] = instructionAddress.ModuleInstance.Flags.ToString();
                ex.Data["ModuleMemoryLayout"] = instructionAddress.ModuleInstance.MemoryLayout.ToString();
                ex.Data["ModuleIsPostSharpDll"] = instructionAddress.ModuleInstance.IsPostSharpDll();
                ex.Data["RuntimeInstanceType"] = instructionAddress.RuntimeInstance.GetType().FullName;
                throw;
            }
            finally
            {
                // Releases the metadata import when the reference is still held, whether loading
                // completed or an exception is propagating.
                if ( metadataImport != null && Marshal.IsComObject( metadataImport ) )
                {
                    Marshal.ReleaseComObject( metadataImport );
                }
            }
        }

        /// <summary>
        /// The method is marked compiler generated when the attribute is on the method itself or on
        /// its declaring type. For example, every method of a class marked CompilerGenerated
        /// counts.
        /// </summary>
        private void LoadCompilerGeneratedAttribute( int methodToken, IMetadataImport metadataImport )
        {
            if ( MetadataImportHelpers.IsAttributeDefined( metadataImport, methodToken, "System.Runtime.CompilerServices.CompilerGeneratedAttribute" ) )
            {
                this.isCompilerGeneratedCode = true;
            }
            else if ( MetadataImportHelpers.GetMemberParentTypeToken( metadataImport, methodToken, out var typeToken )
                 && MetadataImportHelpers.IsAttributeDefined( metadataImport, typeToken, "System.Runtime.CompilerServices.CompilerGeneratedAttribute" ) )
            {
                this.isCompilerGeneratedCode = true;
            }
        }

        /// <summary>
        /// Same two-level lookup as above, for the aspect-generated-code attribute on the method or
        /// its declaring type.
        /// </summary>
        private void LoadAspectGeneratedCodeAttribute( int methodToken, IMetadataImport metadataImport )
        {
            if ( MetadataImportHelpers.IsAttributeDefined( metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute" ) )
            {
                this.isAspectGeneratedCode = true;
            }
            else if ( MetadataImportHelpers.GetMemberParentTypeToken( metadataImport, methodToken, out var typeToken )
                 && MetadataImportHelpers.IsAttributeDefined( metadataImport, typeToken, "PostSharp.Aspects.Internals.DebuggerAspectGeneratedCodeAttribute" ) )
            {
                this.isAspectGeneratedCode = true;
            }
        }

        /// <summary>
        /// The attribute's integer argument is cast to the step-over behavior. The enum cast does
        /// not check the range, so an unknown number is kept as it is.
        /// </summary>
        private void LoadAspectMethodAttribute( int methodToken, IMetadataImport metadataImport )
        {
            if ( MetadataImportHelpers.GetAttributeArgumentInt( metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerAspectMethodAttribute", out var behavior ) )
            {
                this.isAspectMethod = true;
                this.stepOverAspectBehavior = (DebuggerStepOverAspectBehavior)behavior;
            }
        }

        private void LoadTargetMethodAttribute( int methodToken, IMetadataImport metadataImport )
        {
            // The attribute's integer argument is the metadata token of the target method in the
            // same module. It becomes a method object only when TargetMethod is read.
            if (MetadataImportHelpers.GetAttributeArgumentInt( metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerTargetMethodAttribute", out var targetToken ))
            {
                this.targetMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( (int?)targetToken,
                    (m, i) => i == null ? null : m.DeclaringModule.GetMethodDef( i.Value ) );
            }
        }

        private void LoadSourceMethodAttribute( int methodToken, IMetadataImport metadataImport )
        {
            // Mirrors the target-method case: the argument is a method token in this module and is
            // resolved when SourceMethod is read.
            if ( MetadataImportHelpers.GetAttributeArgumentInt( metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerSourceMethodAttribute", out var targetToken ) )
            {
                this.sourceMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( (int?)targetToken,
                    (m, i) => i == null ? null : m.DeclaringModule.GetMethodDef( i.Value ) );
            }
        }

        private void LoadBindingMethodAttributes( int methodToken, IMetadataImport metadataImport )
        {
            // Each binding-method attribute on the method contributes one token. When read, the
            // tokens resolve in order into an array, so tokens a and b give two entries. An entry
            // is null where GetMethodDef returns null.
            if ( MetadataImportHelpers.GetMultipleAttributeArgumentInt( metadataImport, methodToken, "PostSharp.Aspects.Internals.DebuggerBindingMethodAttribute", out var targetTokens ) )
            {
                this.bindingMethods = new LazySlim<ReflectedMethod, int[], IReadOnlyList<IReflectedMethod>>( targetTokens,
                    ( m, i ) => i == null ? null : (IReadOnlyList<IReflectedMethod>)i.Select( x => m.DeclaringModule.GetMethodDef( x ) ).ToArray() );
            }
        }

        private void LoadKickOffMethod( int methodToken, IMetadataImport metadataImport )
        {
            // For a kick-off method, the attribute's string argument names its state-machine type.
            // The nested type with the matching name is looked up under the declaring type, and
            // its MoveNext becomes AsyncMoveNextMethod. Every lookup must succeed, or the link
            // keeps its null default.
            if ( MetadataImportHelpers.GetAttributeArgumentString( metadataImport, methodToken, "System.Runtime.CompilerServices.AsyncStateMachineAttribute", out var stateMachineTypeFullName ) )
            {
                if ( MetadataImportHelpers.GetMemberParentTypeToken( metadataImport, methodToken, out var sourceTypeToken )
                     && MetadataImportHelpers.GetNestedTypeTokenByName( metadataImport, sourceTypeToken, MetadataImportHelpers.GetTypeNameFromTypeFullName( stateMachineTypeFullName ), out var stateMachineTypeToken )
                     && MetadataImportHelpers.GetMethodTokensByName( metadataImport, stateMachineTypeToken, "MoveNext", out var moveNextMethodTokens ) )
                {

                    // If the state-machine type declares more than one MoveNext, only the first
                    // token found is used.
                    this.asyncMoveNextMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( (int?)moveNextMethodTokens[0], 
                                (m, i) => i == null ? null : m.DeclaringModule.GetMethodDef( i.Value ));
                }
            }
        }

        private void LoadMoveNextMethod( int methodToken, IMetadataImport metadataImport )
        {
            int kickOffMethodToken = 0;

            // This path runs only for a method named MoveNext whose declaring type's full name can
            // be read. Otherwise kickOffMethodToken stays 0 and the link keeps its null default.
            if ( this.name == "MoveNext"
                 && MetadataImportHelpers.GetMemberParentTypeToken( metadataImport, methodToken, out var stateMachineTypeToken )
                 && MetadataImportHelpers.GetTypeFullName( metadataImport, stateMachineTypeToken, out var stateMachineTypeFullName ) )
            {
                // The method name sits between the last '<' and the last '>'. For a state-machine
                // type named C+<Run>d__1, start is 2 and end is 6, so the substring from index 3
                // of length 3 gives Run.
                int start = stateMachineTypeFullName.LastIndexOf( '<' );
                int end = stateMachineTypeFullName.LastIndexOf( '>' );

                if ( start >= 0 || end > start )
                {
                    string originalMethodName = stateMachineTypeFullName.Substring( start + 1, end - start - 1 );

                    // There are two cases, depending on whether there is another PostSharp aspect after us.

                    if ( MetadataImportHelpers.GetNestedMemberParentTypeToken( metadataImport, stateMachineTypeToken, out var originalClassToken )
                         && MetadataImportHelpers.GetMethodTokensByName( metadataImport, originalClassToken, originalMethodName, out var postSharpizedMethodTokens )
                         && MetadataImportHelpers.GetMethodTokensByName( metadataImport, originalClassToken,
                                $"<{originalMethodName}>z__OriginalMethod", out var pureMethodTokens ) )
                    {
                        // This point is reached only if three lookups succeed: the class enclosing
                        // the state machine, its methods named like the original, and its
                        // <Run>z__OriginalMethod methods. Methods with the plain name are searched
                        // first, and the z__OriginalMethod ones only when none of those matches.
                        if ( !SearchMethods( postSharpizedMethodTokens ) )
                        {
                            SearchMethods( pureMethodTokens );
                        }
                    }
                }
            }


            // Zero means the search found no match.
            if ( kickOffMethodToken != 0 )
            {
                this.asyncKickOffMethod = new LazySlim<ReflectedMethod, int?, IReflectedMethod>( (int?) kickOffMethodToken,
                    ( m, i ) => i == null ? null : m.DeclaringModule.GetMethodDef( i.Value ) );
            }

            // Local function that reads metadataImport and stateMachineTypeFullName from the
            // enclosing method and writes the first match into kickOffMethodToken. A candidate
            // matches when its AsyncStateMachineAttribute names exactly this state-machine type.
            bool SearchMethods(int[] methodTokens)
            {
                for ( int i = 0; i < methodTokens.Length; i++ )
                {
                    if ( MetadataImportHelpers.GetAttributeArgumentString( metadataImport, methodTokens[i],
                        "System.Runtime.CompilerServices.AsyncStateMachineAttribute", out var aspectStateMachineType ) )
                    {
                        if ( stateMachineTypeFullName == aspectStateMachineType )
                        {
                            kickOffMethodToken = methodTokens[i];
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Sequence points are not read here. A request names the method by runtime instance id,
        /// app domain id (-1 when the module has none), module MVID, base address and token. It is
        /// sent with message code 10 through SendHigher, and the reply is deserialized into a
        /// response.
        /// </summary>
        private SequencePointSet LoadSequencePoints()
        {
            
            // The cast assumes the module came from the CLR module wrapper.
            var runtimeModuleInstance = ((DkmClrModuleInstanceWrapper) this.DeclaringModule.RuntimeModuleInstance).DkmModuleInstance;

            var request = new GetMethodSequencePointsRequest(
               runtimeModuleInstance.RuntimeInstance.Id.InstanceId,
               runtimeModuleInstance.AppDomain?.Id ?? -1,
               runtimeModuleInstance.Mvid,
               runtimeModuleInstance.BaseAddress,
               this.Id.Token );

            var response = CustomMessageHelper.CreateSerializedMessage( runtimeModuleInstance.Process.Connection,
                        runtimeModuleInstance.Process,
                        DebuggerExtension.SourceId,
                        10,
                        request )
                .SendHigher()
                .DeserializeParameter<GetMethodSequencePointsResponse>();

            // A reply without data deserializes to a default response whose array is null. That
            // case yields an empty set, never a null one.
            if (response.SequencePoints == null)
            {
                return new SequencePointSet();
            }
            else
            {
                return new SequencePointSet( response.SequencePoints );
            }
        }


        public override string ToString()
        {
            // The token is printed in hex without a prefix, so token 0x06000012 appears as
            // 6000012.
            return $"[Name=\"{this.FullName}\"; Module=\"{this.DeclaringModule.Name}\"; Token={this.Token:x}]";
        }


    }
}
