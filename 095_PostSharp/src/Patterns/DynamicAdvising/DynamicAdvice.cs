/*
 * Abstract base for advice objects. It keeps the advised object handed to its constructor and
 * exposes it untyped through IDynamicInterfaceImplementation. QueryInterface answers null by
 * default, Dispose and Initialize do nothing, and subclasses supply Order.
 */
using PostSharp.Reflection;


namespace PostSharp.Patterns.DynamicAdvising
{
    public abstract class DynamicAdvice : IDynamicAdvice, IDynamicInterfaceImplementation
    {
        public abstract int Order { get; }

        protected DynamicAdvice(IQueryInterface parent)
        {
            this.AdvisedObject = parent;
        }

        public virtual TInterface QueryInterface<TInterface>() where TInterface : class => null;

        object IDynamicInterfaceImplementation.AdvisedObject => this.AdvisedObject;

        protected IQueryInterface AdvisedObject { get; }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// DynamicAdviceList compares this value when rejecting duplicate advice and when removing
        /// advice, so overriding it changes which advice count as the same.
        /// </summary>
        public virtual System.Type Identity => ReflectionApiWrapper.GetTypeDefinition( this.GetType() );

        public virtual void Initialize( IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice )
        {
        }
    }
}
