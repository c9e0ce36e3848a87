/*
 * Mirrors the chat service's message collection into a WPF FlowDocument, with one block per
 * message, and exposes whether the chat panel and its message list are shown. The constructor
 * subscribes to collection changes and then renders the messages already present. Later additions
 * arrive through OnChatMessagesChanged and go through the same AppendChatMessages path. The
 * chatBoxExpanded flag is set by the open, close and focus methods and drives both visibility
 * properties.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Chat;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    internal class ChatViewModel
    {
        [Reference] ChatService chatService;
        bool chatBoxExpanded;

        [Reference] FlowDocument flowDocument = new FlowDocument{
            Background = Brushes.White,
            FontFamily = new FontFamily( "SegoeUI" ),
            FontSize = 12,
            PagePadding = new Thickness( 0, 5, 0, 5 )
        };

        /// <summary>
        /// Raised once per appended batch, not once per message, and only when the batch was
        /// non-empty.
        /// </summary>
        public event EventHandler ChatMessagesDocumentChanged;

        public FlowDocument ChatMessagesDocument
        {
            get { return this.flowDocument; }
        }

        public ChatViewModel( [Required] ChatService chatService )
        {
            this.chatService = chatService;
            this.chatService.Messages.CollectionChanged += this.OnChatMessagesChanged;
            
            this.AppendChatMessages( this.chatService.Messages );
        }

        private void AppendChatMessages( IEnumerable messages )
        {
            // Tracks whether anything was added, so an empty sequence adds no blocks and raises no
            // event.
            bool hasAppendedMessages = false;
          
            foreach ( ChatMessage message in messages )
            {
                var chatMessageViewModel = new ChatMessageViewModel( message );
                flowDocument.Blocks.Add( chatMessageViewModel.ToBlock() );

                hasAppendedMessages = true;
            }

            if ( hasAppendedMessages && ChatMessagesDocumentChanged != null )
            {
                ChatMessagesDocumentChanged( this, EventArgs.Empty );
            }
        }
            
        public Visibility ChatPanelVisibility
        {
            get
            {
                // Display the chat box either if the service is online or if the chat box is expanded.
                return this.chatService.IsOnline || this.chatBoxExpanded
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Stays collapsed until OpenChatMessages runs or the text box gets focus with messages
        /// present, even while ChatPanelVisibility is Visible because the service is online.
        /// </summary>
        public Visibility ChatMessagesVisibility
        {
            get
            {
                return this.chatBoxExpanded
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
            
        public void CloseChatMessages()
        {
            this.chatBoxExpanded = false;
        }

        public void OpenChatMessages()
        {
            this.chatBoxExpanded = true;
        }

        public void OnTextBoxFocused()
        {
            // With an empty document, focusing the text box leaves the message list collapsed;
            // once one block exists, focus expands it.
            if ( this.flowDocument.Blocks.Count > 0 )
            {
                this.chatBoxExpanded = true;
            }
        }

        /// <summary>
        /// Dispatched runs the handler on the thread that owns this ThreadAffine object and the
        /// FlowDocument, whichever thread raised the collection event.
        /// </summary>
        [Dispatched]
        void OnChatMessagesChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // NewItems is read only when present, so only added messages are handled and the
            // document only grows.
            if ( e.NewItems != null )
            {
                this.AppendChatMessages( e.NewItems );
            }
        }
    }
}
