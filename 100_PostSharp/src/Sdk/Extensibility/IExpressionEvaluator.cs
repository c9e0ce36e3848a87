/*
 * Evaluates expression strings to text or to typed values, optionally tagged with a message
 * location.
 */
using System;
using PostSharp.Extensibility;

#pragma warning disable 1591
#pragma warning disable 1591

namespace PostSharp.Sdk.Extensibility
{
    public interface IExpressionEvaluator
    {
        string Evaluate(string expression, MessageLocation messageLocation = null);
        string Evaluate(string expression, bool requiresNonEmpty, MessageLocation messageLocation = null);

        /// <summary>
        /// Try methods report success through the return value and give the parsed result through
        /// the out parameter.
        /// </summary>
        bool TryEvaluateBoolean(string expression, out bool value, MessageLocation messageLocation = null);

        bool TryEvaluateEnum<T>(string expression, out T value, MessageLocation messageLocation = null);

        bool TryEvaluateEnum<T>(string expression, T defaultValue, out T value, MessageLocation messageLocation = null);

        /// <summary>
        /// Non-generic forms take the target type at run time and return the value boxed as object.
        /// </summary>
        bool TryEvaluateEnum(string expression, Type enumType, out object value, MessageLocation messageLocation = null);

        /// <summary>
        /// T is constrained to IConvertible, so targets include the primitive types and string.
        /// </summary>
        bool TryEvaluateConvertible<T>(string expression, out T value, MessageLocation messageLocation = null) where T : IConvertible;
        bool TryEvaluateConvertible(string expression, Type convertibleType, out object value, MessageLocation messageLocation = null);
    }
}
