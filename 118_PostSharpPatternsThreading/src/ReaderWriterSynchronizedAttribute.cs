using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Controllers;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading;

/// <summary>
/// <para>Following the <see cref="ReaderWriterSynchronizedAttribute"/> threading model, 
/// all public methods of the object that are entry points and accessible by an external consumer
/// are executed in a multireader/singlewriter synchronization context.
/// </para>
/// <para>
/// Property getters default to <see cref="ObjectAccessLevel.Reader"/> and property setters to
/// <see cref="ObjectAccessLevel.Writer"/>. Other methods must specify their level of access by an explicit
/// attribute derived from <see cref="AccessLevelAttribute"/>, such as <see cref="ReaderAttribute"/>.
/// A method may carry at most one such attribute.
/// </para>
/// </summary>
[Metric("UsedFeatures", "PostSharp.Patterns.Threading.ReaderWriterSynchronized")]
[Serializer(typeof(ReaderWriterSynchronizedAttribute.Serializer))]
public sealed class ReaderWriterSynchronizedAttribute : ThreadAwareAttribute
{
    /// <summary>
    /// Initializes a new <see cref="ReaderWriterSynchronizedAttribute"/>.
    /// </summary>
    public ReaderWriterSynchronizedAttribute() { }

    /// <summary>
    /// Constructor for deserialization.
    /// </summary>
    /// <param name="context">Serialization context.</param>
    private ReaderWriterSynchronizedAttribute(PortableFormatterConstructorContext context) : base(context) { }

    /// <inheritdoc />
    internal override bool IsExplicitEntryPoint(MethodInfo method)
    {
        if (ReflectionSearch.HasCustomAttribute(method, typeof(AccessLevelAttribute), true))
        {
            return true;
        }

        return base.IsExplicitEntryPoint(method);
    }

    /// <inheritdoc />
    internal override ObjectAccessLevel GetConcurrentAccessLevel(MethodInfo method, bool isEntryPoint, bool isAsync)
    {
        var result = base.GetConcurrentAccessLevel(method, isEntryPoint, isAsync);

        if (result == ObjectAccessLevel.Implicit)
        {
            var accessLevelAttributes =
                ReflectionSearch.GetCustomAttributesOnTarget<AccessLevelAttribute>(method,
                    ReflectionSearchOptions.FlattenHierarchy);

            if (accessLevelAttributes.Count == 0)
            {
                if ((method.Attributes & MethodAttributes.SpecialName) != 0)
                {
                    if (ReflectionApiWrapper.IsPropertyGetter(method))
                    {
                        return ObjectAccessLevel.Reader;
                    }
                    else if (ReflectionApiWrapper.IsPropertySetter(method))
                    {
                        return ObjectAccessLevel.Writer;
                    }
                    else
                    {
                        return ObjectAccessLevel.NotApplicable;
                    }
                }
                else
                {
                    ThreadingMessageSource.Instance.Write(method, SeverityType.Error, "THR016", method,
                        method.DeclaringType);

                    return ObjectAccessLevel.NotApplicable;
                }
            }
            else if (accessLevelAttributes.Count > 1)
            {
                ThreadingMessageSource.Instance.Write(method, SeverityType.Fatal, "THR021", method);
            }
            else
            {
                return accessLevelAttributes[0].AccessLevel;
            }
        }
        else if (result == ObjectAccessLevel.NotApplicable && !isEntryPoint && isAsync)
        {
            return ObjectAccessLevel.AsyncImplicit;
        }

        return result;
    }

    internal override IConcurrencyController CreateControllerImpl() => new ReaderWriterSynchronizedController();

    internal override ThreadingModel ThreadingModel => ThreadingModels.ReaderWriterSynchronized;

    /// <summary>
    /// Serializer for <see cref="ReaderWriterSynchronizedAttribute"/>.
    /// </summary>
    public class Serializer : ThreadAwareAttribute.Serializer
    {
        public Serializer() { }

        /// <inheritdoc/>
        public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
            IArgumentsWriter initializationArguments)
        {
            base.SerializeObject(obj, constructorArguments, initializationArguments);
            var attribute = (ReaderWriterSynchronizedAttribute)obj;
        }

        /// <inheritdoc/>
        public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
        {
            base.DeserializeFields(obj, initializationArguments);
            var attribute = (ReaderWriterSynchronizedAttribute)obj;
        }

        /// <inheritdoc/>
        public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
        {
            return new ReaderWriterSynchronizedAttribute((PortableFormatterConstructorContext)null);
        }
    }
}
