/*
 * Indexes, per module, which method bodies name which declarations and by what kinds of
 * instruction. On the first query for a module, every method with a body in every type, including
 * nested types, is read once. Each instruction whose operand is a method, field, type or token
 * that is a metadata declaration is recorded in two maps: declaration to users, and method to uses
 * with their instruction kinds OR'ed together. Queries then only look up these maps, and an
 * unknown or null argument gives a shared empty result.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// The task that gives <see cref="IIndexMethodUsageService"/>: it reads the method bodies of a module once, when
    /// the index of that module is first asked for, and keeps, for each declaration an instruction names (as the
    /// instruction names it: a member of a generic instance is its member reference), the methods that name it.
    /// </summary>
    public sealed class IndexMethodUsageServiceImpl : Task, IIndexMethodUsageService
    {
        /// <summary>
        /// Shared empty results, so a miss allocates nothing.
        /// </summary>
        private static readonly ICollection<MethodDefDeclaration> noUsers = new MethodDefDeclaration[0];
        private static readonly MethodUsageInfo[] noUses = new MethodUsageInfo[0];

        /// <summary>
        /// Indexes are held by this task instance, one per module, and are never rebuilt.
        /// </summary>
        private readonly Dictionary<ModuleDeclaration, ModuleIndex> indexes = new Dictionary<ModuleDeclaration, ModuleIndex>();

        public ICollection<MethodDefDeclaration> GetUsedBy( MetadataDeclaration declaration )
        {
            // A null declaration gives a null module, so the lookup falls to the empty result.
            ModuleIndex index = this.GetIndex( declaration?.Module );
            if ( index == null || !index.Users.TryGetValue( declaration, out HashSet<MethodDefDeclaration> users ) )
                return noUsers;

            // Callers get the index's own set, not a copy.
            return users;
        }

        public IEnumerable<MethodUsageInfo> GetUsesWithInfo( MethodDefDeclaration method )
        {
            ModuleIndex index = this.GetIndex( method?.Module );
            if ( index == null || !index.Uses.TryGetValue( method, out Dictionary<MetadataDeclaration, IndexUsagesInstructions> uses ) )
                return noUses;

            // A new list is built on each call, pairing the method with each used declaration and
            // its OR'ed kinds.
            List<MethodUsageInfo> result = new List<MethodUsageInfo>( uses.Count );
            foreach ( KeyValuePair<MetadataDeclaration, IndexUsagesInstructions> use in uses )
                result.Add( new MethodUsageInfo( method, use.Key, use.Value ) );

            return result;
        }

        private ModuleIndex GetIndex( ModuleDeclaration module )
        {
            if ( module == null )
                return null;

            // The index is built inside the lock, so two first queries for the same module read
            // the bodies once.
            lock ( this.indexes )
            {
                if ( !this.indexes.TryGetValue( module, out ModuleIndex index ) )
                {
                    index = new ModuleIndex( module );
                    this.indexes.Add( module, index );
                }

                return index;
            }
        }

        private sealed class ModuleIndex
        {
            /// <summary>
            /// Keyed by the declaration exactly as the operand gives it, so a member reached
            /// through a generic instance is found under its member reference, not its definition.
            /// </summary>
            public readonly Dictionary<MetadataDeclaration, HashSet<MethodDefDeclaration>> Users = new Dictionary<MetadataDeclaration, HashSet<MethodDefDeclaration>>();

            /// <summary>
            /// Per method, each declaration it names and the union of the instruction kinds that
            /// name it.
            /// </summary>
            public readonly Dictionary<MethodDefDeclaration, Dictionary<MetadataDeclaration, IndexUsagesInstructions>> Uses =
                new Dictionary<MethodDefDeclaration, Dictionary<MetadataDeclaration, IndexUsagesInstructions>>();

            public ModuleIndex( ModuleDeclaration module )
            {
                foreach ( TypeDefDeclaration type in module.Types )
                    this.IndexType( type );
            }

            private void IndexType( TypeDefDeclaration type )
            {
                foreach ( MethodDefDeclaration method in type.Methods )
                {
                    // Abstract and extern methods have no body and are skipped.
                    if ( method.HasBody )
                        this.IndexMethod( method );
                }

                foreach ( TypeDefDeclaration nestedType in type.Types )
                    this.IndexType( nestedType );
            }

            private void IndexMethod( MethodDefDeclaration method )
            {
                MethodBodyDeclaration body = method.MethodBody;
                // A body without a root block has no instructions to read.
                if ( body?.RootInstructionBlock == null )
                    return;

                using ( InstructionReader reader = body.CreateInstructionReader( false ) )
                {
                    body.RootInstructionBlock.ForEachInstruction( reader, r =>
                    {
                        Instruction instruction = r.CurrentInstruction;
                        // Only the operand types that carry a metadata token are looked at;
                        // branches, constants and locals are ignored.
                        switch ( instruction.OperandType )
                        {
                            case OperandType.InlineMethod:
                            case OperandType.InlineField:
                            case OperandType.InlineType:
                            case OperandType.InlineTok:
                                // Operands that are not metadata declarations are skipped.
                                if ( instruction.Operand is MetadataDeclaration used )
                                {
                                    // Only call and callvirt get their own kind; newobj, ldftn,
                                    // field access or ldtoken all count as Other.
                                    IndexUsagesInstructions kind = instruction.OpCodeNumber == OpCodeNumber.Call ? IndexUsagesInstructions.Call
                                        : instruction.OpCodeNumber == OpCodeNumber.Callvirt ? IndexUsagesInstructions.Callvirt
                                        : IndexUsagesInstructions.Other;

                                    this.AddUse( method, used, kind );
                                }

                                break;
                        }

                        return true;
                    } );
                }
            }

            private void AddUse( MethodDefDeclaration method, MetadataDeclaration used, IndexUsagesInstructions kind )
            {
                // A declaration seen for the first time gets a new set; HashSet stops a method
                // from being listed twice for it.
                if ( !this.Users.TryGetValue( used, out HashSet<MethodDefDeclaration> users ) )
                {
                    users = new HashSet<MethodDefDeclaration>();
                    this.Users.Add( used, users );
                }

                users.Add( method );

                if ( !this.Uses.TryGetValue( method, out Dictionary<MetadataDeclaration, IndexUsagesInstructions> uses ) )
                {
                    uses = new Dictionary<MetadataDeclaration, IndexUsagesInstructions>();
                    this.Uses.Add( method, uses );
                }

                // Kinds accumulate across instructions: a method that calls Foo with call and
                // later loads it with ldftn records Call | Other, which is 5.
                uses.TryGetValue( used, out IndexUsagesInstructions kinds );
                uses[used] = kinds | kind;
            }
        }
    }
}
