/*
 * Gives each pair of reflection object builder and declaration one static field on a containing
 * type, then fills all those fields in the type initializer. GetOrAddField returns an existing
 * field for a pair or creates, adds and records a new one, and AddField records a field made
 * elsewhere. As a type initialization client, Emit writes, for every recorded pair, instructions
 * that load the runtime reflection object and store it into its field. The static dependency
 * collection declares that this work provides the ReflectionInitialization role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectWeaver
{
    internal sealed class ReflectionObjectCache : ITypeInitializationClient
    {
        /// <summary>
        /// Keyed by builder and declaration identity; each value is the static field that will hold
        /// the loaded reflection object.
        /// </summary>
        private readonly Dictionary<Pair, FieldDefDeclaration> fields = new Dictionary<Pair, FieldDefDeclaration>();

        private static readonly AspectDependencyCollection dependencies;

        /// <summary>
        /// Equality compares both members by reference, so two equal but distinct declaration
        /// objects get separate fields.
        /// </summary>
        struct Pair : IEquatable<Pair>
        {
            public ReflectionObjectBuilder Builder;
            public MetadataDeclaration Declaration;

            public override int GetHashCode()
            {
                // Combines both members' hash codes; equal pairs hold the same references, so they
                // hash alike.
                int h = this.Builder.GetHashCode();
                Sdk.CodeModel.Binding.HashCodeHelper.CombineHashCodes( ref h, this.Declaration.GetHashCode() );
                return h;
            }

            public override bool Equals( object obj )
            {
                if ( obj is Pair )
                {
                    Pair that = (Pair) obj;
                    return this.Equals( that );
                }
                else
                {
                    return false;
                }
            }

            #region IEquatable<Pair> Members

            public bool Equals( Pair other )
            {
                return object.ReferenceEquals( this.Builder, other.Builder ) &&
                       object.ReferenceEquals( other.Declaration, this.Declaration );
            }

            #endregion
        }

        static ReflectionObjectCache()
        {
            ReflectionObjectCache.dependencies = new AspectDependencyCollection()
                                                     {
                                                         new ProvideAspectRoleDependency("ReflectionInitialization"),
                                                     };

        }


        private FieldDefDeclaration GetField( ReflectionObjectBuilder builder, MetadataDeclaration declaration )
        {
            FieldDefDeclaration field;
            this.fields.TryGetValue( new Pair
                                         {
                                             Declaration = declaration,
                                             Builder = builder
                                         }, out field );
            return field;
        }

        internal FieldDefDeclaration GetOrAddField( ReflectionObjectBuilder builder, MetadataDeclaration declaration,
                                                           object parentDeclaration,
                                                           TypeDefDeclaration containingType )
        {
            // A non-cacheable declaration gets no field and null is returned, so callers must
            // handle null.
            if (!builder.IsCacheable(declaration, parentDeclaration))
            {
                return null;
            }

            FieldDefDeclaration field = this.GetField( builder, declaration );
            if ( field != null )
            {
                return field;
            }

            // The name is an underscore plus the hex of the field count plus one: a type that
            // already has 10 fields gets "_b".
            field = new FieldDefDeclaration
                        {
                            Name = "_" + (containingType.Fields.Count + 1).ToString( "x", CultureInfo.InvariantCulture ),
                            Attributes = FieldAttributes.Static | FieldAttributes.FamANDAssem | FieldAttributes.Private,
                            FieldType = builder.GetRuntimeReflectionObjectType( declaration, containingType.Module )
                        };
            
            // The field is added to the type before it is recorded, so the next call sees a larger
            // count and picks the next name.
            containingType.Fields.Add( field );

            this.AddField( builder, declaration, field );

            return field;
        }

        internal void AddField( ReflectionObjectBuilder builder, MetadataDeclaration declaration, FieldDefDeclaration field )
        {
            // Dictionary.Add throws ArgumentException if the pair is already recorded, so a pair
            // must not be added twice; GetOrAddField checks first.
            this.fields.Add( new Pair
                                 {
                                     Builder = builder,
                                     Declaration = declaration
                                 }, field );
        }

        #region ITypeInitializationClient Members

        bool IAspectDependencyObject.HasEffect( string effect )
        {
            return false;
        }

        IList<AspectDependency> IAspectDependencyObject.Dependencies
        {
            get { return ReflectionObjectCache.dependencies; }
        }

        string IAspectDependencyObject.GetDisplayName()
        {
            return "Initializing reflection objects";
        }

        bool IAspectDependencyObject.IsCommutative
        {
            get { return true; }
        }

        void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
        {
            // With no recorded fields, nothing is added to the block, not even an empty sequence.
            if ( this.fields.Count > 0 )
            {
                // A new sequence at the end of the block holds all the initialization, and the
                // hidden sequence point keeps the debugger from mapping it to source lines.
                InstructionSequence sequence = block.AddInstructionSequence( null, NodePosition.After, null );
                writer.AttachInstructionSequence( sequence );
                writer.EmitSymbolSequencePoint( Reflection.SymbolSequencePoint.Hidden );

                foreach ( KeyValuePair<Pair, FieldDefDeclaration> entry in this.fields )
                {
                    // Each entry loads its reflection object onto the stack and immediately stores
                    // it in its static field, leaving the stack balanced after every pair.
                    entry.Key.Builder.EmitLoadRuntimeReflectionObject( entry.Key.Declaration, null, writer );
                    writer.EmitInstructionField( OpCodeNumber.Stsfld, entry.Value );                    
                }

                writer.EmitNopIfNecessary();
                writer.DetachInstructionSequence();
            }
            
        }
        #endregion

        public bool IsBeforeFieldInitSupported
        {
            get { return true; }
        }
    }
}
