/*
 * Lets woven code refer to members by a small integer instead of an embedded name, and fetch
 * reflection objects by index. Execute attaches the task to the module through a tag, and the
 * static helpers find it there. The helpers hand out 1-based indices for members and metadata
 * values and lazily create a helper type with two static fields. When the module is written,
 * WriteResources adds that type's static constructor, a GetMetadata switch method if any metadata
 * was recorded, and a manifest resource holding a name table filled by NameTableWriter. The static
 * constructor and the switch are built from the counts at that moment, so indices have to be
 * handed out before then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.ObfuscationAwareness;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    public class ObfuscationAwarenessTask : Task
    {
        /// <summary>
        /// Maps each member to a 1-based index, assigned by GetValue in order of first request; the
        /// index minus one is the member's slot in the name table.
        /// </summary>
        private readonly Dictionary<IMember, int> values = new Dictionary<IMember, int>();
        /// <summary>
        /// Maps each metadata object to a 1-based index, assigned by TaskMetadataEmitter. The index
        /// is also the object's case in the GetMetadata switch, where case 0 is reserved for null.
        /// </summary>
        private readonly Dictionary<object, int> metadataValues = new Dictionary<object, int>();
        /// <summary>
        /// Set by Execute from the module fingerprint. The static constructor loads the table by
        /// this name, and WriteResources gives the resource the same name.
        /// </summary>
        private string resourceName;
        /// <summary>
        /// Key under which Execute stores the task on the module. Every static member finds the
        /// task through it, and IsEnabled only checks its presence.
        /// </summary>
        private static readonly TagId moduleTag = TagId.Register( "460181E7-28C8-4848-A916-E09903B35B53" );

        /// <summary>
        /// The reader's GetName method, resolved once in Execute and called by the code
        /// EmitLoadMemberName emits.
        /// </summary>
        private IMethod getMethod;

        /// <summary>
        /// Static field of the helper type that holds the reader. It stays null until CreateTypeDef
        /// runs, so it also serves as the sign that the type exists.
        /// </summary>
        private FieldDefDeclaration readerField;

        private TypeDefDeclaration taskType;

        /// <summary>
        /// Static field of the helper type's own type; in this code it is assigned only by the
        /// static constructor, and only when metadata values exist.
        /// </summary>
        private FieldDefDeclaration instanceField;

        /// <summary>
        /// Passed unchanged to NameTableWriter when the resource is serialized.
        /// </summary>
        private ObfuscationAwarenessMode mode;


        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;

            // Until this tag is set, GetTask returns null: EmitLoadMemberName falls back to
            // embedding names, and GetTokenIndex throws.
            this.getMethod = module.FindMethod( module.FindType( typeof(MemberNameTableReader), BindingOptions.Default ),
                                                "GetName", BindingOptions.Default );
            module.SetTag( moduleTag, this );

            // Example: a fingerprint F gives the resource name PostSharp.MemberNameTable.F.
            this.resourceName =
                string.Format( CultureInfo.InvariantCulture, "PostSharp.MemberNameTable.{0}", ModuleNameHelper.ComputeFingerprint( module ) );
            return true;
        }

        [ConfigurableProperty]
        public ObfuscationAwarenessMode Mode
        {
            get { return this.mode; }
            set { this.mode = value; }
        }

        public static bool IsEnabled( ModuleDeclaration module )
        {
            return module.GetTag( moduleTag ) != null;
        }

        public static void EmitLoadMemberName( IMember declaration, InstructionWriter writer, ModuleDeclaration module )
        {
            // A null member is represented by the static MemberName.Null field. The field lookup
            // is cached in module.Cache, so later calls skip the search.
            if (declaration == null)
            {
                writer.EmitInstructionField( OpCodeNumber.Ldsfld,
                                             module.Cache.GetItem( () => module.FindField( module.FindType( typeof(MemberName) ), "Null" ) ) );
                return;
            }

            ObfuscationAwarenessTask task = GetTask( module );

            // The emitted code pushes the name, then either the reflection name or null, and
            // MemberName's two-argument constructor combines them into one object.
            if (task == null)
            {
                // In this version, we don't remap the names.
                writer.EmitInstructionString( OpCodeNumber.Ldstr, declaration.Name );

                // Only method signatures with at least one parameter get a reflection name,
                // written with square generic brackets; parameterless methods and other members
                // pass null. NameTableWriter applies the same rule to its Signature entries.
                if (declaration is IMethodSignature && ((IMethodSignature) declaration).ParameterCount > 0)
                {
                    writer.EmitInstructionString( OpCodeNumber.Ldstr, ((IWriteReflectionName) declaration).GetReflectionName( ReflectionNameOptions.SquareGenericBrackets ) );
                }
                else
                {
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                }

                writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                              module.Cache.GetItem( () => module.FindMethod( module.FindType( typeof(MemberName) ),
                                                                                             ".ctor", BindingOptions.Default, 2 ) ) );
            }
            else
            {
                // GetTokenIndex runs before readerField is read because, on first use, it creates
                // the helper type and readerField. Swapping the two lines would emit a load from a
                // null field reference.
                int token = GetTokenIndex( declaration );
                writer.EmitInstructionField( OpCodeNumber.Ldsfld, task.readerField );
                // At run time the emitted code passes the loaded reader and this index to GetName
                // instead of embedding the member's name.
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, token );
                writer.EmitInstructionMethod( OpCodeNumber.Call, task.getMethod );
            }
        }

        public static int GetTokenIndex( IMember declaration )
        {
            // The task is looked up on the declaration's own module, not on the module passed to
            // EmitLoadMemberName. Without a task there is no table to index into, so this throws.
            ObfuscationAwarenessTask task = GetTask( declaration.Module );

            if (task == null)
                throw new InvalidOperationException();

            return task.GetValue(declaration);
        }

        private static ObfuscationAwarenessTask GetTask( ModuleDeclaration module )
        {
            return (ObfuscationAwarenessTask) module.GetTag( moduleTag );
        }

        private int GetValue( IMember declaration )
        {
            int value;
            // Example: the first three distinct members get 1, 2 and 3; asking again for the
            // second returns 2 and adds nothing.
            if (!this.values.TryGetValue( declaration, out value ))
            {
                value = this.values.Count + 1;
                this.values.Add( declaration, value );
            }

            // The first index handed out also creates the helper type, so any entry in values
            // guarantees readerField exists when the static constructor is emitted.
            if (this.readerField == null)
                this.CreateTypeDef();

            return value;
        }

        private void CreateTypeDef()
        {
            ModuleDeclaration module = this.Project.Module;

            // The format's doubled braces produce a literal {0} ahead of the fingerprint. The
            // result is turned into a special name and then made unique among the module's types.
            this.taskType = new TypeDefDeclaration
                                {
                                    Attributes = TypeAttributes.Sealed,
                                    Name =
                                        module.Types.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName(
                                            string.Format(
                                                CultureInfo.InvariantCulture, "ObfuscationAwareness{{0}}{0}",
                                                ModuleNameHelper.ComputeFingerprint( module ) ),
                                            null, DebuggerSpecialDeclarationKind.Other ) )
                                };
            module.Types.Add( this.taskType );

            // Family combined with FamANDAssem sets the access bits to the Public value, so code
            // emitted in other types can read these fields.
            this.readerField = new FieldDefDeclaration
                                   {
                                       Attributes = FieldAttributes.Family | FieldAttributes.FamANDAssem |
                                                    FieldAttributes.Static,
                                       Name = "MemberNameTableReader",
                                       FieldType = module.FindType( typeof(MemberNameTableReader) )
                                   };
            this.taskType.Fields.Add( this.readerField );

            // Both fields are created in the same call, so a null check on either readerField or
            // instanceField guards creation of the whole type.
            this.instanceField = new FieldDefDeclaration
                                     {
                                         Attributes = FieldAttributes.Family | FieldAttributes.FamANDAssem |
                                                      FieldAttributes.Static,
                                         Name = "Instance",
                                         FieldType = this.taskType
                                     };
            this.taskType.Fields.Add( this.instanceField );
        }

        private void AddStaticConstructor()
        {
            ModuleDeclaration module = this.Project.Module;

            // The attribute bits make a public static method with SpecialName and RTSpecialName,
            // as a type initializer named .cctor needs.
            MethodDefDeclaration cctor = new MethodDefDeclaration
                {Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Static |
                              MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, Name = ".cctor"};
            taskType.Methods.Add( cctor );
            cctor.MethodBody.RootInstructionBlock = cctor.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence = cctor.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                                         NodePosition.After,
                                                                                                         null );
            InstructionWriter writer = new InstructionWriter();
            writer.AttachInstructionSequence( sequence );

            // The reader is loaded only when members were indexed, which matches WriteResources
            // adding the resource under the same condition. GetInstance receives the calling
            // assembly and resourceName at run time.
            if (this.values.Count > 0)
            {
                writer.EmitInstructionMethod( OpCodeNumber.Call,
                                              module.FindMethod( module.FindType( typeof(Assembly), BindingOptions.Default ),
                                                                 "GetCallingAssembly", BindingOptions.Default ) );
                writer.EmitInstructionString( OpCodeNumber.Ldstr, this.resourceName );
                writer.EmitInstructionMethod( OpCodeNumber.Call,
                                              module.FindMethod(
                                                  module.FindType( typeof(MemberNameTableReader), BindingOptions.Default ),
                                                  "GetInstance", BindingOptions.Default ) );
                writer.EmitInstructionField( OpCodeNumber.Stsfld, this.readerField );
            }

            // The instance is created only when metadata values exist, the same condition under
            // which WriteResources adds the dispenser interface and GetMetadata.
            if (this.metadataValues.Count > 0)
            {
                IMethod constructor = this.CreateMetadataConstructor();
                writer.EmitInstructionMethod( OpCodeNumber.Newobj, constructor );
                writer.EmitInstructionField( OpCodeNumber.Stsfld, this.instanceField );
            }
            writer.EmitInstruction( OpCodeNumber.Ret );
            writer.DetachInstructionSequence();
        }

        private MethodDefDeclaration CreateMetadataConstructor()
        {
            // A private parameterless instance constructor whose body only calls object's
            // constructor; the static constructor invokes it with newobj.
            MethodDefDeclaration constructor = new MethodDefDeclaration
                {
                    Attributes =
                        MethodAttributes.Private | MethodAttributes.SpecialName |
                        MethodAttributes.RTSpecialName,
                    CallingConvention = CallingConvention.HasThis,
                    Name = ".ctor"
                };
            this.taskType.Methods.Add( constructor );
            constructor.MethodBody.RootInstructionBlock = constructor.MethodBody.CreateInstructionBlock();
            InstructionSequence instructionSequence = constructor.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                                                          NodePosition
                                                                                                                              .
                                                                                                                              After,
                                                                                                                          null );
            InstructionWriter writer = new InstructionWriter();
            writer.AttachInstructionSequence( instructionSequence );
            writer.EmitInstruction( OpCodeNumber.Ldarg_0 );
            writer.EmitInstructionMethod( OpCodeNumber.Call,
                                          this.taskType.Module.FindMethod( typeof(object).GetConstructor( Type.EmptyTypes ),
                                                                           BindingOptions.Default ) );
            writer.EmitInstruction( OpCodeNumber.Ret );
            writer.DetachInstructionSequence();
            return constructor;
        }

        internal static void WriteResources( ModuleWriter moduleWriter )
        {
            ModuleDeclaration module = moduleWriter.ImageWriter.ModuleDeclaration;
            // Runs while the module is being written. A module without the task, or one where
            // nothing was indexed, gets no extra code or resource.
            ObfuscationAwarenessTask task = (ObfuscationAwarenessTask) module.GetTag( moduleTag );

            if (task == null)
                return;

            if (task.values.Count == 0 && task.metadataValues.Count == 0)
            {
                // Nothing to emit.
                return;
            }

            // The static constructor is built from both counts as they stand here; indices handed
            // out after this point would be neither loaded nor switched on.
            task.AddStaticConstructor();

            if (task.metadataValues.Count > 0)
            {
                task.EmitMetadataMethod();
            }

            if (task.values.Count > 0)
            {
                // The delegate produces the resource body only when the resource buffer is
                // written, so the name table reads task.values at that point, not now.
                ManifestResourceDeclaration resource = new ManifestResourceDeclaration
                                                           {
                                                               Name = task.resourceName,
                                                               SerializerHandler =
                                                                   delegate( ResourceBufferWriter arg )
                                                                       {
                                                                           NameTableWriter serializer =
                                                                               new NameTableWriter(moduleWriter,
                                                                                                   arg,
                                                                                                   task.mode);
                                                                           serializer.WriteDirectory();
                                                                       }
                                                           };
                module.AssemblyManifest.Resources.Add( resource );

            }
        }

        /// <summary>
        /// Writes the name table into a resource buffer. The layout is a header, one NameEntry per
        /// member, one InfoEntry per member, then a pool of length-prefixed UTF-8 strings that the
        /// entries point to by offset from the table's start.
        /// </summary>
        class NameTableWriter
        {
            private readonly ModuleWriter moduleWriter;
            private readonly Dictionary<string, int> addedStrings = new Dictionary<string, int>();
            private readonly int baseOffset;
            private readonly BufferWriter bufferWriter;
            private readonly ObfuscationAwarenessMode mode;

            public NameTableWriter( ModuleWriter moduleWriter, BufferWriter bufferWriter, ObfuscationAwarenessMode mode )
            {
                this.moduleWriter = moduleWriter;
                this.bufferWriter = bufferWriter;
                this.mode = mode;
                // Offsets stored in the entries are relative to this starting position, not to the
                // whole buffer.
                this.baseOffset = bufferWriter.Position;
            }

            private int AddString( string name )
            {
                // Null maps to offset 0, which no real string can have, because the header
                // occupies the table's start before any string is added.
                if ( name == null )
                {
                    return 0;
                }

                int offset;
                // Each distinct string is written once, and repeats reuse its offset. Example:
                // adding "Foo" at relative offset 40 writes a 2-byte length of 3 and three bytes,
                // so the next new string starts at 45.
                if (!this.addedStrings.TryGetValue( name, out offset ))
                {
                    offset = this.bufferWriter.Position - this.baseOffset;
                    this.addedStrings.Add( name, offset );
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes( name );
                    this.bufferWriter.WriteInt16( (short) bytes.Length );
                    this.bufferWriter.WriteBytes( bytes );
                }
                return offset;
            }

            public unsafe void WriteDirectory()
            {
                ModuleDeclaration module = this.moduleWriter.ImageWriter.ModuleDeclaration;
                ObfuscationAwarenessTask task = GetTask(module);

                if (task == null || task.values.Count == 0)
                {
                    return;
                }

                // DirectoryHeader.
                DirectoryHeader* directoryHeader =
                    (DirectoryHeader*) this.bufferWriter.ReserveBytes( sizeof(DirectoryHeader) );
                // The header and both entry arrays are reserved back to back before any string, so
                // the entries can be filled in any order while the strings follow them.
                directoryHeader->MemberCount = task.values.Count;
                const string separator = "+";
                directoryHeader->Signature = DirectorySignature.BuildTime;

                // NameEntry array.
                NameEntry* nameEntries =
                    (NameEntry*) this.bufferWriter.ReserveBytes( sizeof(NameEntry) * task.values.Count );
                InfoEntry* infoEntries =
                    (InfoEntry*) this.bufferWriter.ReserveBytes( sizeof(InfoEntry) * task.values.Count );

                // Dictionary order does not matter, because each member writes only to the slot
                // given by its index.
                foreach (KeyValuePair<IMember, int> kvp in task.values)
                {
                    IMember declaration = kvp.Key;

                    // Itertae over containing types.
                    string containingNamespaceName = "";
                    string typeName = null;
                    // Walks from the member's declaring type outward; typeName ends up holding the
                    // namespace. Example: for a member of Inner, nested in Outer in namespace A.B,
                    // Type is first "Inner". The top-level "A.B.Outer" is then split, giving
                    // Namespace "A.B" and Type "Outer+Inner". A member with no declaring type
                    // skips the loop and gets a null Namespace and an empty Type.
                    for (INamedType containingType = (INamedType) declaration.DeclaringType;
                         containingType != null;
                         containingType = (INamedType) containingType.DeclaringType)
                    {
                        string containingTypeName;
                        if (containingType.DeclaringType == null)
                        {
                            // Top-level type; extract the namespace.
                            SplitName( containingType.Name, out typeName, out containingTypeName );
                        }
                        else
                        {
                            containingTypeName = containingType.Name;
                        }

                        if (containingNamespaceName.Length > 0)
                        {
                            containingNamespaceName = containingTypeName + separator + containingNamespaceName;
                        }
                        else
                        {
                            containingNamespaceName = containingTypeName;
                        }
                    }


                    // The hint is the token the module writer assigned when the member translates
                    // to itself in its assembly's manifest module. Otherwise it is the member's
                    // existing metadata token index.
                    IMember outputDeclaration = (IMember) declaration.Translate( declaration.DeclaringAssembly.GetAssemblyEnvelope().ManifestModule );
                    // Indices start at 1, so index 1 fills slot 0.
                    int entryIndex = kvp.Value - 1;
                    NameEntry* nameEntry = nameEntries + entryIndex;
                    InfoEntry* infoEntry = infoEntries + entryIndex;
                    nameEntry->Name = this.AddString( declaration.Name );
                    infoEntry->DeclaringAssembly = this.AddString( declaration.DeclaringAssembly.GetFullName() );
                    infoEntry->Namespace = this.AddString( typeName );
                    infoEntry->Type = this.AddString( containingNamespaceName );
                    infoEntry->Hint = outputDeclaration == declaration
                                          ? this.moduleWriter.GetMappedDeclarationToken( (MetadataDeclaration) declaration ).
                                                Index
                                          : declaration.MetadataToken.Index;

                    // Same rule as EmitLoadMemberName: only methods with parameters get a
                    // signature string, and for other members this code does not write Signature.
                    if (declaration is IMethodSignature && ((IMethodSignature) declaration).ParameterCount > 0)
                    {
                        nameEntry->Signature = this.AddString( ((IWriteReflectionName) declaration).GetReflectionName( ReflectionNameOptions.SquareGenericBrackets ) );
                    }
                }
            }
        }

        private static void SplitName( string fileName, out string leftName, out string rightName )
        {
            // Splits at the last dot. Example: "A.B.Outer" gives "A.B" and "Outer"; "Outer", or a
            // name whose only dot is at position 0, gives null and the whole name.
            int dotIndex = fileName.LastIndexOf( '.' );
            if (dotIndex > 0)
            {
                leftName = fileName.Substring( 0, dotIndex );
                rightName = fileName.Substring( dotIndex + 1 );
            }
            else
            {
                leftName = null;
                rightName = fileName;
            }
        }

        private void EmitMetadataMethod()
        {
            ModuleDeclaration module = this.taskType.Module;

            // Makes the helper type implement IMetadataDispenser. WriteResources calls this once,
            // after the static constructor has been added.
            this.taskType.InterfaceImplementations.Add(
                module.FindType( typeof(IMetadataDispenser), BindingOptions.Default ) );

            MethodDefDeclaration getMetadata = new MethodDefDeclaration
                {
                    Name = "GetMetadata",
                    Attributes =
                        MethodAttributes.Family | MethodAttributes.FamANDAssem | MethodAttributes.Virtual,
                    CallingConvention = CallingConvention.HasThis,
                };
            taskType.Methods.Add( getMetadata );
            // Argument 0 is this, so the index parameter is read with ldarg.1 below.
            getMetadata.Parameters.Add(
                new ParameterDeclaration( 0, "index", module.Cache.GetIntrinsic( IntrinsicType.Int32 ) ) );
            getMetadata.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Object ) );

            getMetadata.MethodBody.RootInstructionBlock = getMetadata.MethodBody.CreateInstructionBlock();
            InstructionSequence entryInstructionSequence = getMetadata.MethodBody.RootInstructionBlock.AddInstructionSequence(
                null,
                NodePosition
                    .
                    After,
                null );
            InstructionWriter writer = new InstructionWriter();
            writer.AttachInstructionSequence( entryInstructionSequence );

            // The switch block cannot fall through. so, insert a return in each case.
            writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
            // One case per metadata index, plus case 0. Example: two values with indices 1 and 2
            // give three targets. Index 0 returns null, 1 and 2 return their objects, and any
            // other index falls past the switch to the ldnull below.
            InstructionSequence[] argsCase =
                new InstructionSequence[this.metadataValues.Count + 1];
            for (int i = 0; i < argsCase.Length; i++)
            {
                argsCase[i] = getMetadata.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                                  NodePosition.After, null );
            }
            writer.EmitSwitchInstruction( argsCase );

            // At this point, we have tested all values of the index so we can exit now.
            writer.EmitInstruction( OpCodeNumber.Ldnull );
            writer.EmitInstruction( OpCodeNumber.Ret );
            writer.DetachInstructionSequence();

            // Emit a null value.
            writer.AttachInstructionSequence( argsCase[0] );
            writer.EmitInstruction( OpCodeNumber.Ldnull );
            writer.EmitInstruction( OpCodeNumber.Ret );
            writer.DetachInstructionSequence();

            foreach (KeyValuePair<object, int> kvp in this.metadataValues)
            {
                int index = kvp.Value;

                writer.AttachInstructionSequence( argsCase[index] );
                object value = kvp.Key;
                ReflectionObjectBuilder builder;

                // LocationInfo values use the LocationInfo builder; every other value uses the
                // dynamic builder.
                LocationInfo location = value as LocationInfo;
                if (location == null)
                {
                    builder = ReflectionObjectBuilder.Dynamic;
                }
                else
                {
                    builder = ReflectionObjectBuilder.LocationInfo;
                }



                MetadataDeclaration declaration;
                TokenType tokenType;

                // A value the module cannot resolve to a declaration gets a case that returns null
                // instead of failing.
                if ( module.FindDeclaration(kvp.Key, out declaration, out tokenType ))
                {
                    builder.EmitLoadRuntimeReflectionObject( declaration, null, writer, CompatibilityLevel.PostSharp21 );
                }
                else
                {
                    writer.EmitInstruction( OpCodeNumber.Ldnull );
                }

                writer.EmitInstruction( OpCodeNumber.Ret );

                writer.DetachInstructionSequence();

            }
        }

        /// <summary>
        /// Gives callers an emitter that records metadata values, together with the static field
        /// that holds the dispenser instance. Both outputs are null when the module has no task.
        /// </summary>
        public static void GetMetadataEmitter(ModuleDeclaration module, out IMetadataEmitter instance, out FieldDefDeclaration field )
        {
            ObfuscationAwarenessTask task = GetTask( module );
            if (task == null)
            {
                instance = null;
                field = null;
                return;
            }

            // Creating the type here ensures the instance field exists before any metadata index
            // is recorded, so the static constructor can store into it.
            if (task.instanceField == null)
                task.CreateTypeDef();

            instance = new TaskMetadataEmitter( task );
            field = task.instanceField;

        }



        class TaskMetadataEmitter : IMetadataEmitter
        {
            private readonly ObfuscationAwarenessTask task;

            public TaskMetadataEmitter( ObfuscationAwarenessTask task )
            {
                this.task = task;
            }

            /// <summary>
            /// Uses the same 1-based, deduplicating scheme as GetValue; these indices are what the
            /// GetMetadata switch dispatches on.
            /// </summary>
            public int GetMetadataIndex( object value )
            {
                int index;
                if (!this.task.metadataValues.TryGetValue( value, out index ))
                {
                    index = this.task.metadataValues.Count + 1;
                    this.task.metadataValues.Add( value, index );
                }

                return index;
            }
        }

    }
}
