using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Implemented by aspects that give some of their advices programmatically, at build time, instead of by custom
    /// attributes on their members.
    /// </summary>
    public interface IAdviceProvider
    {
        IEnumerable<AdviceInstance> ProvideAdvices( object targetElement );
    }

    /// <summary>
    /// An advice given by an <see cref="IAdviceProvider"/>: the member of the aspect class it comes from, and the
    /// properties that the custom attribute of the advice would have held.
    /// </summary>
    public abstract class AdviceInstance
    {
        private protected AdviceInstance( MemberInfo aspectMember )
        {
            this.AspectMember = aspectMember ?? throw new ArgumentNullException( nameof(aspectMember) );
        }

        /// <summary>
        /// Gets the member of the aspect class that the advice is made of.
        /// </summary>
        public MemberInfo AspectMember { get; }

        /// <summary>
        /// Gets or sets the description of the advice, shown with the code it enhances.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the number of lines of code the advice avoids writing by hand (<c>null</c>: the weaver estimates it).
        /// </summary>
        public int? LinesOfCodeAvoided { get; set; }
    }

    /// <summary>
    /// Introduces a method of the aspect class into the target type (like <see cref="IntroduceMemberAttribute"/>).
    /// </summary>
    public sealed class IntroduceMethodAdviceInstance : AdviceInstance, IIntroduceMemberAdviceProperties
    {
        public IntroduceMethodAdviceInstance( MethodInfo aspectMethod, Visibility visibility, bool isVirtual, MemberOverrideAction overrideAction )
            : base( aspectMethod )
        {
            this.Visibility = visibility;
            this.IsVirtual = isVirtual;
            this.OverrideAction = overrideAction;
        }

        public Visibility Visibility { get; }

        public bool IsVirtual { get; }

        public MemberOverrideAction OverrideAction { get; }
    }

    /// <summary>
    /// Makes the target type implement an interface (like <see cref="IntroduceInterfaceAttribute"/>).
    /// </summary>
    public sealed class IntroduceInterfaceAdviceInstance : AdviceInstance
    {
        public IntroduceInterfaceAdviceInstance( Type interfaceType, InterfaceOverrideAction overrideAction, InterfaceOverrideAction ancestorOverrideAction )
            : base( interfaceType )
        {
            this.InterfaceType = interfaceType;
            this.OverrideAction = overrideAction;
            this.AncestorOverrideAction = ancestorOverrideAction;
        }

        public Type InterfaceType { get; }

        public InterfaceOverrideAction OverrideAction { get; }

        public InterfaceOverrideAction AncestorOverrideAction { get; }
    }

    /// <summary>
    /// Binds a delegate field of the aspect class to a method of the target type (like <see cref="ImportMemberAttribute"/>).
    /// </summary>
    public sealed class ImportMethodAdviceInstance : AdviceInstance, IImportMemberAdviseProperties
    {
        public ImportMethodAdviceInstance( FieldInfo aspectField, string methodName, bool isRequired, ImportMemberOrder order )
            : base( aspectField )
        {
            this.MemberName = methodName;
            this.IsRequired = isRequired;
            this.Order = order;
        }

        public string MemberName { get; }

        string[] IImportMemberAdviseProperties.MemberNames => new[] { this.MemberName };

        public bool IsRequired { get; }

        public ImportMemberOrder Order { get; }
    }

    /// <summary>
    /// Binds a field of the aspect class (an <see cref="ILocationBinding"/>) to a field or property of the target
    /// type.
    /// </summary>
    public sealed class ImportLocationAdviceInstance : AdviceInstance
    {
        public ImportLocationAdviceInstance( FieldInfo aspectField, LocationInfo location )
            : base( aspectField )
        {
            this.Location = location ?? throw new ArgumentNullException( nameof(location) );
        }

        public LocationInfo Location { get; }
    }

    /// <summary>
    /// Reads a property of the target type imported into an aspect.
    /// </summary>
    public delegate TValue PropertyGetter<TValue>();

    /// <summary>
    /// Writes a property of the target type imported into an aspect.
    /// </summary>
    public delegate void PropertySetter<TValue>( TValue value );

    /// <summary>
    /// Reads an indexed property of the target type imported into an aspect.
    /// </summary>
    public delegate TValue PropertyGetter<TValue, TIndex>( TIndex index );

    /// <summary>
    /// Writes an indexed property of the target type imported into an aspect.
    /// </summary>
    public delegate void PropertySetter<TValue, TIndex>( TIndex index, TValue value );

    /// <summary>
    /// A property of the target type imported into an aspect by <see cref="ImportMemberAttribute"/>: woven code builds it
    /// from delegates bound to the accessors of the property on the target object. Serializable, as the field that holds
    /// it is serialized with its aspect at build time (when it is still empty).
    /// </summary>
    [Serializable]
    public sealed class Property<TValue>
    {
        public Property( PropertyGetter<TValue> getter, PropertySetter<TValue> setter )
        {
            this.Get = getter;
            this.Set = setter;
        }

        /// <summary>Gets the getter, or <c>null</c> when the property has none.</summary>
        public PropertyGetter<TValue> Get { get; }

        /// <summary>Gets the setter, or <c>null</c> when the property has none.</summary>
        public PropertySetter<TValue> Set { get; }
    }

    /// <summary>
    /// An indexed property of the target type imported into an aspect by <see cref="ImportMemberAttribute"/>.
    /// </summary>
    [Serializable]
    public sealed class Property<TValue, TIndex>
    {
        public Property( PropertyGetter<TValue, TIndex> getter, PropertySetter<TValue, TIndex> setter )
        {
            this.Get = getter;
            this.Set = setter;
        }

        public PropertyGetter<TValue, TIndex> Get { get; }

        public PropertySetter<TValue, TIndex> Set { get; }
    }

    /// <summary>
    /// Adds a handler to, or removes it from, an event of the target type imported into an aspect.
    /// </summary>
    public delegate void EventAccessor<TDelegate>( TDelegate handler );

    /// <summary>
    /// An event of the target type imported into an aspect by <see cref="ImportMemberAttribute"/>: woven code builds it
    /// from delegates bound to the accessors of the event on the target object.
    /// </summary>
    [Serializable]
    public sealed class Event<TDelegate>
    {
        public Event( EventAccessor<TDelegate> adder, EventAccessor<TDelegate> remover )
        {
            this.Add = adder;
            this.Remove = remover;
        }

        /// <summary>Gets the accessor that adds a handler, or <c>null</c> when the event has none visible.</summary>
        public EventAccessor<TDelegate> Add { get; }

        /// <summary>Gets the accessor that removes a handler, or <c>null</c> when the event has none visible.</summary>
        public EventAccessor<TDelegate> Remove { get; }
    }
}
