using System;
using System.Diagnostics;

namespace PostSharp.Sdk
{
    /// <summary>
    /// Utility class for assertions.
    /// </summary>
    public static class Assertion
    {
        /// <summary>
        /// Verifies whether an argument is not null. Throws an <see cref="ArgumentNullException"/> otherwise.
        /// </summary>
        /// <param name="value">The argument value.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        [Conditional( "ASSERT" )]
        public static void AssertArgumentNotNull(object value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        [JetBrains.Annotations.NotNull]
        [Conditional( "ASSERT" )]
        public static void AssumeNotNull<T>( T value )
        {
        }

        [JetBrains.Annotations.NotNull]
        public static T AssumeNotNullExpression<T>( T value )
        {
            return value;
        }

        [Conditional( "ASSERT" )]
        public static void Assume(bool condition)
        {
        }

		/// <summary>
        /// Verifies whether an argument is not null. Throws an <see cref="ArgumentNullException"/> otherwise.
        /// </summary>
        /// <param name="value">The argument value.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        [Conditional("ASSERT")]
		public static unsafe void AssertArgumentNotNull(void* value, string parameterName) {
            if (value == null) {
                throw new ArgumentNullException(parameterName);
            }
        }

        /// <summary>
        /// Verifies whether an argument is not a null or empty string. Throws an <see cref="ArgumentNullException" /> otherwise.
        /// </summary>
        /// <param name="value">The argument value.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        [Conditional("ASSERT")]
        public static void AssertArgumentNotEmptyOrNull(string value, string parameterName)
        {
            if (String.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(parameterName);
            }
        }

        /// <summary>
        /// Throws an exception if a condition returns false. The implementation of the assertion is removed when the constant
        /// term <c>ASSERT</c> is not defined. The caller is then more efficient but has no guarantees.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <exception cref="AssertionFailedException">The condition is falsified.</exception>
        [Conditional( "ASSERT" )]
        public static void Assert(bool condition)
        {
            if (!condition)
            {
                throw new AssertionFailedException();
            }
        }

        /// <summary>
        /// Throws an <see cref="ArgumentException"/> if a condition returns false. The implementation of the assertion
        /// is removed when the constant
        /// term <c>ASSERT</c> is not defined. The caller is then more efficient but has no guarantees.
        /// </summary>
        /// <param name="condition">The condition.</param>
        [Conditional( "ASSERT" )]
        public static void AssertValidArgument(bool condition, string parameterName, string format, params object[] arguments)
        {
            if (!condition)
            {
                throw new ArgumentException(FormatMessage(format, arguments), parameterName);
            }
        }

        /// <summary>
        /// Throws an <see cref="InvalidOperationException" /> if a condition returns false. The implementation of the assertion
        /// is removed when the constant
        /// term <c>ASSERT</c> is not defined. The caller is then more efficient but has no guarantees.
        /// </summary>
        /// <param name="condition">The condition.</param>
        [Conditional("ASSERT")]
        public static void AssertValidOperation(bool condition, string format, params object[] arguments)
        {
            if (!condition)
            {
                throw new InvalidOperationException( FormatMessage( format, arguments));
            }
        }

        private static string FormatMessage(string format, object[] arguments)
        {
            if (arguments == null || arguments.Length == 0)
            {
                return format;
            }
            return String.Format(format, arguments);
        }
    }
}
