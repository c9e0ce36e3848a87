#region using

using System;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

#endregion

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// A <see cref="MessageSource"/> implementation specific to SDK object.
    /// </summary>
    public class SdkMessageSource : MessageSource
    {
        /// <summary>
        /// Initializes a new <see cref="SdkMessageSource"/> instance.
        /// </summary>
        /// <param name="source">Name of the message source (used only for tracing purposes).</param>
        /// <param name="messageDispenser">Object to which messages should be sent.</param>
        public SdkMessageSource(string source, IMessageDispenser messageDispenser)
            : base(source, messageDispenser)
        {
        }


        /// <summary>
        /// Writes a message to the current <see cref="IMessageSink"/> with an instance of
        /// <see cref="IMetadataDeclaration"/> as a <c>location</c>.
        /// </summary>
        /// <param name="codeElement">An instance of <see cref="IMetadataDeclaration"/>
        /// that should be telled to the receiver of a new message.</param>
        /// <param name="severity">Severity of the message that should be threated by
        /// the <see cref="IMessageSink"/> receiving it.</param>
        /// <param name="messageId">Message identifier without prefix and without
        /// severity character (for instance <c>PS0001</c>).</param>
        /// <param name="arguments">Arguments of <paramref name="messageId"/> format string.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public void Write( IMetadataDeclaration codeElement, SeverityType severity, string messageId, object[] arguments )
        {
            Write( MessageLocation.Of(codeElement), severity, messageId, null, arguments );
        }


        /// <summary>
        /// Writes a message with an instance of
        /// <see cref="CustomAttributeDeclaration"/> as a <c>location</c>.
        /// </summary>
        /// <param name="codeElement">An instance of <see cref="CustomAttributeDeclaration"/>
        /// that should be telled to the receiver of a new message.</param>
        /// <param name="severity">Severity of the message, that should be threated by
        /// the <see cref="IMessageSink"/> receiving it.</param>
        /// <param name="messageId">Message identifier without prefix and without
        /// severity character (for instance <c>PS0001</c>).</param>
        /// <param name="arguments">Arguments of <paramref name="messageId"/> format string.</param>
        public void Write( CustomAttributeDeclaration codeElement, SeverityType severity, string messageId, object[] arguments )
        {
            Write( MessageLocation.Of( codeElement ), severity, messageId, null, arguments );
        }

        /// <summary>
		/// Writes a message with an instance of
        /// <see cref="IAnnotationInstance"/> as a <c>location</c>.
		/// </summary>
		/// <param name="codeElement">An instance of <see cref="IAnnotationInstance"/>
		/// that should be telled to the receiver of a new message.</param>
		/// <param name="severity">Severity of the message, that should be threated by
		/// the <see cref="IMessageSink"/> receiving it.</param>
		/// <param name="messageId">Message identifier without prefix and without
		/// severity character (for instance <c>PS0001</c>).</param>
		/// <param name="arguments">Arguments of <paramref name="messageId"/> format string.</param>
        public void Write( IAnnotationInstance codeElement, SeverityType severity, string messageId, object[] arguments )
        {
            Write( MessageLocation.Of( codeElement ), severity, messageId, null, arguments );
        }


        /// <summary>
        /// Writes a message with an instance of
        /// <see cref="SymAspectInstance"/> as a <c>location</c>.
        /// </summary>
        /// <param name="codeElement">An instance of <see cref="SymAspectInstance"/>
        /// that should be telled to the receiver of a new message.</param>
        /// <param name="severity">Severity of the message, that should be threated by
        /// the <see cref="IMessageSink"/> receiving it.</param>
        /// <param name="messageId">Message identifier without prefix and without
        /// severity character (for instance <c>PS0001</c>).</param>
        /// <param name="arguments">Arguments of <paramref name="messageId"/> format string.</param>
        public void Write( SymAspectInstance codeElement, SeverityType severity, string messageId, object[] arguments )
        {
            Write( MessageLocation.Of( (codeElement == null) ? null : codeElement.TargetDeclaration ), severity, messageId, null, arguments );
        }
    }
}
