/*
 * Collects advices registered at method join points (entry, successful exit, call sites, after the
 * base constructor call) and at type join points (static and instance constructors), plus requests
 * to route field accesses through accessors, then applies all of them when Weave runs. Weave works
 * in a fixed order: clients add their advices, field reads and writes are rewritten into accessor
 * calls, type-level advices become method-level advices on constructors, and then every method
 * that has advices gets its body rewritten. The registration dictionaries and lists are shared
 * state that Weave empties as it consumes them, so a second Weave call only handles what was
 * registered after the first. Registrations must come before Weave, and Dispose releases the
 * shared instruction writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// Weaves advices into the method bodies of a module (declared in no part; written from its callers: the aspect
    /// infrastructure task, the type-initialization manager, the method-call pipeline, the aspect weaver task, and 016's
    /// weaver task). Advices are registered at join points of methods (entry, successful exit, call sites) or of types
    /// (static constructor, instance constructors); <see cref="Weave"/> gives each advice a block of its own at each join
    /// point, in the order of <see cref="AdviceComparer"/>.
    /// </summary>
    public sealed class Weaver : IDisposable
    {
        /// <summary>
        /// Join points that WeaveEntry weaves at the start of a body. The constructor kinds are
        /// included because ProvisionTypeLevelAdvices registers type-level advices on constructors
        /// under exactly these kinds.
        /// </summary>
        private const JoinPointKinds entryKinds = JoinPointKinds.BeforeMethodBody | JoinPointKinds.BeforeStaticConstructor |
                                                  JoinPointKinds.BeforeInstanceConstructor;

        /// <summary>
        /// Kinds handled by WeaveCallSites. AfterInstanceInitialization is left out because it has
        /// its own pass, which stops at the first constructor call.
        /// </summary>
        private const JoinPointKinds callSiteKinds = JoinPointKinds.InsteadOfCall | JoinPointKinds.InsteadOfInlineCall | JoinPointKinds.AfterCall;

        /// <summary>
        /// Asked once for their advices at the start of Weave, then cleared.
        /// </summary>
        private readonly List<IWeaverClient> clients = new List<IWeaverClient>();
        /// <summary>
        /// Skipped both by the method weaving loop and by field-access redirection.
        /// </summary>
        private readonly HashSet<MethodDefDeclaration> ignoredMethods = new HashSet<MethodDefDeclaration>();
        /// <summary>
        /// Advices per method. A single Registration object is shared by every method of the
        /// pointcut it was added with.
        /// </summary>
        private readonly Dictionary<MethodDefDeclaration, List<Registration>> methodAdvices = new Dictionary<MethodDefDeclaration, List<Registration>>();
        /// <summary>
        /// Advices with a null pointcut. Weave merges them into the list of every method of the
        /// module that has a body.
        /// </summary>
        private readonly List<Registration> moduleAdvices = new List<Registration>();
        /// <summary>
        /// Kept only until Weave, which turns them into method-level advices on the type's
        /// constructors.
        /// </summary>
        private readonly Dictionary<TypeDefDeclaration, List<AdviceJoinPointKindsPair>> typeAdvices = new Dictionary<TypeDefDeclaration, List<AdviceJoinPointKindsPair>>();
        /// <summary>
        /// Cache so that encapsulating the same field twice returns the same accessors. Weave never
        /// clears it.
        /// </summary>
        private readonly Dictionary<FieldDefDeclaration, FieldEncapsulation> encapsulations = new Dictionary<FieldDefDeclaration, FieldEncapsulation>();
        /// <summary>
        /// Fields whose accesses RedirectFieldAccesses rewrites: encapsulated fields (getter and
        /// setter) and fixed-up backing fields (setter only). Cleared once the redirection has run.
        /// </summary>
        private readonly Dictionary<FieldDefDeclaration, FieldEncapsulation> redirectedFields = new Dictionary<FieldDefDeclaration, FieldEncapsulation>();
        /// <summary>
        /// Shared by field redirection, WeaveSuccess and every WeavingContext, which hands it to
        /// the advices. The static helpers cannot reach it and take a pooled writer instead.
        /// </summary>
        private InstructionWriter writer = new InstructionWriter();

        public Weaver( Project project )
        {
            this.Project = project;
        }

        public Project Project { get; }

        public ModuleDeclaration Module => this.Project.Module;

        /// <summary>
        /// Adds an advice to the methods of <paramref name="pointcut"/> (every method of the module when <c>null</c>), at the
        /// join points of <paramref name="kinds"/>; the call-site kinds take the calls to the methods of
        /// <paramref name="targetElements"/> (any call when <c>null</c>).
        /// </summary>
        public void AddMethodLevelAdvice( IAdvice advice, IEnumerable<MethodDefDeclaration> pointcut, JoinPointKinds kinds,
                                          IEnumerable<MetadataDeclaration> targetElements )
        {
            // A null targetElements gives a registration that matches every callee (see
            // Registration.Matches).
            Registration registration = new Registration( new AdviceJoinPointKindsPair( advice, kinds ), targetElements );

            // A null pointcut means the whole module: the advice goes to the module-level list
            // instead of being copied to each method.
            if ( pointcut == null )
            {
                this.moduleAdvices.Add( registration );
                return;
            }

            // A method listed twice in the pointcut receives the same registration twice, and so
            // it is woven twice.
            foreach ( MethodDefDeclaration method in pointcut )
                GetList( this.methodAdvices, method ).Add( registration );
        }

        /// <summary>Adds an advice to the constructors of the types of <paramref name="types"/>.</summary>
        public void AddTypeLevelAdvice( IAdvice advice, JoinPointKinds joinPointKinds, IEnumerable<TypeDefDeclaration> types )
        {
            // Stored per type until Weave. One call can target many types with the same advice and
            // kinds.
            foreach ( TypeDefDeclaration type in types )
                GetList( this.typeAdvices, type ).Add( new AdviceJoinPointKindsPair( advice, joinPointKinds ) );
        }

        /// <summary>Registers an object that adds its advices when the weaving starts.</summary>
        internal void RegisterClient( IWeaverClient client ) => this.clients.Add( client );

        /// <summary>Keeps a method out of the weaving (a method that the weaving itself generated).</summary>
        public void IgnoreMethod( MethodDefDeclaration method ) => this.ignoredMethods.Add( method );

        /// <summary>
        /// Encapsulates a field: the field becomes private storage, read and written by accessors of its visibility (and,
        /// with <paramref name="createProperty"/>, by a property of its name); when the weaving runs, the reads and
        /// writes of the field in the module go through the accessors.
        /// </summary>
        public FieldEncapsulation EncapsulateField( FieldDefDeclaration field, bool createProperty )
        {
            // A repeat call returns the first encapsulation unchanged, so its createProperty
            // argument is ignored and no new accessors are made.
            if ( this.encapsulations.TryGetValue( field, out FieldEncapsulation encapsulation ) )
                return encapsulation;

            // The field access bits are cast directly because FieldAccessMask and the method
            // member-access mask use the same values (private, family, assembly, public and so
            // on). The accessors therefore keep the field's old visibility, and they are static
            // when the field is static.
            MethodAttributes attributes = (MethodAttributes) (field.Attributes & FieldAttributes.FieldAccessMask) | MethodAttributes.HideBySig |
                                          MethodAttributes.SpecialName | (field.IsStatic ? MethodAttributes.Static : 0);

            MethodDefDeclaration getter = CreateAccessor( field, "get_" + field.Name, attributes, false );
            MethodDefDeclaration setter = CreateAccessor( field, "set_" + field.Name, attributes, true );

            // The field becomes private, and its init-only flag is cleared because the new setter
            // stores to it outside a constructor, which the runtime does not allow for an
            // init-only field.
            field.Attributes = (field.Attributes & ~(FieldAttributes.FieldAccessMask | FieldAttributes.InitOnly)) | FieldAttributes.Private;

            encapsulation = new FieldEncapsulation( field, getter, setter );

            if ( createProperty )
            {
                // The property takes the field's name, so its accessors get_Name and set_Name
                // follow the usual property naming. It has an instance calling convention unless
                // the field is static.
                PropertyDeclaration property = new PropertyDeclaration
                {
                    Name = field.Name,
                    PropertyType = field.FieldType,
                    CallingConvention = field.IsStatic ? CallingConvention.Default : CallingConvention.HasThis
                };
                field.DeclaringType.Properties.Add( property );
                property.Members.Add( new MethodSemanticDeclaration( MethodSemantics.Getter, getter ) );
                property.Members.Add( new MethodSemanticDeclaration( MethodSemantics.Setter, setter ) );
                encapsulation.Property = property;
            }

            // Both maps get the entry. The indexer in redirectedFields replaces any write-only
            // entry that FixUpProperty made earlier for this field, so the reads get redirected
            // too.
            this.encapsulations.Add( field, encapsulation );
            this.redirectedFields[field] = encapsulation;
            return encapsulation;
        }

        /// <summary>
        /// Prepares a property whose accessors are to be enhanced: a property without setter gets one that writes its
        /// backing field, and the writes of the backing field in the module go through the setter when the weaving runs.
        /// </summary>
        public void FixUpProperty( PropertyDeclaration property )
        {
            MethodDefDeclaration getter = property.Getter;
            // The getter must have a body for its backing field to be found. An abstract or extern
            // getter, or a getter whose field cannot be identified, leaves the property unchanged.
            FieldDefDeclaration backingField = getter != null && getter.HasBody ? FindBackingField( getter ) : null;
            // A field already redirected keeps its entry. This also keeps the Add call below from
            // meeting a duplicate key.
            if ( backingField == null || this.redirectedFields.ContainsKey( backingField ) )
                return;

            MethodDefDeclaration setter = property.Setter;
            if ( setter == null )
            {
                // The generated setter is private, and static only when the getter is static, so
                // the property's public surface stays read-only.
                MethodAttributes attributes = MethodAttributes.Private | MethodAttributes.HideBySig | MethodAttributes.SpecialName |
                                              (getter.Attributes & MethodAttributes.Static);
                setter = CreateAccessor( backingField, "set_" + property.Name, attributes, true );
                property.Members.Add( new MethodSemanticDeclaration( MethodSemantics.Setter, setter ) );
            }

            // The setter may now store to the field outside a constructor, so the init-only flag
            // is cleared as in EncapsulateField.
            backingField.Attributes &= ~FieldAttributes.InitOnly;

            // Only the writes are redirected: the reads keep the field.
            this.redirectedFields.Add( backingField, new FieldEncapsulation( backingField, null, setter ) );
        }

        /// <summary>The field that a getter returns (<c>ldarg.0; ldfld</c> or <c>ldsfld</c>, then <c>ret</c>).</summary>
        private static FieldDefDeclaration FindBackingField( MethodDefDeclaration getter )
        {
            // Only the first ldfld or ldsfld met decides the result, reading the sequences
            // depth-first. If that field is not a definition in the getter's own type, the result
            // is null and no later load is examined.
            List<InstructionSequence> sequences = new List<InstructionSequence>();
            CollectSequences( getter.MethodBody.RootInstructionBlock, sequences );

            using ( InstructionReader reader = getter.MethodBody.CreateInstructionReader() )
            {
                foreach ( InstructionSequence sequence in sequences )
                {
                    reader.JumpToInstructionBlock( sequence.ParentInstructionBlock );
                    reader.EnterInstructionSequence( sequence );

                    while ( reader.ReadInstruction() )
                    {
                        Instruction instruction = reader.CurrentInstruction;
                        if ( instruction.OpCodeNumber == OpCodeNumber.Ldfld || instruction.OpCodeNumber == OpCodeNumber.Ldsfld )
                        {
                            FieldDefDeclaration field = instruction.FieldOperand.GetFieldDefinition( BindingOptions.DontThrowException );
                            return field != null && field.DeclaringType == getter.DeclaringType ? field : null;
                        }
                    }

                    // Reached only when a sequence has no field load. On the early return, the
                    // using statement disposes the reader.
                    reader.LeaveInstructionSequence();
                }
            }

            return null;
        }

        /// <summary>A getter (<c>ldfld</c>, <c>ret</c>) or a setter (<c>stfld</c>, <c>ret</c>) of a field, added to its type.</summary>
        private static MethodDefDeclaration CreateAccessor( FieldDefDeclaration field, string name, MethodAttributes attributes, bool isSetter )
        {
            // Builds the accessor directly in IL. For example, an instance setter is ldarg.0,
            // ldarg value, stfld field, ret, and a static getter is ldsfld field, ret.
            ModuleDeclaration module = field.Module;
            MethodDefDeclaration accessor = new MethodDefDeclaration
            {
                Name = name,
                Attributes = attributes,
                CallingConvention = field.IsStatic ? CallingConvention.Default : CallingConvention.HasThis
            };
            // The accessor is added to the field's declaring type before it is given a signature
            // and a body.
            field.DeclaringType.Methods.Add( accessor );

            if ( isSetter )
            {
                accessor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );
                accessor.Parameters.Add( new ParameterDeclaration( 0, "value", field.FieldType ) );
            }
            else
            {
                accessor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( field.FieldType );
            }

            // The instructions refer to the field through its canonical generic instance rather
            // than the bare definition, which matters when the declaring type is generic.
            IField fieldInstance = field.GetCanonicalGenericInstance();

            accessor.MethodBody = new MethodBodyDeclaration();
            accessor.MethodBody.RootInstructionBlock = accessor.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence = accessor.MethodBody.RootInstructionBlock.AddInstructionSequence();

            // This method is static and cannot use the weaver's shared writer, so it takes a
            // pooled instance and returns it when the using block ends.
            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                writer.AttachInstructionSequence( sequence );
                // A hidden sequence point gives the generated accessor no source lines for a
                // debugger to step into.
                writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );

                // An instance field needs the object first: it is the target of ldfld, and for
                // stfld it sits below the value on the stack.
                if ( !field.IsStatic )
                    writer.EmitInstruction( OpCodeNumber.Ldarg_0 );

                if ( isSetter )
                {
                    // Parameter 0 of the declaration is the value parameter. For an instance
                    // accessor the emitted argument index is therefore 1, after this.
                    writer.EmitInstructionParameter( OpCodeNumber.Ldarg, accessor.Parameters[0] );
                    writer.EmitInstructionField( field.IsStatic ? OpCodeNumber.Stsfld : OpCodeNumber.Stfld, fieldInstance );
                }
                else
                {
                    writer.EmitInstructionField( field.IsStatic ? OpCodeNumber.Ldsfld : OpCodeNumber.Ldfld, fieldInstance );
                }

                writer.EmitInstruction( OpCodeNumber.Ret );
                writer.DetachInstructionSequence();
            }

            return accessor;
        }

        public void Weave()
        {
            // Clients run first because they add advices and may encapsulate fields or fix up
            // properties, and the steps below rely on those registrations.
            foreach ( IWeaverClient client in this.clients )
                client.ProvisionAdvices( this );

            // Cleared so that a later Weave call does not provision the same clients again.
            this.clients.Clear();

            // Runs before any advice is woven, so only code that exists before the advices are
            // added has its field accesses redirected.
            if ( this.redirectedFields.Count > 0 )
                this.RedirectFieldAccesses();

            // Must come before the method loop: this step registers method-level advices on
            // constructors and may create a static constructor, and the loop needs to see both.
            foreach ( KeyValuePair<TypeDefDeclaration, List<AdviceJoinPointKindsPair>> pair in this.typeAdvices )
                this.ProvisionTypeLevelAdvices( pair.Key, pair.Value );

            this.typeAdvices.Clear();

            List<MethodDefDeclaration> methods = new List<MethodDefDeclaration>();
            HashSet<MethodDefDeclaration> seen = new HashSet<MethodDefDeclaration>();

            // Module-level advices make every method definition a candidate. The seen set removes
            // duplicates with the methods of methodAdvices, which are appended after the module's
            // own enumeration order.
            if ( this.moduleAdvices.Count > 0 )
            {
                IEnumerator<MetadataDeclaration> enumerator = this.Module.GetDeclarationEnumerator( TokenType.MethodDef );
                while ( enumerator.MoveNext() )
                {
                    MethodDefDeclaration method = (MethodDefDeclaration) enumerator.Current;
                    if ( seen.Add( method ) )
                        methods.Add( method );
                }
            }

            foreach ( MethodDefDeclaration method in this.methodAdvices.Keys )
            {
                if ( seen.Add( method ) )
                    methods.Add( method );
            }

            foreach ( MethodDefDeclaration method in methods )
            {
                // Methods without a body (abstract or extern) and methods marked with IgnoreMethod
                // are not woven.
                if ( this.ignoredMethods.Contains( method ) || !method.HasBody )
                    continue;

                // Module-level registrations come first, then the method's own. Because LINQ
                // OrderBy is a stable sort, advices that AdviceComparer ranks as equal keep this
                // order and their registration order.
                List<Registration> registrations = new List<Registration>( this.moduleAdvices );
                if ( this.methodAdvices.TryGetValue( method, out List<Registration> own ) )
                    registrations.AddRange( own );

                this.WeaveMethod( method, registrations.OrderBy( r => r.Pair, AdviceComparer.Instance ).ToList() );
            }

            // Emptied so that a second Weave call weaves only the advices registered after this
            // one.
            this.methodAdvices.Clear();
            this.moduleAdvices.Clear();
        }

        public void Dispose()
        {
            // The writer is set to null after disposal, and a second Dispose call does nothing.
            this.writer?.Dispose();
            this.writer = null;
        }

        /// <summary>
        /// Replaces the reads and writes of the encapsulated fields, in every method of the module but their accessors (and the
        /// bodies moved out of them), by
        /// calls of the accessors (the address of a field is taken from a local holding the value that the getter read).
        /// </summary>
        private void RedirectFieldAccesses()
        {
            // The accessors themselves are excluded; otherwise a getter's own ldfld would become a
            // call to itself. The where clause drops the null getter of write-only entries from
            // FixUpProperty.
            HashSet<MethodDefDeclaration> accessors = new HashSet<MethodDefDeclaration>(
                this.redirectedFields.Values.SelectMany( e => new[] { e.GetMethod, e.SetMethod } ).Where( m => m != null ) );

            // All method definitions are copied into a list before any body is changed.
            IEnumerator<MetadataDeclaration> enumerator = this.Module.GetDeclarationEnumerator( TokenType.MethodDef );
            List<MethodDefDeclaration> methods = new List<MethodDefDeclaration>();
            while ( enumerator.MoveNext() )
                methods.Add( (MethodDefDeclaration) enumerator.Current );

            foreach ( MethodDefDeclaration method in methods )
            {
                if ( !method.HasBody || accessors.Contains( method ) || accessors.Contains( method.OriginalDeclaration as MethodDefDeclaration ) ||
                     this.ignoredMethods.Contains( method ) )
                    continue;

                // Sequences are collected depth-first: a block's own sequences first, then those
                // of its child blocks.
                List<InstructionSequence> sequences = new List<InstructionSequence>();
                CollectSequences( method.MethodBody.RootInstructionBlock, sequences );

                using ( InstructionReader reader = method.MethodBody.CreateInstructionReader() )
                {
                    foreach ( InstructionSequence sequence in sequences )
                    {
                        // A pre-scan means a sequence without any redirected access is never
                        // rewritten.
                        if ( !this.HasRedirectedAccess( reader, sequence ) )
                            continue;

                        reader.JumpToInstructionBlock( sequence.ParentInstructionBlock );
                        reader.EnterInstructionSequence( sequence );
                        // The writer is attached to the same sequence that the reader walks. Each
                        // instruction is either written back unchanged or replaced by an accessor
                        // call, which rebuilds the sequence in place.
                        this.writer.AttachInstructionSequence( sequence );

                        while ( reader.ReadInstruction() )
                        {
                            Instruction instruction = reader.CurrentInstruction;
                            IMethod accessor = this.GetRedirection( instruction );

                            if ( accessor == null )
                            {
                                instruction.Write( this.writer );
                            }
                            else
                            {
                                // The replaced instruction's sequence point moves to the call, so
                                // stepping through source still stops at the same place.
                                if ( instruction.SymbolSequencePoint != null )
                                    this.writer.EmitSymbolSequencePoint( instruction.SymbolSequencePoint );

                                // The operands are already where the accessor expects them. For
                                // example, ldarg.0; ldarg.1; stfld F becomes ldarg.0; ldarg.1;
                                // call set_F, where the object becomes this and the value becomes
                                // the argument. The accessors are not virtual, so a plain call is
                                // used.
                                this.writer.EmitInstructionMethod( OpCodeNumber.Call, accessor );

                                // Code that wanted the field's address instead gets the address of
                                // a new local holding the value the getter returned.
                                if ( instruction.OpCodeNumber == OpCodeNumber.Ldflda || instruction.OpCodeNumber == OpCodeNumber.Ldsflda )
                                {
                                    IField field = instruction.FieldOperand;
                                    // Each ldflda or ldsflda defines a fresh local. Its type is
                                    // the field type mapped through the reference's generic
                                    // context, so a field reached through a generic instance gets
                                    // the concrete type.
                                    LocalVariableSymbol local = method.MethodBody.RootInstructionBlock.DefineLocalVariable(
                                        field.FieldType.MapGenericArguments( field.GetGenericContext( GenericContextOptions.None ) ),
                                        DebuggerSpecialNames.GetVariableSpecialName( this.Module.Domain, "fieldValue" ) );
                                    this.writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, local );
                                    this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, local );
                                }
                            }
                        }

                        this.writer.DetachInstructionSequence( false );
                        reader.LeaveInstructionSequence();
                    }
                }
            }

            // Cleared so that a later Weave call does not redirect these fields again.
            this.redirectedFields.Clear();
        }

        /// <summary>
        /// Reads a sequence only up to its first redirected access, then leaves it so the caller
        /// can enter it again and rewrite it.
        /// </summary>
        private bool HasRedirectedAccess( InstructionReader reader, InstructionSequence sequence )
        {
            reader.JumpToInstructionBlock( sequence.ParentInstructionBlock );
            reader.EnterInstructionSequence( sequence );

            bool found = false;
            while ( !found && reader.ReadInstruction() )
                found = this.GetRedirection( reader.CurrentInstruction ) != null;

            reader.LeaveInstructionSequence();
            return found;
        }

        /// <summary>The accessor that replaces an instruction reading or writing an encapsulated field, or <c>null</c>.</summary>
        private IMethod GetRedirection( Instruction instruction )
        {
            // Address loads count as reads, because they are served by the getter plus a local
            // (see RedirectFieldAccesses).
            bool isRead;
            switch ( instruction.OpCodeNumber )
            {
                case OpCodeNumber.Ldfld:
                case OpCodeNumber.Ldsfld:
                case OpCodeNumber.Ldflda:
                case OpCodeNumber.Ldsflda:
                    isRead = true;
                    break;

                case OpCodeNumber.Stfld:
                case OpCodeNumber.Stsfld:
                    isRead = false;
                    break;

                default:
                    return null;
            }

            IField field = instruction.FieldOperand;
            // A field reference that cannot be resolved to a definition, for example a field of
            // another module, is left as it is.
            FieldDefDeclaration fieldDef = field.GetFieldDefinition( BindingOptions.DontThrowException );
            if ( fieldDef == null || !this.redirectedFields.TryGetValue( fieldDef, out FieldEncapsulation encapsulation ) )
                return null;

            MethodDefDeclaration accessor = isRead ? encapsulation.GetMethod : encapsulation.SetMethod;
            // Entries from FixUpProperty have no getter, so reads of a backing field keep the
            // direct ldfld while writes go through the setter.
            if ( accessor == null )
                return null;

            // For a generic declaring type, the accessor is referenced through the same generic
            // instance as the field. A field accessed through Box<int> is therefore replaced by
            // get_F of Box<int>, not of the open definition.
            return fieldDef.DeclaringType.IsGenericDefinition ? accessor.GetGenericInstance( field.GetGenericContext( GenericContextOptions.None ) ) : accessor;
        }

        #region Type-level advices

        private void ProvisionTypeLevelAdvices( TypeDefDeclaration type, List<AdviceJoinPointKindsPair> advices )
        {
            // Only the BeforeStaticConstructor part of these advices matters here. Their other
            // bits are handled by the instance branch below.
            List<AdviceJoinPointKindsPair> staticAdvices = advices.Where( a => (a.Kinds & JoinPointKinds.BeforeStaticConstructor) != 0 ).ToList();
            if ( staticAdvices.Count > 0 )
            {
                // The type's existing .cctor is reused, or an empty one is created for the advices
                // to be woven into.
                MethodDefDeclaration staticConstructor = GetStaticConstructor( type );

                // An advice that does not implement IBeforeStaticConstructorAdvice counts as
                // accepting BeforeFieldInit. A single advice that reports false removes the flag,
                // so the runtime runs the static constructor on first access to the type instead
                // of at a time of its choosing.
                if ( !staticAdvices.All( a => a.Advice is not IBeforeStaticConstructorAdvice staticAdvice || staticAdvice.IsBeforeFieldInitSupported ) )
                    type.Attributes &= ~TypeAttributes.BeforeFieldInit;

                // The advice becomes a method-level advice on the single .cctor. Weave's method
                // loop, which runs after this, weaves it at the start of the body through
                // entryKinds.
                foreach ( AdviceJoinPointKindsPair advice in staticAdvices )
                    this.AddMethodLevelAdvice( advice.Advice, new[] { staticConstructor }, JoinPointKinds.BeforeStaticConstructor, null );
            }

            // Each instance constructor receives only the instance bits of an advice's kinds. For
            // example, BeforeStaticConstructor | AfterInstanceInitialization puts the first on the
            // .cctor and the second on every .ctor.
            const JoinPointKinds instanceKinds = JoinPointKinds.BeforeInstanceConstructor | JoinPointKinds.AfterInstanceInitialization;
            if ( !advices.Any( a => (a.Kinds & instanceKinds) != 0 ) )
                return;

            // Only non-static methods named .ctor are taken. A type with no instance constructor
            // gets no instance advice.
            foreach ( MethodDefDeclaration constructor in type.Methods.Cast<MethodDefDeclaration>().Where( m => m.Name == ".ctor" && !m.IsStatic ).ToList() )
            {
                foreach ( AdviceJoinPointKindsPair advice in advices )
                {
                    if ( (advice.Kinds & instanceKinds) != 0 )
                        this.AddMethodLevelAdvice( advice.Advice, new[] { constructor }, advice.Kinds & instanceKinds, null );
                }
            }
        }

        private static MethodDefDeclaration GetStaticConstructor( TypeDefDeclaration type )
        {
            // Reuses an existing static constructor. Otherwise it creates a private static void
            // .cctor whose body is a single ret, and WeaveEntry later puts the advice blocks
            // before that ret.
            MethodDefDeclaration staticConstructor = type.Methods.GetOneByName( ".cctor" );
            if ( staticConstructor != null )
                return staticConstructor;

            staticConstructor = new MethodDefDeclaration
            {
                Name = ".cctor",
                Attributes = MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.Static | MethodAttributes.Private
            };
            type.Methods.Add( staticConstructor );
            staticConstructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( type.Module.Cache.GetIntrinsic( IntrinsicType.Void ) );

            staticConstructor.MethodBody = new MethodBodyDeclaration();
            staticConstructor.MethodBody.RootInstructionBlock = staticConstructor.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence = staticConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence();

            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                writer.AttachInstructionSequence( sequence );
                writer.EmitInstruction( OpCodeNumber.Ret );
                writer.DetachInstructionSequence();
            }

            return staticConstructor;
        }

        #endregion

        #region Method bodies

        private void WeaveMethod( MethodDefDeclaration method, List<Registration> registrations )
        {
            // One reader serves all four passes. Entry and success are woven after the call-site
            // passes, so the call-site passes see only the method's original body.
            using ( InstructionReader reader = method.MethodBody.CreateInstructionReader() )
            {
                // Call sites first, so that the code of the other advices is not taken for the method's own calls.
                if ( registrations.Any( r => (r.Pair.Kinds & callSiteKinds) != 0 ) )
                    this.WeaveCallSites( method, reader, registrations );

                // Only instance constructors carry this kind, because ProvisionTypeLevelAdvices is
                // the only place that registers it.
                if ( registrations.Any( r => (r.Pair.Kinds & JoinPointKinds.AfterInstanceInitialization) != 0 ) )
                    this.WeaveAfterInstanceInitialization( method, reader, registrations );

                // Entry and success join points have no instruction, so their contexts get no
                // stack status.
                List<(IAdvice Advice, WeavingContext Context)> entry = this.GetAdvices( method, reader, registrations, entryKinds, null );
                if ( entry.Count > 0 )
                    this.WeaveEntry( method, entry );

                List<(IAdvice Advice, WeavingContext Context)> success =
                    this.GetAdvices( method, reader, registrations, JoinPointKinds.AfterMethodBodySuccess, null );
                if ( success.Count > 0 )
                    this.WeaveSuccess( method, reader, success );
            }

            // The advices' code may need a deeper stack than the original body: the stack depth is computed again when
            // the body is written.
            method.MethodBody.MaxStack = -1;
        }

        /// <summary>The advices of <paramref name="kinds"/> that require to be woven at a join point, with their contexts.</summary>
        private List<(IAdvice Advice, WeavingContext Context)> GetAdvices( MethodDefDeclaration method, InstructionReader reader,
                                                                          IEnumerable<Registration> registrations, JoinPointKinds kinds,
                                                                          Instruction instruction )
        {
            // Each registration gives one context per matched kind bit. For example, kinds
            // BeforeMethodBody | AfterMethodBodySuccess, asked for with entryKinds, match only
            // BeforeMethodBody, which gives one context. The output follows the order of the
            // registrations.
            List<(IAdvice, WeavingContext)> advices = new List<(IAdvice, WeavingContext)>();

            foreach ( Registration registration in registrations )
            {
                JoinPointKinds matched = registration.Pair.Kinds & kinds;
                // Walks the bits from the lowest upward, clearing each one it matches, and stops
                // as soon as none are left.
                for ( int bit = 1; matched != 0; bit <<= 1 )
                {
                    JoinPointKinds kind = (JoinPointKinds) bit;
                    if ( (matched & kind) == 0 )
                        continue;

                    matched &= ~kind;

                    WeavingContext context = new WeavingContext
                    {
                        Weaver = this,
                        Method = method,
                        JoinPoint = new JoinPoint( kind, instruction ),
                        InstructionReader = reader,
                        InstructionWriter = this.writer
                    };

                    // Stack status is computed only at an instruction, and only for advices that
                    // ask for it. Each computation reads the body again from its start.
                    if ( instruction != null && registration.Pair.Advice is IAdviceRequiringStackStatus stackStatusAdvice &&
                         stackStatusAdvice.RequiresStackStatus( method ) )
                        context.StackTypeStatus = GetStackTypeStatus( method, reader.CurrentInstructionSequence, reader.CurrentInstructionIndex );

                    // The advice can decline a join point. A declined join point gets no block and
                    // no context in the result.
                    if ( registration.Pair.Advice.RequiresWeave( context ) )
                        advices.Add( (registration.Pair.Advice, context) );
                }
            }

            return advices;
        }

        /// <summary>
        /// The stack types before an instruction (given by its sequence and index): the body is read from the start up to
        /// the instruction by a <see cref="StackTypeStatusTracker"/>.
        /// </summary>
        private static StackTypeStatusTracker GetStackTypeStatus( MethodDefDeclaration method, InstructionSequence sequence, int instructionIndex )
        {
            // Uses a separate reader, so the caller's reader position inside the current sequence
            // is not disturbed.
            StackTypeStatusTracker tracker = new StackTypeStatusTracker( method.MethodBody );

            using ( InstructionReader reader = method.MethodBody.CreateInstructionReader() )
            {
                InstructionReaderExtensions.VisitBlockRecursive( method.MethodBody.RootInstructionBlock, reader, MethodBodyVisitLevel.Default,
                                                                 new IMethodBodyVisitor[] { tracker },
                                                                 r => r.CurrentInstructionSequence != sequence || r.CurrentInstructionIndex != instructionIndex );
            }

            return tracker;
        }

        /// <summary>Weaves each advice into a new block, placed in <paramref name="parent"/>; returns the blocks.</summary>
        private static List<InstructionBlock> Weave( IEnumerable<(IAdvice Advice, WeavingContext Context)> advices, InstructionBlock parent,
                                                     NodePosition position, InstructionBlock referenceBlock )
        {
            // Output order equals input order in both directions. With Before and reference R,
            // advices A and B give A,R and then A,B,R. With After, A and B give R,A and then
            // R,A,B, because the reference moves on to the last block added.
            List<InstructionBlock> blocks = new List<InstructionBlock>();

            foreach ( (IAdvice advice, WeavingContext context) in advices )
            {
                InstructionBlock block = parent.AddChildBlock( null, position, referenceBlock );
                // The block comment names the join point kind, which marks the advice block in the
                // generated body.
                block.Comment = context.JoinPoint.JoinPointKind.ToString();
                advice.Weave( context, block );
                blocks.Add( block );

                if ( position == NodePosition.After )
                    referenceBlock = block;
            }

            return blocks;
        }

        /// <summary>The root block, nested into a new root when it holds sequences or handlers, so that blocks can be put beside it.</summary>
        private static InstructionBlock GetContainerRoot( MethodBodyDeclaration body )
        {
            // A root that holds sequences or exception handlers of its own is pushed down one
            // level, so that new blocks can sit beside it rather than inside its code or its
            // protected region.
            InstructionBlock root = body.RootInstructionBlock;
            return root.HasInstructionSequences || root.HasExceptionHandlers ? root.Nest() : root;
        }

        private void WeaveEntry( MethodDefDeclaration method, List<(IAdvice Advice, WeavingContext Context)> advices )
        {
            // With no child block yet, the advices are appended in order. Otherwise they go before
            // the first child, at the top of the body.
            InstructionBlock root = GetContainerRoot( method.MethodBody );
            InstructionBlock first = root.FirstChildBlock;

            if ( first != null )
                Weave( advices, root, NodePosition.Before, first );
            else
                Weave( advices, root, NodePosition.After, null );
        }

        /// <summary>
        /// Redirects the returns of the body to a point after it, where the advices are woven; the return value waits in a
        /// local variable.
        /// </summary>
        private void WeaveSuccess( MethodDefDeclaration method, InstructionReader reader, List<(IAdvice Advice, WeavingContext Context)> advices )
        {
            // The root is always nested here. The original body, which already includes any entry
            // blocks, becomes principal, and the final layout is: principal, return target, advice
            // blocks in order, and a last sequence that loads the saved value and returns.
            MethodBodyDeclaration body = method.MethodBody;
            InstructionBlock principal = body.RootInstructionBlock;
            InstructionBlock root = principal.Nest();

            ITypeSignature returnType = method.ReturnParameter?.ParameterType;
            // A local is made only for a non-void return. Void methods return with a bare ret.
            LocalVariableSymbol returnValue = returnType == null || returnType.IsIntrinsic( IntrinsicType.Void )
                                                  ? null
                                                  : root.DefineLocalVariable( returnType, DebuggerSpecialNames.GetReturnValueVariableName( method.Domain ) );

            // An empty sequence in its own block that the redirected returns branch to. Its block
            // also serves as the reference for placing the advice blocks right after it.
            InstructionSequence returnTarget = root.AddChildBlock().AddInstructionSequence();
            returnTarget.Comment = "Return target";
            this.writer.AttachInstructionSequence( returnTarget );
            this.writer.DetachInstructionSequence( false );

            // The ret instructions of the principal block are rewritten to jump to returnTarget,
            // storing the return value in the local when there is one. A path that throws never
            // reaches the advices.
            new WeavingHelper( method.Module ).RedirectReturnInstructions( reader, this.writer, principal, returnTarget, returnValue, true );

            Weave( advices, root, NodePosition.After, returnTarget.ParentInstructionBlock );

            InstructionSequence returnSequence = root.AddChildBlock().AddInstructionSequence();
            this.writer.AttachInstructionSequence( returnSequence );
            this.writer.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            if ( returnValue != null )
                this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnValue );
            this.writer.EmitInstruction( OpCodeNumber.Ret );
            this.writer.DetachInstructionSequence();
        }

        private void WeaveCallSites( MethodDefDeclaration method, InstructionReader reader, List<Registration> registrations )
        {
            // Every call, callvirt or newobj is offered the registrations that have a call-site
            // kind and match the callee. An empty match weaves nothing, and the visit goes on to
            // the next call.
            this.VisitCalls( method, reader, instruction =>
            {
                IMethod callee = instruction.MethodOperand;
                return registrations.Where( r => (r.Pair.Kinds & callSiteKinds) != 0 && r.Matches( callee ) );
            }, callSiteKinds, false );
        }

        /// <summary>Weaves after the call of a base constructor of an instance constructor that has one.</summary>
        private void WeaveAfterInstanceInitialization( MethodDefDeclaration method, InstructionReader reader, List<Registration> registrations )
        {
            // Only the first this or base constructor call is acted on (firstOnly is true). A base
            // type that does not resolve to a definition in this module means nothing is woven.
            TypeDefDeclaration type = method.DeclaringType;
            TypeDefDeclaration baseType = type.BaseTypeDef;
            if ( baseType == null )
                return;

            this.VisitCalls( method, reader, instruction =>
            {
                IMethod callee = instruction.MethodOperand;
                // Only call .ctor qualifies. A newobj, or a call .ctor on another type such as a
                // struct local being initialized, returns null and the search goes on.
                if ( instruction.OpCodeNumber != OpCodeNumber.Call || callee.Name != ".ctor" )
                    return null;

                TypeDefDeclaration calleeType = callee.DeclaringType.GetTypeDefinition( BindingOptions.DontThrowException );
                // The empty set (rather than null) still ends the visit, so a constructor that
                // chains to another constructor of its own type gets no advice.
                if ( calleeType == type )
                    return Enumerable.Empty<Registration>(); // CallThis: the other constructor initializes.

                // A call to the base constructor offers all the method's registrations. GetAdvices
                // keeps only their AfterInstanceInitialization part.
                return calleeType == baseType ? registrations : null;
            }, JoinPointKinds.AfterInstanceInitialization, true );
        }

        /// <summary>
        /// Visits the calls of the body; where <paramref name="getRegistrations"/> gives advices that require weaving, the
        /// call is cut out of its sequence and the advices are woven in blocks around it (in place of it for the
        /// instead-of kinds). With <paramref name="firstOnly"/>, the visit stops at the first call that
        /// <paramref name="getRegistrations"/> does not answer with <c>null</c>.
        /// </summary>
        private void VisitCalls( MethodDefDeclaration method, InstructionReader reader, Func<Instruction, IEnumerable<Registration>> getRegistrations,
                                 JoinPointKinds kinds, bool firstOnly )
        {
            // The sequence list is a snapshot. After a split, the part after the call is inserted
            // at i + 1 by hand, so it is visited next.
            List<InstructionSequence> sequences = new List<InstructionSequence>();
            CollectSequences( method.MethodBody.RootInstructionBlock, sequences );

            for ( int i = 0; i < sequences.Count; i++ )
            {
                InstructionSequence sequence = sequences[i];
                reader.JumpToInstructionBlock( sequence.ParentInstructionBlock );
                reader.EnterInstructionSequence( sequence );

                while ( reader.ReadInstruction() )
                {
                    Instruction instruction = reader.CurrentInstruction;
                    if ( instruction.OpCodeNumber != OpCodeNumber.Call && instruction.OpCodeNumber != OpCodeNumber.Callvirt &&
                         instruction.OpCodeNumber != OpCodeNumber.Newobj )
                        continue;

                    // Null means the call is not a join point. An empty set means it is one, but
                    // offers no advice.
                    IEnumerable<Registration> candidates = getRegistrations( instruction );
                    if ( candidates == null )
                        continue;

                    List<(IAdvice Advice, WeavingContext Context)> advices = this.GetAdvices( method, reader, candidates, kinds, instruction );

                    if ( advices.Count > 0 )
                    {
                        // The call gets a sequence of its own, and the instructions that follow it
                        // get another.
                        sequence.SplitAroundReaderPosition( reader, out InstructionSequence callSequence, out InstructionSequence after );
                        // The call sequence is moved into its own child block so that advice
                        // blocks can be placed directly before and after it.
                        InstructionBlock callBlock = Partition( sequence.ParentInstructionBlock, callSequence );

                        // Instead-of advices go before the call block, and after-kind advices go
                        // after it, each group in its given order.
                        List<InstructionBlock> insteadBlocks =
                            Weave( advices.Where( a => a.Context.JoinPoint.JoinPointKind != JoinPointKinds.AfterCall &&
                                                       a.Context.JoinPoint.JoinPointKind != JoinPointKinds.AfterInstanceInitialization ),
                                   callBlock.ParentBlock, NodePosition.Before, callBlock );
                        Weave( advices.Where( a => a.Context.JoinPoint.JoinPointKind == JoinPointKinds.AfterCall ||
                                                   a.Context.JoinPoint.JoinPointKind == JoinPointKinds.AfterInstanceInitialization ),
                               callBlock.ParentBlock, NodePosition.After, callBlock );

                        // An instead-of advice that wrote nothing leaves the call in place.
                        if ( insteadBlocks.Any( HasInstructions ) )
                            callBlock.Detach();

                        reader.LeaveInstructionSequence();

                        // The rest of the sequence is visited next.
                        if ( !firstOnly )
                            sequences.Insert( i + 1, after );
                        else
                            return;

                        // The current sequence has been split, so reading stops here and goes on
                        // with the sequence inserted after it.
                        break;
                    }

                    // With firstOnly, a call that was a join point but got no advice needing
                    // weaving also ends the visit.
                    if ( firstOnly )
                        return;
                }

                reader.LeaveInstructionSequence();
            }
        }

        /// <summary>Whether a block or its descendants hold an instruction.</summary>
        private static bool HasInstructions( InstructionBlock block )
        {
            // An empty block, or one whose sequences are all empty, counts as holding no
            // instructions.
            List<InstructionSequence> sequences = new List<InstructionSequence>();
            CollectSequences( block, sequences );
            return sequences.Any( s => !s.IsEmpty );
        }

        private static void CollectSequences( InstructionBlock block, List<InstructionSequence> sequences )
        {
            // Gathers the block's own sequences before recursing into its child blocks, so the
            // list is in depth-first order.
            for ( InstructionSequence sequence = block.FirstInstructionSequence; sequence != null; sequence = sequence.NextSiblingSequence )
                sequences.Add( sequence );

            for ( InstructionBlock child = block.FirstChildBlock; child != null; child = child.NextSiblingBlock )
                CollectSequences( child, sequences );
        }

        /// <summary>
        /// Moves the sequences of <paramref name="block"/> into child blocks: those before <paramref name="sequence"/>, the
        /// sequence alone, and those after it; returns the block of the sequence.
        /// </summary>
        private static InstructionBlock Partition( InstructionBlock block, InstructionSequence sequence )
        {
            // For example, a block holding S1,S2,S3, partitioned on S2, ends with child blocks
            // [S1], [S2] and [S3] and returns [S2]. If the sequence is first, only [S2] and [S3]
            // are made.
            List<InstructionSequence> before = new List<InstructionSequence>();
            List<InstructionSequence> after = new List<InstructionSequence>();
            bool isAfter = false;

            for ( InstructionSequence s = block.FirstInstructionSequence; s != null; s = s.NextSiblingSequence )
            {
                if ( s == sequence )
                    isAfter = true;
                else
                    ( isAfter ? after : before ).Add( s );
            }

            // All sequences, including the chosen one, are detached first and then reattached into
            // the new child blocks in their original order.
            foreach ( InstructionSequence s in before.Concat( after ).Append( sequence ) )
                s.Detach();

            if ( before.Count > 0 )
                MoveInto( block.AddChildBlock(), before );

            InstructionBlock sequenceBlock = block.AddChildBlock();
            sequenceBlock.AddInstructionSequence( sequence );

            if ( after.Count > 0 )
                MoveInto( block.AddChildBlock(), after );

            return sequenceBlock;
        }

        private static void MoveInto( InstructionBlock block, List<InstructionSequence> sequences )
        {
            foreach ( InstructionSequence sequence in sequences )
                block.AddInstructionSequence( sequence );
        }

        #endregion

        private static List<TValue> GetList<TKey, TValue>( Dictionary<TKey, List<TValue>> dictionary, TKey key )
        {
            // Creates and stores an empty list the first time a key is seen.
            if ( !dictionary.TryGetValue( key, out List<TValue> list ) )
            {
                list = new List<TValue>();
                dictionary.Add( key, list );
            }

            return list;
        }

        /// <summary>An advice with its join-point kinds, and for the call-site kinds the methods whose calls it takes.</summary>
        private sealed class Registration
        {
            /// <summary>
            /// Method definitions resolved from the method operands, so that a call through a
            /// different reference to the same definition still matches.
            /// </summary>
            private readonly HashSet<MethodDefDeclaration> operandDefinitions;
            private readonly HashSet<object> operands;

            public Registration( AdviceJoinPointKindsPair pair, IEnumerable<MetadataDeclaration> operands )
            {
                this.Pair = pair;

                if ( operands != null )
                {
                    // Elements that are not methods stay only in operands, and can match only a
                    // callee that is that same object.
                    this.operands = new HashSet<object>( operands );
                    this.operandDefinitions = new HashSet<MethodDefDeclaration>(
                        this.operands.OfType<IMethod>().Select( m => m.GetMethodDefinition( BindingOptions.DontThrowException ) ).Where( m => m != null ) );
                }
            }

            public AdviceJoinPointKindsPair Pair { get; }

            public bool Matches( IMethod callee )
            {
                // A null operand set matches any callee. Otherwise an exact reference match comes
                // first; failing that, the callee's definition is compared, so a call to a generic
                // instance of a targeted method still matches.
                if ( this.operands == null || this.operands.Contains( callee ) )
                    return true;

                MethodDefDeclaration definition = callee.GetMethodDefinition( BindingOptions.DontThrowException );
                return definition != null && this.operandDefinitions.Contains( definition );
            }
        }
    }
}
