/*
 * Lets outside code observe, and veto, the stages an aspect infrastructure task runs through:
 * transformations, weaving, type initializers, per-declaration transformation pipelines and
 * instance initializers. The task calls an internal Raise method at each stage. Each one passes
 * the current event delegate to one of the three FireCancellableEvent overloads. That overload
 * builds a cancelable argument object, invokes the handlers with the owning task as sender, and
 * returns whether the stage may go on. A false result only reports the veto; the caller decides
 * what to skip.
 */
using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.Events
{
    public sealed class AspectInfrastructureEvents
    {
        /// <summary>
        /// The task that owns these events, set once by the constructor and passed as the sender of
        /// every event.
        /// </summary>
        private AspectInfrastructureTask task;
        internal AspectInfrastructureEvents( AspectInfrastructureTask task )
        {
            this.Task = task;
        }

        public AspectInfrastructureTask Task
        {
            get { return this.task; }
            private set { this.task = value; }
        }

        /// <summary>
        /// Returns true when no handler is subscribed, so an unobserved stage is never cancelled.
        /// Otherwise every subscribed handler runs in order on one shared argument object. A later
        /// handler sees, and may overwrite, the Cancel value left by an earlier one, and only the
        /// final value decides the result.
        /// </summary>
        private bool FireCancellableEvent( EventHandler<TransformationPipelineEventArgs> eventHandler, MetadataDeclaration element )
        {
            if (eventHandler == null)
                return true;
            else
            {
                TransformationPipelineEventArgs args = new TransformationPipelineEventArgs( element );
                eventHandler( Task, args );
                return !args.Cancel;
            }
        }

        /// <summary>
        /// Same contract as the pipeline overload, but the arguments carry the private and
        /// protected methods of an instance initializer.
        /// </summary>
        private bool FireCancellableEvent(EventHandler<InstanceInitializationEventArgs> eventHandler, 
                                        MethodDefDeclaration privateMethod, MethodDefDeclaration protectedMethod)
        {
            if (eventHandler == null)
                return true;
            else
            {
                InstanceInitializationEventArgs args = new InstanceInitializationEventArgs( privateMethod, protectedMethod );
                eventHandler( Task, args );
                return !args.Cancel;
            }
        }

        /// <summary>
        /// Serves the task-wide stages that concern no declaration; a new CancelEventArgs starts
        /// with Cancel false.
        /// </summary>
        private bool FireCancellableEvent(System.ComponentModel.CancelEventHandler eventHandler )
        {
            if (eventHandler == null)
                return true;
            else
            {
                System.ComponentModel.CancelEventArgs args = new System.ComponentModel.CancelEventArgs();
                eventHandler(Task, args);
                return !args.Cancel;
            }            
        }

        public event System.ComponentModel.CancelEventHandler BeforeImplementingTransformations;

        public event System.ComponentModel.CancelEventHandler AfterImplementingTransformations;
        public event System.ComponentModel.CancelEventHandler TaskCompleted;
        public event System.ComponentModel.CancelEventHandler BeforeWeaving;
        public event System.ComponentModel.CancelEventHandler AfterWeaving;
        public event System.ComponentModel.CancelEventHandler BeforeImplementingTypeInitializers;
        public event System.ComponentModel.CancelEventHandler AfterImplementingTypeInitializers;
        public event EventHandler<TransformationPipelineEventArgs> BeforeExecutingTransformationPipeline;

        public event EventHandler<TransformationPipelineEventArgs> AfterExecutingTransformationPipeline;

        public event EventHandler<InstanceInitializationEventArgs> AfterImplementingInstanceInitializer;

        internal bool RaiseTaskCompleted()
        {
            // The event field is read here, at call time, so handlers added or removed while the
            // delegate runs do not change which handlers this call invokes.
            return FireCancellableEvent(TaskCompleted);
        }

        internal bool RaiseBeforeImplementingTransformations()
        {
            return FireCancellableEvent(BeforeImplementingTransformations);
        }

        internal bool RaiseAfterImplementingTransformations()
        {
            return FireCancellableEvent(AfterImplementingTransformations);
        }

        internal bool RaiseBeforeWeaving()
        {
            return FireCancellableEvent(BeforeWeaving);
        }

        internal bool RaiseAfterWeaving()
        {
            return FireCancellableEvent(AfterWeaving);
        }

        internal bool RaiseBeforeImplementingTypeInitializers()
        {
            return FireCancellableEvent(BeforeImplementingTypeInitializers);            
        }

        internal bool RaiseAfterImplementingTypeInitializers()
        {
            return FireCancellableEvent(AfterImplementingTypeInitializers);            
        }

        /// <summary>
        /// The element names the declaration whose pipeline is about to run; false means a handler
        /// cancelled it.
        /// </summary>
        internal bool RaiseBeforeExecutingTransformationPipeline(MetadataDeclaration element)
        {
            return FireCancellableEvent(BeforeExecutingTransformationPipeline, element);            
        }

        internal bool RaiseAfterExecutingTransformationPipeline(MetadataDeclaration element)
        {
            return FireCancellableEvent(AfterExecutingTransformationPipeline, element);            
        }

        internal bool RaiseAfterImplementingInstanceInitializer( MethodDefDeclaration privateMethod, MethodDefDeclaration protectedMethod )
        {
            return FireCancellableEvent(AfterImplementingInstanceInitializer, privateMethod, protectedMethod);            
        }
    }
}
