/*
 * The attribute itself serves as the concurrency controller of its instance, and every access
 * decision is delegated to a ReadOnlyImpl built at runtime initialization. Objects passed to
 * Advise receive freezable advice, so collections held by the instance follow its read-only state.
 * Derived attributes supply the threading model and their own serializer.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Threading;

/// <summary>
/// Base class for concurrency attributes that expose read-only state (<see cref="ImmutableAttribute"/>).
/// </summary>
[Serializer(typeof(ReadOnlyThreadAwareAttribute.Serializer))]
public abstract class ReadOnlyThreadAwareAttribute : ThreadAwareAttribute, IConcurrencyController
{
    /// <summary>
    /// Not serialized; it is rebuilt per instance in RuntimeInitializeInstance. Every controller
    /// member below dereferences it, so none can be used before that runs.
    /// </summary>
    [PNonSerialized] internal ReadOnlyImpl Implementation;

    /// <inheritdoc/>
    public override void RuntimeInitializeInstance()
    {
        this.Implementation = new ReadOnlyImpl(this.Instance);
        base.RuntimeInitializeInstance();
    }

    /// <inheritdoc/>
    protected override bool Advise(object obj)
    {
        // The result of Advice is discarded and true is returned in every case. Objects that are
        // not an advisable collection, dictionary or hash set make Advice throw instead.
        FreezableServices.Advice(obj);
        return true;
    }

    /// <summary>
    /// Sharable and read-only are the same condition here: both report the current read-only state
    /// of Implementation.
    /// </summary>
    bool IConcurrencyController.IsSharable => this.Implementation.IsReadOnly;

    bool IConcurrencyController.IsReadOnly => this.Implementation.IsReadOnly;

    /// <summary>
    /// Sealed to throw, because GetConcurrencyController answers with this attribute itself.
    /// </summary>
    internal sealed override IConcurrencyController CreateControllerImpl()
    {
        throw new NotSupportedException();
    }

    internal override IConcurrencyController GetConcurrencyController()
    {
        return this;
    }

    void IConcurrencyController.AcquireAccess(ObjectAccessLevel objectAccessLevel,
        ref ConcurrentAccessToken concurrencyAccessToken)
    {
        // The ref token is overwritten with the one Implementation returns.
        concurrencyAccessToken = this.Implementation.AcquireAccess(objectAccessLevel);
    }

    ConcurrentAccessAwaiter IConcurrencyController.AcquireAccessAsync(ObjectAccessLevel objectAccessLevel)
    {
        return this.Implementation.AcquireAccessAsync(objectAccessLevel);
    }

    bool IConcurrencyController.CheckAccess(ObjectAccessLevel objectAccessLevel)
    {
        return this.Implementation.CheckAccess(objectAccessLevel);
    }

    void IConcurrencyController.RequireAccess(ObjectAccessLevel objectAccessLevel)
    {
        this.Implementation.RequireAccess(objectAccessLevel);
    }

    ThreadingModel IConcurrencyController.ThreadingModel => this.ThreadingModel;

    /// <summary>
    /// Initializes a new <see cref="ReadOnlyThreadAwareAttribute"/>.
    /// </summary>
    protected ReadOnlyThreadAwareAttribute() { }

    /// <summary>
    /// Constructor for deserialization.
    /// </summary>
    /// <param name="context">Serialization context.</param>
    protected ReadOnlyThreadAwareAttribute(PortableFormatterConstructorContext context) : base(context) { }

    /// <summary>
    /// Serializer for <see cref="ReadOnlyThreadAwareAttribute"/>.
    /// </summary>
    public class Serializer : ThreadAwareAttribute.Serializer
    {
        public Serializer() { }

        /// <inheritdoc/>
        public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
            IArgumentsWriter initializationArguments)
        {
            base.SerializeObject(obj, constructorArguments, initializationArguments);
            var attribute = (ReadOnlyThreadAwareAttribute)obj;
        }

        /// <inheritdoc/>
        public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
        {
            base.DeserializeFields(obj, initializationArguments);
            var attribute = (ReadOnlyThreadAwareAttribute)obj;
        }

        /// <inheritdoc/>
        public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
        {
            // The type is abstract, so a derived serializer must override this, as
            // ImmutableAttribute.Serializer does.
            throw new InvalidOperationException();
        }
    }
}
