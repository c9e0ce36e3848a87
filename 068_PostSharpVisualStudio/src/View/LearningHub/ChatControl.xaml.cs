/*
 * Hosts a tool-window chat panel whose text box doubles as a placeholder prompt and whose messages
 * come from a view model built around an imported chat service. The constructor defers setup to a
 * global initialize action, which imports the service, creates the view model, binds it, and
 * auto-scrolls on new messages. Visibility reports from the tool window may arrive before that
 * setup, so they are recorded in controlVisible and replayed once the service exists. Sending,
 * first focus and closing each switch the text box between its placeholder and active states.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Chat;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.View.LearningHub
{
    [ThreadAffine]
    public partial class ChatControl : UserControl, IDisposable
    {
        [Import]
        [Reference]
        ChatService chatService;

        [Reference]
        ChatViewModel chatViewModel;

        /// <summary>
        /// Set by the first focus so later focus events keep typed text; reset on close so the
        /// placeholder is cleared again next time.
        /// </summary>
        bool chatTextBoxCleared;
        readonly Brush inactiveChatTextBoxForeground;
        readonly string inactiveChatTextBoxText;

        public ChatControl()
        {
            this.InitializeComponent();
            // Captures the XAML-set placeholder colour and text so closing can restore them.
            this.inactiveChatTextBoxForeground = this.chatTextBox.Foreground;
            this.inactiveChatTextBoxText = this.chatTextBox.Text;
            GlobalServiceProvider.AddInitializeAction(this.OnInitialized);
        }

        [Dispatched]
        void OnInitialized(ICompositionService serviceProvider)
        {
            AttributedModelServices.SatisfyImportsOnce(serviceProvider, this);
            this.chatViewModel = new ChatViewModel(this.chatService);
            this.chatViewModel.ChatMessagesDocumentChanged += this.OnNewChatMessage;
            this.DataContext = this.chatViewModel;

            // Starts the service here if OnToolWindowShow(true) ran before chatService was
            // imported.
            if (this.controlVisible)
                this.chatService.StartService();
        }

        [Dispatched]
        private void OnNewChatMessage(object sender, EventArgs e)
        {
            var scrollViewer = FindScrollViewer(this.chatFlowDocumentScrollViewer);
            scrollViewer?.ScrollToBottom();
        }

        private async void ChatTextBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return with non-whitespace text sends; other keys pass through to the text box.
            if (!(e.Key == Key.Return && !string.IsNullOrWhiteSpace(this.chatTextBox.Text)))
                return;
            
            e.Handled = true;
            var chatTextToSend = this.chatTextBox.Text;
            this.chatTextBox.Text = "";
            // Disabled while the message is sent; the finally re-enables it even if the send
            // throws.
            this.chatTextBox.IsEnabled = false;
            try
            {
                this.chatViewModel.OpenChatMessages();
                await this.chatService.StartConversation();
                await this.chatService.Send(chatTextToSend);
            }
            finally
            {
                this.chatTextBox.IsEnabled = true;
            }
        }

        private void ChatTextBox_OnGotFocus(object sender, RoutedEventArgs e)
        {
            if (this.chatTextBoxCleared)
                return;
            this.chatTextBoxCleared = true;
            this.chatTextBox.Text = "";
            // Replaces the placeholder colour with the theme's tool-window text brush.
            this.chatTextBox.Foreground = (Brush) FindResource((object) VsBrushes.ToolWindowTextKey);
            this.chatViewModel.OnTextBoxFocused();
        }

        /// <summary>
        /// Walks the control's template: its first visual child, that child's first child taken as
        /// a Decorator, and the Decorator's child as the ScrollViewer; returns null if the template
        /// has no children yet.
        /// </summary>
        static ScrollViewer FindScrollViewer(FlowDocumentScrollViewer flowDocumentScrollViewer)
        {
            if (VisualTreeHelper.GetChildrenCount(flowDocumentScrollViewer) == 0)
            {
                return null;
            }

            var child = VisualTreeHelper.GetChild(flowDocumentScrollViewer, 0);
            if (child == null)
                return null;
            
            var decorator = VisualTreeHelper.GetChild(child, 0) as Decorator;
            return decorator?.Child as ScrollViewer;
        }

        public UIElement ControlGettingFocusOnClose { get; set; }

        private void CloseHyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            this.chatTextBoxCleared = false;
            this.chatTextBox.Text = this.inactiveChatTextBoxText;
            this.chatTextBox.Foreground = this.inactiveChatTextBoxForeground;
            this.chatService.CloseConversation(true);
            this.chatViewModel.CloseChatMessages();

            if (this.ControlGettingFocusOnClose != null)
                this.ControlGettingFocusOnClose.Focus();

            // Queues another CloseChatMessages to run after work already pending on the
            // dispatcher.
            this.Dispatcher.BeginInvoke(new Action(this.chatViewModel.CloseChatMessages));
        }

        bool controlVisible;

        public void OnToolWindowShow(bool visible)
        {
            this.controlVisible = visible;
            // Before initialization the visibility is only stored; OnInitialized acts on it.
            if (this.chatService == null)
                return;

            if (visible)
            {
               this.chatService.StartService();
            }
            else
            {
               this.chatService.StopService();
            }
        }

        public void Dispose()
        {
            this.chatService.StopService();
        }
    }
}
