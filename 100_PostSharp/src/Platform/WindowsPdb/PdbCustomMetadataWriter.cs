/*
 * Gathers one method's C#-style custom debug records and writes them to the unmanaged PDB writer.
 * Callers first call OpenMethod, then nest OpenScope/AddTuple/CloseScope and call AddIteratorScope
 * and AddDynamicLocal, and finish with CloseMethod. CloseMethod encodes every record into one blob
 * and attaches it to the method's token. The buffer writer and the three record lists are reused
 * from method to method. OpenMethod resets them, and Dispose frees the buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Immutable;
using PostSharp.Sdk;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Platform.WindowsPdb.CustomDebugInfo;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbCustomMetadataWriter : IDisposable
    {
        /// <summary>
        /// Backing store for the encoder. It is reset per method and holds the encoded bytes until
        /// CloseMethod emits them.
        /// </summary>
        private readonly SegmentedBufferWriter bufferWriter;
        private CustomDebugInfoEncoder encoder;
        private readonly ISymUnmanagedWriter2 symUnmanagedWriter;
        /// <summary>
        /// Token that the module writer assigns to the current method. The blob is attached to this
        /// token.
        /// </summary>
        private MetadataToken methodToken;
        private readonly PostSharp.Sdk.Binary.ModuleWriter moduleWriter;
        private MethodDefDeclaration method;
        /// <summary>
        /// One entry per open scope: its start offset and the tuple names added while it was open.
        /// </summary>
        private readonly Stack<(int startOffset, List<TupleElementNamesInfo> list)> scopeStack = new Stack<(int startOffset, List<TupleElementNamesInfo> list)>();
        /// <summary>
        /// Tuple names from closed scopes only. Names left in a scope that is never closed are not
        /// emitted.
        /// </summary>
        private readonly List<TupleElementNamesInfo> tuples = new List<TupleElementNamesInfo>();
        private readonly List<DynamicLocalInfo> dynamicLocals = new List<DynamicLocalInfo>();
        private readonly List<StateMachineHoistedLocalScope> iteratorScopes = new List<StateMachineHoistedLocalScope>();

        public PdbCustomMetadataWriter(ISymUnmanagedWriter2 unmanagedWriter, PostSharp.Sdk.Binary.ModuleWriter moduleWriter)
        {
            this.symUnmanagedWriter = unmanagedWriter;
            this.moduleWriter = moduleWriter;
            this.bufferWriter = new SegmentedBufferWriter();
        }

        /// <summary>
        /// Must run before the other per-method calls, because it creates the encoder. The scope
        /// stack is not cleared here, so scopes must be balanced across methods.
        /// </summary>
        public void OpenMethod(MethodDefDeclaration method)
        {
            this.method = method;
            this.methodToken = this.moduleWriter.GetMappedDeclarationTokenThreadSafe(method);
            this.bufferWriter.Reset();
            this.encoder = new CustomDebugInfoEncoder(this.bufferWriter);
            this.iteratorScopes.Clear();
            this.dynamicLocals.Clear();
            this.tuples.Clear();
        }

        public void OpenScope(int startOffset)
        {
            // The list starts empty. AddTuple fills it through Peek, so tuples always go to the
            // innermost open scope.
            this.scopeStack.Push((startOffset, new List<TupleElementNamesInfo>()));
        }

        public void CloseScope(int endOffset)
        {
            // Throws InvalidOperationException if no scope is open.
            var scopeTuples = this.scopeStack.Pop();

            if (scopeTuples.list.Count > 0)
            {
                foreach (var tuple in scopeTuples.list)
                {
                    // A local that has a slot gets the range 0,0. An entry with slot -1 takes the
                    // scope's range instead. For example, a scope opened at 10 and closed at 42
                    // gives it the range 10–42.
                    if (tuple.SlotIndex != -1)
                    {
                        this.tuples.Add(new TupleElementNamesInfo(tuple.ElementNames, tuple.SlotIndex, tuple.LocalName, 0, 0));
                    }
                    else
                    {
                        this.tuples.Add(new TupleElementNamesInfo(tuple.ElementNames, tuple.SlotIndex, tuple.LocalName, scopeTuples.startOffset, endOffset));
                    }
                }
            }
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this are compiled away unless ASSERT is
        /// defined.
        /// </summary>
        [Conditional("ASSERT")]
        private void EnsureNoScope()
        {
            if (scopeStack.Count > 0)
            {
                throw new AssertionFailedException("Scope not expected.");
            }
        }

        /// <summary>
        /// Compiled away, like EnsureNoScope, unless ASSERT is defined.
        /// </summary>
        [Conditional("ASSERT")]
        private void EnsureScope()
        {
            if (scopeStack.Count == 0)
            {
                throw new AssertionFailedException("Scope expected.");
            }
        }

        public void AddIteratorScope(int startOffset, int endOffset)
        {
            this.iteratorScopes.Add(new StateMachineHoistedLocalScope(startOffset, endOffset));
        }

        /// <summary>
        /// Records go into the encoder in a fixed order: state machine type name, forward method,
        /// forward module, using groups, hoisted-local scopes, dynamic locals, tuple names. Each
        /// one is skipped when it has no data.
        /// </summary>
        public unsafe void CloseMethod(int[] usingGroups, MetadataToken namespaceReferenceForwardToken, MetadataToken moduleNamespaceReferenceForwardToken)
        {
            // For a method with a state machine MoveNext, only the short name of the type that
            // declares it is recorded.
            if (this.method.MethodBody.StateMachineMoveNextMethod != null)
            {
                this.encoder.AddStateMachineTypeName(this.method.MethodBody.StateMachineMoveNextMethod.DeclaringType.ShortName);
            }

            if (!namespaceReferenceForwardToken.IsNull)
            {
                this.encoder.AddForwardMethodInfo(namespaceReferenceForwardToken);
            }


            if (!moduleNamespaceReferenceForwardToken.IsNull)
            {
                this.encoder.AddForwardModuleInfo(moduleNamespaceReferenceForwardToken);
            }

            if (usingGroups != null && usingGroups.Length > 0)
            {
                this.encoder.AddUsingGroups(usingGroups);
            }

            if (this.iteratorScopes.Count > 0)
            {
                this.encoder.AddStateMachineHoistedLocalScopes(this.iteratorScopes);
            }

            if (this.dynamicLocals.Count > 0)
            {
                this.encoder.AddDynamicLocals(this.dynamicLocals);
            }

            if (this.tuples.Count > 0)
            {
                this.encoder.AddTupleElementNames(this.tuples);
            }

            // When nothing has been written to the buffer, no attribute is set for the method.
            if (this.bufferWriter.Offset > 0)
            {
                using (var buffer = this.encoder.ToBuffer())
                {
                    if (buffer != null)
                    {
                        CoreTrace.DebugWriter?.WriteLine("Define {0} metadata chunks, totally {1} bytes.", this.bufferWriter.SegmentCount, buffer.Length);
                        // The buffer's address is turned into a raw pointer for the COM call. The
                        // blob is stored as the method's "MD2" symbol attribute.
                        this.symUnmanagedWriter.SetSymAttribute(this.methodToken.Value, "MD2", (uint)buffer.Length, (byte*)((IntPtr)buffer.Address).ToPointer());
                    }
                }
            }
        }

        public void Dispose()
        {
            this.bufferWriter.Dispose();
        }


        /// <summary>
        /// Needs an open scope, because Stack.Peek throws when it is empty. The offsets -1,-1 are
        /// placeholders that CloseScope replaces.
        /// </summary>
        public void AddTuple(int localVariableOrdinal, string localName, IList<string> tupleElementNames)
        {
            CoreTrace.DebugWriter?.WriteLine($"Adding tuple info for variable ({localVariableOrdinal};{localName}) in method 0x{this.methodToken:x}.");
            scopeStack.Peek().list.Add(new TupleElementNamesInfo(tupleElementNames.ToImmutableArray(), localVariableOrdinal, localName, -1, -1));
        }

        public void AddDynamicLocal(int localVariableOrdinal, string localName, ImmutableArray<byte> flags)
        {
            CoreTrace.DebugWriter?.WriteLine($"Adding dynamic local info for variable ({localVariableOrdinal};{localName}) in method 0x{this.methodToken:x}.");
            // Dynamic locals are not scoped. They go straight into the per-method list.
            this.dynamicLocals.Add(new DynamicLocalInfo(flags, localVariableOrdinal, localName));
        }
    }
}
