/*
 * Keeps a chain of async state machine frames so a debugger can read a logical async call stack.
 * BeginAsyncCall pushes a frame onto the context that the replaceable GetCurrentContext delegate
 * reads from the CurrentContextAsyncLocal holder, then writes it back through SetCurrentContext.
 * EndAsyncCall pops one frame the same way. GetAsyncCallStack serializes the stored context,
 * falling back to the thread-static one. With the default delegates nothing is stored, so each
 * Begin pushes onto Empty.
 */
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace PostSharp.Extensibility
{
    public static class PostSharpDebuggerInterop
    {

        /// <summary>
        /// Each thread has its own value, null until assigned; the CurrentThreadContext getter maps
        /// null to Empty.
        /// </summary>
        [ThreadStatic]
        private static ContextStack currentThreadContext;

        public static ContextStack CurrentThreadContext { get { return currentThreadContext ?? ContextStack.Empty; } set { currentThreadContext = value; } }

        public static object CurrentContextAsyncLocal { get; set; } = null;

        /// <summary>
        /// The default returns null, which callers treat as "no stored context" and replace with
        /// Empty or the thread context.
        /// </summary>
        public static Func<object, ContextStack> GetCurrentContext { get; set; } = (a) => null;

        public static Action<object, ContextStack> SetCurrentContext { get; set; } = (a, b) => { };

        /// <summary>
        /// Shared by all threads and only changed through Interlocked.Increment, so ids stay
        /// unique; the first id is 1, leaving -1 to Empty.
        /// </summary>
        private static long nextCaptureId = 0L;

        public static void BeginAsyncCall(ref ContextStack context, RuntimeTypeHandle typeHandle, RuntimeMethodHandle methodHandle, RuntimeTypeHandle stateMachineTypeHandle, RuntimeMethodHandle moveNextMethodHandle)
        {
            // The ref slot belongs to one state machine and must start null, so a second Begin on
            // the same slot throws instead of pushing again.
            if (context != null)
            {
                throw new InvalidOperationException("State machine debugger context already set.");
            }

            var id = Interlocked.Increment(ref nextCaptureId);

            // The new frame goes both into the caller's slot and, through SetCurrentContext, into
            // the shared context, so later Begin calls nest under it.
            context = (GetCurrentContext.Invoke(CurrentContextAsyncLocal) ?? ContextStack.Empty)?.Push(id, typeHandle, methodHandle, stateMachineTypeHandle, moveNextMethodHandle);

            SetCurrentContext.Invoke(CurrentContextAsyncLocal, context);
        }

        public static object[][] GetAsyncCallStack()
        {
            return (GetCurrentContext.Invoke(CurrentContextAsyncLocal) ?? CurrentThreadContext)?.Serialize();
        }

        /// <summary>
        /// The context argument is not read; the frame popped is whichever is current in the stored
        /// context.
        /// </summary>
        public static void EndAsyncCall(ref ContextStack context)
        {
            var asyncLocal = GetCurrentContext.Invoke(CurrentContextAsyncLocal);

            // Async local might not have a value
            if (asyncLocal != null && asyncLocal != ContextStack.Empty)
            {
                // Pop on Empty would throw because its parent is null, which is why Empty and null
                // are skipped above; the check compares references.
                SetCurrentContext.Invoke(CurrentContextAsyncLocal, asyncLocal.Pop());
            }
        }

        public class ContextStack
        {
            private readonly ContextStack parent;

            private readonly long id;

            private readonly string assemblyName;

            private readonly int methodToken;

            private readonly int moveNextMethodToken;

            public long Id { get { return id; } }

            public string AssemblyName { get { return assemblyName; } }

            public int MethodHandle { get { return methodToken; } }

            public int MoveNextMethodHandle { get { return moveNextMethodToken; } }

            public ContextStack(ContextStack parent, long id, string assemblyName, int methodToken, int moveNextMethodToken)
            {
                this.parent = parent;
                this.id = id;
                this.assemblyName = assemblyName;
                this.methodToken = methodToken;
                this.moveNextMethodToken = moveNextMethodToken;
            }

            public ContextStack Pop()
            {
                // Only the root has no parent, so popping past the bottom of a stack throws.
                if (parent == null)
                {
                    throw new InvalidOperationException();
                }

                return parent;
            }

            public ContextStack Push(long id, RuntimeTypeHandle typeHandle, RuntimeMethodHandle methodHandle, RuntimeTypeHandle stateMachineTypeHandle, RuntimeMethodHandle moveNextMethodHandle)
            {
                var declaringMethod = MethodBase.GetMethodFromHandle(methodHandle, typeHandle);
                var moveNextMethod = MethodBase.GetMethodFromHandle(moveNextMethodHandle, stateMachineTypeHandle);

                // The metadata token and the assembly full name are read by reflection through
                // ReflectionApiWrapper rather than by direct property access.
                var metadataTokenPropertyGetter = ReflectionApiWrapper.GetGetMethod(
                    ReflectionApiWrapper.GetProperty(typeof(MemberInfo), "MetadataToken", PostSharp.Reflection.BindingFlags.Public | PostSharp.Reflection.BindingFlags.Instance | PostSharp.Reflection.BindingFlags.Static), false);

                var assemblyPropertyGetter = ReflectionApiWrapper.GetGetMethod(
                    ReflectionApiWrapper.GetProperty(typeof(TypeInfo), "Assembly", PostSharp.Reflection.BindingFlags.Public | PostSharp.Reflection.BindingFlags.Instance | PostSharp.Reflection.BindingFlags.Static), false);

                var assemblyNameGetter = ReflectionApiWrapper.GetGetMethod(
                    ReflectionApiWrapper.GetProperty(
                        assemblyPropertyGetter.ReturnType,
                        "FullName",
                        PostSharp.Reflection.BindingFlags.Public | PostSharp.Reflection.BindingFlags.Instance | PostSharp.Reflection.BindingFlags.Static), false);

                var declaringAssembly = (string)assemblyNameGetter.Invoke(
                    assemblyPropertyGetter.Invoke(declaringMethod.DeclaringType.GetTypeInfo(), null),
                    null);

                var declaringMethodToken = (int)metadataTokenPropertyGetter.Invoke(declaringMethod, null);
                var moveNextMethodToken = (int)metadataTokenPropertyGetter.Invoke(moveNextMethod, null);

                return new ContextStack(this, id, declaringAssembly, declaringMethodToken, moveNextMethodToken);
            }

            public object[][] Serialize()
            {
                var stacks = new List<object[]>();

                // The loop stops at the frame whose parent is null, so the Empty root is never
                // included; frames are collected innermost first.
                for (ContextStack stack = this; stack.parent != null; stack = stack.parent)
                {
                    stacks.Add(new object[] { stack.id, stack.assemblyName, stack.methodToken, stack.moveNextMethodToken });
                }

                var result = new object[stacks.Count][];
                for (int i = 0; i < result.Length; i++)
                {
                    // Reverses the order to outermost first: for Empty, then A, then B, the list
                    // is [B, A] and the result is [A, B].
                    result[result.Length - i - 1] = stacks[i];
                }

                return result;
            }

            /// <summary>
            /// The shared root of every stack, marked by -1 fields and a null parent; serializing
            /// it yields an empty array.
            /// </summary>
            public static readonly ContextStack Empty = new ContextStack(null, -1, null, -1, -1);
        }
    }
}
