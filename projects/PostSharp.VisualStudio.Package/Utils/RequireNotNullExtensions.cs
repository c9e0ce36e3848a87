using System;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// Checks of arguments that constructors make in one expression (<c>this.x = x.RequireNotNull( nameof(x) )</c>).
    /// Declared in no part: written from its callers (the quick actions' dialogs).
    /// </summary>
    internal static class RequireNotNullExtensions
    {
        public static T RequireNotNull<T>( this T value, string parameterName )
            where T : class
            => value ?? throw new ArgumentNullException( parameterName );
    }
}
