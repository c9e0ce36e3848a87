/*
 * Caches static fields that hold reflection objects, keyed by the builder and declaration that
 * produce them, and emits their initialization into a type initializer. Callers look up a field
 * with GetField and register new ones with AddField. Emit then writes, for each registered entry,
 * code that loads the runtime reflection object and stores it into its field. As a dependency
 * object it provides the "ReflectionInitialization" role, reports no effects and is commutative.
 */
using System.Collections.Generic;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;

namespace PostSharp.Sdk.AspectWeaver
{
    internal sealed class ReflectionObjectCache : ITypeInitializationClient, IAspectDependencyObject
    {
        /// <summary>
        /// Shared by every instance, since each cache declares the same single role dependency.
        /// </summary>
        static readonly AspectDependencyCollection dependencies;

        static ReflectionObjectCache()
        {
            dependencies = new AspectDependencyCollection();
            dependencies.Add( new ProvideAspectRoleDependency( "ReflectionInitialization" ) );
        }

        private readonly Dictionary<Pair, FieldDefDeclaration> fields = new Dictionary<Pair, FieldDefDeclaration>();

        internal FieldDefDeclaration GetField( ReflectionObjectBuilder builder, MetadataDeclaration declaration )
        {
            FieldDefDeclaration result;
            // TryGetValue leaves result null when no field has been registered for this pair, so
            // null means "not cached yet".
            this.fields.TryGetValue( new Pair(){Declaration = declaration, Builder = builder}, out result );
            return result;
        }

        internal void AddField( ReflectionObjectBuilder builder, MetadataDeclaration declaration, FieldDefDeclaration field )
        {
            // Dictionary.Add throws ArgumentException if the same builder and declaration pair is
            // already registered, so callers should check GetField first.
            this.fields.Add( new Pair() { Declaration = declaration, Builder = builder}, field );
        }


        bool IAspectDependencyObject.HasEffect( string effect )
        {
            return false;
        }

        IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
        {
            get { return dependencies; }
        }

        string IAspectDependencyObject.GetDisplayName()
        {
            return "Initializing reflection objects";
        }

        bool IAspectDependencyObject.IsCommutative
        {
            get { return true; }
        }

        void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
        {
            // With no registered fields, no instruction sequence is added to the initializer.
            if (this.fields.Count > 0)
            {

                // A new sequence is appended to the block so the loads and stores run after what
                // the block already contains.
                InstructionSequence sq = block.AddInstructionSequence( null, Sdk.Collections.NodePosition.After, null );
                writer.AttachInstructionSequence( sq );
                // A hidden sequence point keeps the debugger from mapping this generated code to
                // source lines.
                writer.EmitSymbolSequencePoint( Reflection.SymbolSequencePoint.Hidden );
                foreach (KeyValuePair<Pair, FieldDefDeclaration> pair in this.fields)
                {
                    // The builder pushes the runtime reflection object for the declaration, and
                    // Stsfld then pops it into the cached static field.
                    pair.Key.Builder.EmitLoadRuntimeReflectionObject( pair.Key.Declaration, null, writer);
                    writer.EmitInstructionField( OpCodeNumber.Stsfld, pair.Value );
                }
                writer.EmitNopIfNecessary();
                writer.DetachInstructionSequence();

            }
        }

        public bool IsBeforeFieldInitSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Dictionary key that compares builder and declaration by reference identity, with a hash
        /// that sums both hash codes. Neither member may be null, since GetHashCode dereferences
        /// both.
        /// </summary>
        private struct Pair
        {
            public ReflectionObjectBuilder Builder;
            public MetadataDeclaration Declaration;

            public override int GetHashCode()
            {
                return this.Builder.GetHashCode() + this.Declaration.GetHashCode();
            }

            public override bool Equals( object obj )
            {
                Pair other = (Pair)obj;
                return object.ReferenceEquals( this.Builder, other.Builder ) && object.ReferenceEquals( this.Declaration, other.Declaration );
            }
        }



    }
}
