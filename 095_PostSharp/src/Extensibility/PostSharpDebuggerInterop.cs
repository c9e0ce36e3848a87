using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

// This class serializes the async stack in a way that is consumable by VS. 
// The PostSharp debugger extension for VisualStudio can access this class and consume asynchronous call stacks.
namespace PostSharp.Extensibility
{
    /// <summary>
    /// Records asynchronous call stacks so that the PostSharp debugger VS extension can query them.
    /// </summary>
    public static class PostSharpDebuggerInterop
    {
        /// <summary>
        /// Represents a context stack of asynchronous execution. 
        /// </summary>
        public class ContextStack
        {
            /// <summary>
            /// An immutable linked list: Push and Pop return other nodes and never change this one,
            /// so a node can be shared between async flows.
            /// </summary>
            readonly ContextStack parent;
            readonly long id;
            readonly string assemblyName;
            readonly int methodToken;
            readonly int moveNextMethodToken;



            /// <summary>
            /// A constant representing an empty context stack.
            /// </summary>
            public static readonly ContextStack Empty = new ContextStack( null, -1, null, -1, -1 );

            public long Id => this.id;

            public string AssemblyName => this.assemblyName;

            public int MethodHandle => this.methodToken;

            public int MoveNextMethodHandle => this.moveNextMethodToken;

            public ContextStack( ContextStack parent, long id, string assemblyName, int methodToken, int moveNextMethodToken )
            {
                this.parent = parent;
                this.id = id;
                this.assemblyName = assemblyName;
                this.methodToken = methodToken;
                this.moveNextMethodToken = moveNextMethodToken;
            }

            // Removes the last context from the context stack.
            public ContextStack Pop()
            {
                if ( this.parent == null )
                {
                    // Popping the root means more calls ended than began.
                    throw new InvalidOperationException();
                }

                return this.parent;
            }

            /// <summary>
            /// Adds a new context on top of the context stack.
            /// </summary>
            public ContextStack Push( long id, RuntimeTypeHandle typeHandle, RuntimeMethodHandle methodHandle, RuntimeTypeHandle stateMachineTypeHandle, RuntimeMethodHandle moveNextMethodHandle )
            {
                // We resolve the method to signed MethodBase.
                var method = MethodBase.GetMethodFromHandle( methodHandle, typeHandle );

                // We resolve the "MoveNext" method to signed MethodBase. We don't need the method, 
                // we just need to check the metadata token of "MoveNext".
                var moveNextMethod = MethodBase.GetMethodFromHandle( moveNextMethodHandle, stateMachineTypeHandle );

                // The name is null for methods with no declaring type, and null is what gets
                // serialized.
                var assemblyName = method.DeclaringType?.Assembly.FullName;

                // The combination of assembly name, MoveNext method token and the method id will become a unique async "frame"
                // identifier that can safely be sent to Visual Studio. 
                var methodToken = method.MetadataToken;
                var nextMethodToken = moveNextMethod.MetadataToken;

                return new ContextStack( this, id, assemblyName, methodToken, nextMethodToken );
            }


            // Serializes this context stack struct in a way that can safely be consumed by the VS PostSharp extension.
            // The method is called each time Visual Studio queries the PostSharp debugger interop extension,
            // so we should avoid doing heavy things, such as formatting strings.
            public object[][] Serialize()
            {
                List<object[]> serializedItems = new List<object[]>();
                ContextStack pointer;
                // The root sentinel is never output, so serializing Empty returns an empty array.
                for ( pointer = this; pointer.parent != null; pointer = pointer.parent )
                {
                    var item = new object[4];
                    item[0] = pointer.id;
                    item[1] = pointer.assemblyName;
                    item[2] = pointer.methodToken;
                    item[3] = pointer.moveNextMethodToken;
                    serializedItems.Add( item );
                }

                var r = new object[serializedItems.Count][];

                // It is important to output frames in the right order (stack trace order), 
                // so we have to flip the indices.
                for ( int i = 0; i < r.Length; i++ )
                {
                    // Items are collected from the innermost call outward; flipping them makes
                    // index 0 the outermost call. For a chain A→B→C, the list [C,B,A] becomes
                    // [A,B,C].
                    r[r.Length - i - 1] = serializedItems[i];
                }

                return r;
            }


        }

        /// <summary>
        /// The context stack of the current thread.
        /// </summary>
        [ThreadStatic]
        static ContextStack currentThreadContext;

        /// <summary>
        /// Returns Empty when nothing was set on this thread, so callers never get null.
        /// </summary>
        public static ContextStack CurrentThreadContext { get { return currentThreadContext ?? ContextStack.Empty; } set { currentThreadContext = value; } }

        static long nextCaptureId;

        public static object CurrentContextAsyncLocal { get; set; }

        /// <summary>
        /// These default delegates store nothing and report no context, so recording does nothing
        /// until a storage is plugged in through these properties.
        /// </summary>
        public static Func<object, ContextStack> GetCurrentContext { get; set; } = _ => null;

        public static Action<object, ContextStack> SetCurrentContext { get; set; } = ( _, __ ) => {};

        /// <summary>
        /// Method called at the beginning of an asynchronous  method or lambda. 
        /// This method sets a new async context.
        /// </summary>
        public static void BeginAsyncCall( ref ContextStack context, RuntimeTypeHandle typeHandle, RuntimeMethodHandle methodHandle, RuntimeTypeHandle stateMachineTypeHandle, RuntimeMethodHandle moveNextMethodHandle )
        {
            // Each state machine must call BeginAsyncCall once; a second call on the same context
            // is rejected.
            if ( context != null )
            {
                throw new InvalidOperationException( "State machine debugger context already set." );
            }

            // A unique state machine identifier.
            long callId = Interlocked.Increment( ref nextCaptureId );

            // We create a new context and make it the current one.
            context = ( GetCurrentContext( CurrentContextAsyncLocal ) ?? ContextStack.Empty )?.Push( callId, typeHandle, methodHandle, stateMachineTypeHandle, moveNextMethodHandle );
            // The new node becomes the current context, so async calls started below it are pushed
            // on top of it.
            SetCurrentContext( CurrentContextAsyncLocal, context );
        }

        /// <summary>
        /// Method called when Visual Studio queries PostSharp. 
        /// </summary>
        public static object[][] GetAsyncCallStack()
        {
            // This reads the GetCurrentContext storage that BeginAsyncCall and EndAsyncCall maintain,
            // falling back to the thread-static context when that storage reports none.
            return ( GetCurrentContext( CurrentContextAsyncLocal ) ?? CurrentThreadContext )?.Serialize();
        }

        /// <summary>
        /// Method called at the completion of an asynchronous method or lambda.
        /// It resets the debugger variable so that the execution is no longer considered part of a stack.
        /// </summary>
        public static void EndAsyncCall( ref ContextStack context )
        {
            var ctx = GetCurrentContext( CurrentContextAsyncLocal );

            // Ending with no recorded context, or only the root, leaves the state unchanged
            // instead of throwing from Pop.
            if ( ctx != null && ctx != ContextStack.Empty )
            {
                SetCurrentContext( CurrentContextAsyncLocal, ctx.Pop() );
            }
        }


    }
}
