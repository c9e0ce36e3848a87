/*
 * Holds the debugging data read from a Windows PDB for one method and exposes it through
 * IDebugMethod: its token, sequence points, scope tree, optional async stepping info and
 * state-machine hoisted scopes. The constructor attaches import entries to the method as custom
 * debugging information. Tuple element names and dynamic-local flags are added afterwards through
 * AddTupleElementNames and AddDynamicLocals. Both walk the scope tree depth first and attach each
 * record to the variable or constant it matches, so they only reach scopes already present under
 * RootScope.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.SerializationContext;
using System;
using System.Collections.Generic;
using System.Linq;
using static PostSharp.Sdk.CodeModel.ICustomDebuggingInformationOwnerExtensions;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbMethod : IDebugMethod, ICustomDebuggingInformationOwner
    {
        /// <summary>
        /// Nullable struct; when it has no value the method is treated as non-async and
        /// TryGetAsyncMethodSteppingInfo reports false.
        /// </summary>
        private readonly PdbAsyncMethodInfo? asyncMethodInfo;

        /// <summary>
        /// Created only when the public StateMachineHoistedLocalScopes property is first read; the
        /// IDebugMethod view returns an empty array while this is still null.
        /// </summary>
        private List<PdbStateMachineHoistedLocalScope>? hoistedLocalScopes;
        public MetadataToken Token { get; }
        public SymbolSequencePoint[] SequencePoints { get; private set; }

        public PdbScope RootScope { get; private set; }


        public MethodDefDeclaration? StateMachineMoveNextMethod { get; set; }

        public MethodDefDeclaration? StateMachineKickoffMethod => this.asyncMethodInfo?.StateMachineKickOffMethod;

        public int[]? UsingGroups { get; set; }

        public MetadataToken NamespaceForwardMethodToken { get; set; }
        public MetadataToken ModuleForwardMethodToken { get; set; }
        public IList<PdbStateMachineHoistedLocalScope> StateMachineHoistedLocalScopes => this.hoistedLocalScopes ??= new();

        public PdbMethod( MetadataToken token, PdbAsyncMethodInfo? asyncMethodInfo, SymbolSequencePoint[] sequencePoints, PdbScope rootScope)
        {
            this.Token = token;
            this.asyncMethodInfo = asyncMethodInfo;
            this.SequencePoints = sequencePoints;
            this.RootScope = rootScope;

            // The first child of the root scope, if any, supplies the imports attached to this
            // method; a root scope with no children gets no imports entry.
            var importsScope = this.RootScope.Children.FirstOrDefault();
            if (importsScope != null)
            {
                var imported = new PdbScopeImports(this.RootScope.Children.FirstOrDefault());
                this.InsertCustomDebuggingInformation(imported);
            }

            // The import-references entry is attached in every case and is given the method itself
            // rather than a scope.
            var importReferences = new PdbScopeImportReferences(this);
            this.InsertCustomDebuggingInformation(importReferences);
        }

        public bool TryGetAsyncMethodSteppingInfo(out int catchHandlerOffset, out IReadOnlyList<int>? yieldOffsets, out IReadOnlyList<int>? resumeOffsets)
        {
            // Non-async methods still set every out parameter, to -1 and null lists, so callers
            // can read them after a false result.
            if (!this.asyncMethodInfo.HasValue)
            {
                catchHandlerOffset = -1;
                yieldOffsets = null;
                resumeOffsets = null;
                return false;
            }

            catchHandlerOffset = this.asyncMethodInfo.Value.CatchHandlerOffset;
            yieldOffsets = this.asyncMethodInfo.Value.YieldOffsets;
            // Resume offsets are taken from the breakpoint offsets of the async info.
            resumeOffsets = this.asyncMethodInfo.Value.BreakpointOffsets;
            return true;
        }

        public void AddTupleElementNames( CustomDebugInfo.TupleElementNamesInfo tupleElementNamesInfo )
        {
            // A match returns from this call only, so that scope's children are skipped but the
            // parent's loop still visits the remaining sibling scopes.
            void Visit( PdbScope scope, CustomDebugInfo.TupleElementNamesInfo j )
            {
                // A slot index of -1 marks a constant, which has no slot and is matched by name
                // plus the exact start and end offsets of its scope; any other index is matched
                // against variable ordinals.
                if ( j.SlotIndex != -1 )
                {
                    foreach ( var v in scope.Variables )
                    {
                        if ( v.Ordinal == j.SlotIndex )
                        {
                            v.InsertCustomDebuggingInformation(
                                new PdbTuple(j.LocalName, j.ElementNames) );

                            return;
                        }
                    }
                }
                else
                {
                    foreach ( var v in scope.Constants )
                    {
                        if ( v.Name == j.LocalName && scope.StartOffset == j.ScopeStart && scope.EndOffset == j.ScopeEnd )
                        {
                            v.InsertCustomDebuggingInformation(
                                new PdbTuple(j.LocalName, j.ElementNames) );

                            return;
                        }
                    }
                }

                foreach ( var child in scope.Children )
                {
                    Visit(child, j);
                }
            }

            Visit(this.RootScope, tupleElementNamesInfo);
        }

        internal void AddDynamicLocals( IReadOnlyList<CustomDebugInfo.DynamicLocalInfo> dynamicLocals )
        {
            // Within each scope, variables are handled first, then constants, then children, so
            // records matched by name are consumed in that order.
            void Visit( PdbScope scope, Dictionary<int, CustomDebugInfo.DynamicLocalInfo> variableLookup, Dictionary<string, List<CustomDebugInfo.DynamicLocalInfo>> constantLookup )
            {
                foreach ( var v in scope.Variables )
                {
                    // Positive ordinals are matched by slot; ordinal 0 falls back to name
                    // matching, and negative ordinals never match.
                    if (( v.Ordinal > 0 && variableLookup.TryGetValue(v.Ordinal, out var variableInfo) ) ||
                        ( v.Ordinal == 0 && TryGetMatchingVariable(v.Name, out variableInfo) ) )
                    {
                        v.InsertCustomDebuggingInformation(
                            new PdbDynamicLocal(variableInfo.LocalName, variableInfo.Flags));
                    }
                }

                foreach( var constant in scope.Constants )
                {
                    if ( TryGetMatchingVariable(constant.Name, out var variableInfo) )
                    {
                        constant.InsertCustomDebuggingInformation(
                            new PdbDynamicLocal(variableInfo.LocalName, variableInfo.Flags ));
                    }
                }

                foreach ( var child in scope.Children )
                {
                    Visit(child, variableLookup, constantLookup);
                }

                // Removes the first record queued under the name, so repeated names are paired in
                // visit order: with two slot-0 records named x, the first x reached takes the
                // first record and the next x takes the second, while a third x gets nothing.
                bool TryGetMatchingVariable( string name, out CustomDebugInfo.DynamicLocalInfo info )
                {
                    if ( constantLookup.TryGetValue(name, out var list) && list.Count > 0 )
                    {
                        info = list[0];
                        list.RemoveAt(0);
                        return true;
                    }
                    else
                    {
                        info = default;
                        return false;
                    }
                }
            }

            var variableLookup = new Dictionary<int, CustomDebugInfo.DynamicLocalInfo>();
            var constantLookup = new Dictionary<string, List<CustomDebugInfo.DynamicLocalInfo>>();
            foreach ( var info in dynamicLocals )
            {
                // Records in slot 0 cannot be located by slot, so they are queued by name and used
                // for constants and slot-0 variables.
                if ( info.SlotId == 0 )
                {
                    if ( constantLookup.TryGetValue(info.LocalName, out var existing ) )
                    {
                        existing.Add(info);
                    }
                    else
                    {
                        constantLookup.Add(info.LocalName, new List<CustomDebugInfo.DynamicLocalInfo> { info });
                    }
                }
                else if ( variableLookup.ContainsKey( info.SlotId ) )
                {
                    // When two records share a slot, the first one is kept and each later one is
                    // traced and dropped.
                    CoreTrace.DebugReader?.WriteLine($"Duplicate dynamic variable in slot {info.SlotId}.");
                }
                else
                {
                    variableLookup.Add(info.SlotId, info);
                }
            }

            // The name lists are consumed during the walk, so each slot-0 record is attached at
            // most once.
            Visit(this.RootScope, variableLookup, constantLookup);

        }

        IDebugLocalScope IDebugMethod.RootScope => this.RootScope;

        /// <summary>
        /// Returns an empty array instead of allocating the list when the public property was never
        /// read.
        /// </summary>
        IReadOnlyList<IDebugStateMachineHoistedLocalScope> IDebugMethod.StateMachineHoistedLocalScopes => this.hoistedLocalScopes ?? (IReadOnlyList<IDebugStateMachineHoistedLocalScope>)Array.Empty<IDebugStateMachineHoistedLocalScope>();

        /// <summary>
        /// Storage required by ICustomDebuggingInformationOwner; the constructor's
        /// InsertCustomDebuggingInformation calls record their entries through this owner.
        /// </summary>
        public CustomDebuggingInformation? CustomDebuggingInformation { get; set; }
    }
}
