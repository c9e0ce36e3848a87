namespace PostSharp.Laos
{
    /// <summary>
    /// A <see cref="LaosMethodLevelAspect"/> that intercepts exceptions thrown at the aspected method and
    /// offers a chance to suppress the exception or to handle it in another way.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A method-level aspect is an attribute derived from the
    /// <see cref="ExceptionHandlerAspect"/> class. The implementation is given in the
    /// <see cref="OnException(MethodExecutionEventArgs)"/> method.
    /// </para>
    /// </remarks>
    /// <seealso cref="OnExceptionAspect"/>
    [System.Serializable]
    [System.Obsolete( "Replaced by PostSharp.Aspects.OnExceptionAspect.", false )]
    public abstract class ExceptionHandlerAspect : PostSharp.Aspects.OnExceptionAspect
    {
        /// <summary>
        /// Implements the behavior of the current aspect when an exception escapes the methods
        /// to which the aspect is applied. This method is invoked when an
        /// exception escapes the scope of the injected <c>try/catch</c> block
        /// statement that surrounds the user code, that is when an exception
        /// escape the overloaded method.
        /// </summary>
        /// <param name="eventArgs">Arguments on the event.</param>
        public virtual void OnException( MethodExecutionEventArgs eventArgs ) { }

        /// <summary>
        /// Implements the <see cref="PostSharp.Aspects.OnExceptionAspect.OnException"/> pattern
        /// and in fact calls the overloaded <see cref="PostSharp.Laos.ExceptionHandlerAspect.OnException(MethodExecutionEventArgs)"/> method.
        /// </summary>
        /// <param name="args">Arguments of the current event.</param>
        public sealed override void OnException( PostSharp.Aspects.MethodExecutionArgs args )
        {
            // The legacy handler only sees the converted arguments.
            MethodExecutionEventArgs eventArgs = MethodExecutionEventArgs.Convert(args);
            // A subclass override of the legacy overload runs here. The new-style overload is
            // sealed, so this call is the only way to customise exception handling.
            this.OnException(eventArgs);
            // This must come after the handler so that whatever it set on eventArgs is carried
            // back into args.
            MethodExecutionEventArgs.ConvertBack(eventArgs, args);
        }

        /// <summary>
        /// Always returns <b>null</b>.
        /// </summary>
        /// <returns>Always <b>null</b>.</returns>
        [System.Obsolete( "Implement IInstanceScopedAspect." )]
        public virtual InstanceTagRequest GetInstanceTagRequest()
        {
            // Subclasses can override this, but the base never calls it here; the returned value
            // has no effect.
            return null;
        }
    }
}
