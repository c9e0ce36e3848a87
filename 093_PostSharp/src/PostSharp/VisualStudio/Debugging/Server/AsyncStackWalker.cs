/*
 * Follows an async call chain inside the debuggee, one state machine at a time, from an awaited
 * method to the method awaiting it. Each step reads the state machine's builder to find its Task,
 * reads that Task's continuation (a single Action or a List of them), and unwraps the delegate
 * target to reach the next state machine. Runtime type definitions are resolved once in the
 * constructor and compared against each object's type to pick a branch. A set of visited addresses
 * shared across steps ends the walk when a chain loops back. Callers read CurrentStateMachine
 * after each successful MoveToAwaitingStateMachine call.
 */
using PostSharp.VisualStudio.Debugging.Server.CorDebug;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Debugging.Server
{
    internal class AsyncStackWalker
    {
        /// <summary>
        /// Runtime types looked up by metadata name in the core module; objects read from the
        /// debuggee are classified by comparing their GetTypeDef result against these.
        /// </summary>
        private readonly IReflectedType asyncTaskMethodBuilderType, asyncTaskMethodBuilderGenericType, actionType, genericListType, stateMachineBoxType, debugFinalizableStateMachineBoxType, continuationWrapperType, moveNextRunnerType;

        /// <summary>
        /// Address of every state machine reached so far, including the starting one, so a repeated
        /// address means the chain has come back on itself.
        /// </summary>
        private HashSet<long> visitedStateMachines;

        /// <summary>
        /// Null once the walk has ended, whether through a cycle or because no awaiting state
        /// machine was found.
        /// </summary>
        public CorDebugObjectValue? CurrentStateMachine { get; private set; }

        public AsyncStackWalker( CorDebugObjectValue initialStateMachine )
        {
            IReflectionProvider reflectionProvider = initialStateMachine.Context.ReflectionProvider;

            this.CurrentStateMachine = initialStateMachine;
            this.visitedStateMachines = new HashSet<long>();
            // Seeding with the start lets the walk detect a chain that leads back to the first
            // state machine.
            this.visitedStateMachines.Add( initialStateMachine.Address );

            IReflectedModule? coreModule = reflectionProvider.GetCoreModule();
            this.actionType = coreModule?.FindTypeDef( "System.Action" );
            this.genericListType = coreModule?.FindTypeDef( "System.Collections.Generic.List`1" );
            this.asyncTaskMethodBuilderType = coreModule?.FindTypeDef( "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" );
            this.asyncTaskMethodBuilderGenericType = coreModule?.FindTypeDef( "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" );
            this.stateMachineBoxType = coreModule?.FindTypeDef( "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1+AsyncStateMachineBox`1" );
            this.debugFinalizableStateMachineBoxType = coreModule?.FindTypeDef( "System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1+DebugFinalizableAsyncStateMachineBox`1" );
            this.continuationWrapperType = coreModule?.FindTypeDef( "System.Runtime.CompilerServices.AsyncMethodBuilderCore+ContinuationWrapper" );
            this.moveNextRunnerType = coreModule?.FindTypeDef( "System.Runtime.CompilerServices.AsyncMethodBuilderCore+MoveNextRunner" );
        }

        /// <summary>
        /// Returns false and leaves CurrentStateMachine unchanged when no task is found; when the
        /// task has no awaiting state machine, or a cycle is hit, CurrentStateMachine becomes null
        /// and false is returned.
        /// </summary>
        public bool MoveToAwaitingStateMachine()
        {
            if ( this.CurrentStateMachine == null )
            {
                return false;
            }

            CorDebugObjectValue? task = this.GetTaskFromStateMachine( this.CurrentStateMachine.Value );

            if ( task == null )
            {
                return false;
            }

            CorDebugObjectValue? awaitingStateMachine = this.TryGetAwaitingStateMachineFromTask( task.Value );

            if ( awaitingStateMachine != null )
            {
                // Prevent cycles.
                if ( !this.visitedStateMachines.Add( awaitingStateMachine.Value.Address ) )
                {
                    this.CurrentStateMachine = null;
                    return false;
                }
            }

            this.CurrentStateMachine = awaitingStateMachine;
            return this.CurrentStateMachine != null;
        }

        /// <summary>
        /// Reads m_task directly from a generic AsyncTaskMethodBuilder`1. For other builders it
        /// first descends through _methodBuilder or _builder when either exists, then through
        /// m_builder, before reading m_task.
        /// </summary>
        public CorDebugObjectValue? GetTaskFromStateMachine( CorDebugObjectValue stateMachine )
        {
            CorDebugObjectValue? builderObject = stateMachine.GetFieldValue( "<>t__builder" )?.AsObject();
            if ( builderObject == null )
            {
                return null;
            }

            CorDebugObjectValue backingObject = builderObject.Value;
            // A non-generic AsyncTaskMethodBuilder skips the wrapper lookup below but still goes
            // through the m_builder step.
            if ( backingObject.GetTypeDef() != this.asyncTaskMethodBuilderGenericType )
            {
                bool hasBackingStruct = true;

                if ( backingObject.GetTypeDef() != this.asyncTaskMethodBuilderType )
                {
                    // More complex situation where the backing field contains another struct.
                    CorDebugObjectValue? backingStruct = builderObject?.GetFieldValue( "_methodBuilder" )?.AsObject();

                    if ( backingStruct != null )
                    {
                        backingObject = backingStruct.Value;
                    }
                    else
                    {
                        CorDebugObjectValue? secondaryBackingStruct = builderObject?.GetFieldValue( "_builder" )?.AsObject();

                        if ( secondaryBackingStruct != null )
                        {
                            backingObject = secondaryBackingStruct.Value;
                        }
                        else
                        {
                            // With neither wrapper field present, m_task is read from the builder
                            // itself.
                            hasBackingStruct = false;
                        }
                    }
                }

                if ( hasBackingStruct )
                {
                    CorDebugObjectValue? thirdBackingStruct = backingObject.GetFieldValue( "m_builder" )?.AsObject();

                    if ( thirdBackingStruct != null )
                    {
                        backingObject = thirdBackingStruct.Value;
                    }
                }
            }

            CorDebugValue? taskValue = backingObject.GetFieldValue( "m_task" );

            if ( taskValue == null )
            {
                return null;
            }

            // m_task holds a reference, so it must be dereferenced to reach the Task object; a
            // null at any step yields null.
            CorDebugReferenceValue? taskReference = taskValue.Value.AsReference();

            if ( taskReference == null )
            {
                return null;
            }

            return taskReference.Value.Dereference()?.AsObject();
        }

        /// <summary>
        /// When the task has no continuation, the search moves up through m_parent recursively
        /// until a continuation is found or there is no parent. Continuations of any type other
        /// than Action or List`1 yield null.
        /// </summary>
        public CorDebugObjectValue? TryGetAwaitingStateMachineFromTask( CorDebugObjectValue taskObject )
        {
            CorDebugObjectValue? continuationObject = taskObject.GetFieldValue( "m_continuationObject" )?.AsReference()?.Dereference()?.AsObject();
            if ( continuationObject == null )
            {
                CorDebugObjectValue? parentObject = taskObject.GetFieldValue( "m_parent" )?.AsReference()?.Dereference()?.AsObject();
                if ( parentObject != null )
                {
                    return this.TryGetAwaitingStateMachineFromTask( parentObject.Value );
                }
                else
                {
                    return null;
                }
            }

            IReflectedType? continuationType = continuationObject.Value.GetTypeDef();

            if ( continuationType == this.actionType )
            {
                return this.TryGetStateMachineFromDelegate( continuationObject.Value );
            }
            else if ( continuationType == this.genericListType )
            {
                // The backing array of the list is read directly; unused slots past the list's
                // count come back as null and are skipped by the null check below.
                CorDebugArrayValue? continuationList = continuationObject.Value.GetFieldValue( "_items" )?.AsReference()?.Dereference()?.AsArray();

                if ( continuationList == null )
                {
                    return null;
                }

                for ( int i = 0; i < continuationList.Value.Count; i++ )
                {
                    CorDebugObjectValue? action = continuationList.Value[i]?.AsReference()?.Dereference()?.AsObject();

                    if ( action != null && action.Value.GetTypeDef() == this.actionType )
                    {
                        CorDebugObjectValue? stateMachine = this.TryGetStateMachineFromDelegate( action.Value );

                        if ( stateMachine != null )
                        {
                            // The first delegate that leads to a state machine wins; later
                            // continuations are not examined.
                            return stateMachine;
                        }
                    }
                }
            }

            return null;
        }

        public CorDebugObjectValue? TryGetStateMachineFromDelegate( CorDebugObjectValue delegateObject )
        {
            CorDebugValue? targetValue = delegateObject.GetFieldValue( "_target" )?.AsReference()?.Dereference();
            CorDebugBoxValue? box = targetValue?.AsBox();
            // The delegate target may be a boxed value, so it is unboxed when possible and
            // otherwise read as a plain object.
            CorDebugObjectValue? target = box?.GetObject() ?? targetValue?.AsObject();

            if ( target != null )
            {
                IReflectedType? targetType = target.Value.GetTypeDef();

                if ( targetType == this.stateMachineBoxType )
                {
                    // StateMachine may be held as a reference or stored inline, so dereferencing
                    // is tried first and the field itself is used as the object when that fails.
                    CorDebugObjectValue? stateMachine = target.Value.GetFieldValue( "StateMachine" )?.AsReference()?.Dereference()?.AsObject();

                    if ( stateMachine == null )
                    {
                        return target.Value.GetFieldValue( "StateMachine" )?.AsObject();
                    }
                    else
                    {
                        return stateMachine;
                    }
                }
                else if ( targetType == this.debugFinalizableStateMachineBoxType )
                {
                    // Handled the same way as the AsyncStateMachineBox case above.
                    CorDebugObjectValue? stateMachine = target.Value.GetFieldValue( "StateMachine" )?.AsReference()?.Dereference()?.AsObject();

                    if ( stateMachine == null )
                    {
                        return target.Value.GetFieldValue( "StateMachine" )?.AsObject();
                    }
                    else
                    {
                        return stateMachine;
                    }
                }
                else if ( targetType == this.moveNextRunnerType )
                {
                    return target.Value.GetFieldValue( "m_stateMachine" )?.AsReference()?.Dereference()?.AsObject();
                }
                else if ( targetType == this.continuationWrapperType )
                {
                    // The wrapped delegate is looked for under m_continuation first and then under
                    // _continuation.
                    CorDebugObjectValue? nextAction = target.Value.GetFieldValue( "m_continuation" )?.AsReference()?.Dereference()?.AsObject() ??
                        target.Value.GetFieldValue( "_continuation" )?.AsReference()?.Dereference()?.AsObject();

                    if ( nextAction != null )
                    {
                        // Recursion unwraps nested wrappers until a delegate whose target is a
                        // known box or runner type is found.
                        return TryGetStateMachineFromDelegate( nextAction.Value );
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            return null;
        }
    }
}
