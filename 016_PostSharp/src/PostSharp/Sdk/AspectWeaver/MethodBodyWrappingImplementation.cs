/*
 * Lets a subclass write code at method entry, success, exit and exception points without handling
 * the wrapping itself. The subclass supplies the four abstract writers and calls Implement with
 * flags that say which of them are wanted. Implement gets the project's wrapping-strategy factory
 * and hands it the transformation context and an adapter around this instance. The strategy then
 * lays out the blocks and calls back through the adapter. The adapter passes only the instruction
 * block, the writer and, for exceptions, the exception type on to the matching writer.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectWeaver
{
    [Obsolete]
    public abstract class MethodBodyWrappingImplementation
    {
        /// <summary>
        /// Set once in the constructor; handed to the strategy factory in Implement and exposed to
        /// subclasses through Context.
        /// </summary>
        private readonly MethodBodyTransformationContext context;
        /// <summary>
        /// Used only in Implement, to get the wrapping-strategy factory from the task's project.
        /// </summary>
        private readonly AspectInfrastructureTask task;
        private MethodBodyTransformationRedirection redirection;

        protected MethodBodyWrappingImplementation( AspectInfrastructureTask task, MethodBodyTransformationContext context )
        {
            this.task = task;
            this.context = context;
        }

        protected MethodBodyTransformationContext Context
        {
            get { return this.context; }
        }

        protected MethodBodyTransformationRedirection Redirection
        {
            get { return this.redirection; }
            private set { this.redirection = value; }
        }

        /// <summary>
        /// Receives the exception type from the strategy's advice context, so one override can
        /// write different code per caught type.
        /// </summary>
        protected abstract void ImplementOnException( InstructionBlock block, ITypeSignature exceptionType,
                                                      InstructionWriter writer );

        protected abstract void ImplementOnExit( InstructionBlock block, InstructionWriter writer );

        protected abstract void ImplementOnSuccess( InstructionBlock block, InstructionWriter writer );

        protected abstract void ImplementOnEntry( InstructionBlock block, InstructionWriter writer );

        /// <summary>
        /// The three flags and the exception type array are stored on the adapter as-is and read by
        /// the strategy, which decides which blocks to create. The abstract writers are called only
        /// from inside this method, during InjectAdvices.
        /// </summary>
        protected void Implement( bool hasOnEntry, bool hasOnSuccess, bool hasOnExit, ITypeSignature[] exceptionTypes )
        {
            IMethodBodyWrappingStrategyFactory strategyFactory =
                this.task.Project.GetService<IMethodBodyWrappingStrategyFactory>( true );

            AdviceAdapter adviceProvider =
                new AdviceAdapter( this, exceptionTypes, hasOnSuccess, hasOnExit, hasOnEntry );

            // ApplyToStateMachine is always false here, and callers have no parameter to change
            // it.
            IMethodBodyWrappingStrategy strategy = strategyFactory.Create( this.context,
                                                                           new MethodBodyWrappingOptions
                                                                               { ApplyToStateMachine = false },
                                                                           adviceProvider );

            // The abstract Implement* methods run synchronously inside this call, as the strategy
            // calls back through the adapter.
            strategy.InjectAdvices();
        }

        /// <summary>
        /// Bridges the strategy's advice interface to the parent's protected abstract writers,
        /// which the strategy cannot reach directly.
        /// </summary>
        private class AdviceAdapter : IMethodBodyWrappingAdvices
        {
            private readonly MethodBodyWrappingImplementation parent;

            public AdviceAdapter( MethodBodyWrappingImplementation parent, ITypeSignature[] exceptionAdviceTypes,
                                  bool hasOnSuccessAdvice, bool hasOnExitAdvice, bool hasOnEntryAdvice )
            {
                this.parent = parent;
                this.ExceptionAdviceTypes = exceptionAdviceTypes;
                this.HasOnSuccessAdvice = hasOnSuccessAdvice;
                this.HasOnExitAdvice = hasOnExitAdvice;
                this.HasOnEntryAdvice = hasOnEntryAdvice;
            }

            public ITypeSignature[] ExceptionAdviceTypes { get; private set; }

            public bool HasOnExitAdvice { get; private set; }

            public bool HasOnSuccessAdvice { get; private set; }

            public bool HasOnEntryAdvice { get; private set; }

            public void ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext context )
            {
                this.parent.ImplementOnException( context.InstructionBlock, context.ExceptionType, context.InstructionWriter );
            }

            public void ImplementOnExitAdvice( MethodBodyWrappingAdviseContext context )
            {
                this.parent.ImplementOnExit( context.InstructionBlock, context.InstructionWriter );
            }

            public void ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext context )
            {
                this.parent.ImplementOnSuccess( context.InstructionBlock, context.InstructionWriter );
            }

            public void ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext context )
            {
                this.parent.ImplementOnEntry( context.InstructionBlock, context.InstructionWriter );
            }
        }
    }
}
