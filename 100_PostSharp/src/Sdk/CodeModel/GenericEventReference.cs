using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A reference to an <see cref="EventDeclaration"/> in context of a particular <see cref="GenericMap"/>,
    /// which allows to get the target event semanitcs as references.
    /// </summary>
    public sealed class GenericEventReference : GenericMemberReference
    {
        /// <summary>
        /// Initializes a new <see cref="GenericEventReference"/>.
        /// </summary>
        /// <param name="event">The event.</param>
        /// <param name="genericMap">The generic map to our basic context.</param>
        public GenericEventReference( EventDeclaration @event, GenericMap genericMap )
            : base( genericMap )
        {
            this.Event = @event;
        }

        /// <summary>
        /// Gets the event.
        /// </summary>
        public EventDeclaration Event { get; private set; }

        /// <summary>
        /// Gets the current member.
        /// </summary>
        public override IMember Member => this.Event;

        /// <summary>
        /// Gets the type of the current member.
        /// </summary>
        public override ITypeSignature MemberType => this.Event.EventType;

        /// <summary>
        /// Gets the declaring type of the current member.
        /// </summary>
        public override TypeDefDeclaration DeclaringType => this.Event.DeclaringType;

        /// <summary>
        /// Gets the type of the event, as seen our basic context.
        /// </summary>
        public ITypeSignature GetEventType( ITypeSignature type )
        {
            return this.GetEventType( type.Module, type.GetGenericContext( GenericContextOptions.None ) );
        }

        /// <summary>
        /// Gets the type of the event, as seen our basic context.
        /// </summary>
        public ITypeSignature GetEventType( ModuleDeclaration module, GenericMap genericMap )
        {

            return this.Event.EventType.TranslateType( module ).MapGenericArguments( this.GenericMap.Apply( genericMap ) );
        }

        /// <summary>
        /// Gets the reference to an event semantics relatively to our basic context.
        /// </summary>
        /// <param name="semantic">The event semantics.</param>
        /// <returns>A target generic method reference, or <b>null</b> if the event does
        /// not have specified semantics.</returns>
        public GenericMethodReference GetSemantic( MethodSemantics semantic )
        {
            MethodSemanticDeclaration semanticMethod = this.Event.Members.GetBySemantic( semantic );

            if ( semanticMethod == null )
            {
                return null;
            }

            return new GenericMethodReference( semanticMethod.Method, this.GenericMap );
        }
    }
}
