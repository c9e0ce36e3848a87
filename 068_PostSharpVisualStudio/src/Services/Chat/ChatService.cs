/*
 * Runs a chat client for an online support service that is used only under an evaluation licence.
 * StartService checks the licence, then queries the service's HTTP status endpoint and re-checks
 * it every five minutes on a timer; a Forbidden answer or any failure ends polling.
 * StartConversation opens a SignalR connection, and incoming data and connection state changes are
 * turned into ChatMessage entries in Messages. Send posts JSON text and records it as sent or
 * failed. CloseConversation detaches the connection and stops and disposes it on a background
 * task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;

namespace PostSharp.VisualStudio.Services.Chat
{
    [Export(typeof(ChatService))]
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    internal class ChatService
    {
        /// <summary>
        /// Trailing slashes are trimmed so that appending "/status" or "/chat" never yields a
        /// double slash.
        /// </summary>
        private readonly string baseUri;
        [Reference]
        private Connection connection;
        [Reference]
        private readonly ILicensingService licensingService;
        [Reference]
        private readonly HttpClient httpClient = new HttpClient();
        [Child]
        private AdvisableCollection<ChatMessage> messages = new AdvisableCollection<ChatMessage>();
        /// <summary>
        /// Decides whether a transition to Disconnected adds a message; CloseConversation(false)
        /// suppresses it and StartConversation sets it back to true.
        /// </summary>
        private bool displayDisconnectedMessage = true;
        [Reference]
        private Timer timer;
        /// <summary>
        /// Starts as Default; once Forbidden, StartService returns early on every later call.
        /// </summary>
        private ChatServiceStatus serviceStatus;
        private bool started;
        /// <summary>
        /// A 0/1 flag used with Interlocked.CompareExchange, so only one timer tick at a time runs
        /// the stop-or-re-enable step.
        /// </summary>
        private volatile int onTimerTickGuard;

        [ImportingConstructor]
        public ChatService(ILicensingService licensingService, IOptionsService optionsService)
        {
            this.licensingService = licensingService;
            this.baseUri = optionsService.LearningHubOptions.ChatServiceUrl.TrimEnd('/');
        }

        public AdvisableCollection<ChatMessage> Messages
        {
            get { return this.messages; }
        }

        public bool IsOnline
        {
            get { return this.started && this.serviceStatus == ChatServiceStatus.Online; }
        }

        /// <summary>
        /// Callers cannot await this async void method; started is set before the first await, so a
        /// second call returns at once even while a status request is pending.
        /// </summary>
        public async void StartService()
        {
            if (this.started)
                return;

            this.started = true;

            if (this.serviceStatus == ChatServiceStatus.Forbidden)
                return;

            // Any non-evaluation licence marks the service Forbidden without making an HTTP
            // request.
            if (!this.licensingService.IsEvaluation)
            {
                // Licensed version
                this.serviceStatus = ChatServiceStatus.Forbidden;
                return;
            }

            this.serviceStatus = await this.GetServiceStatus();

            // The null check keeps a restart from creating a second timer.
            if (this.serviceStatus != ChatServiceStatus.Forbidden && this.timer == null)
            {
                this.timer = new Timer();
                // Five minutes is 300000 milliseconds.
                this.timer.Interval = TimeSpan.FromMinutes(5).TotalMilliseconds;
                this.timer.Enabled = true;
                this.timer.Elapsed += this.OnTimerTick;
                this.timer.Start();
            }
        }

        public void StopService()
        {
            this.started = false;
            // A cancelled in-flight status request surfaces in GetServiceStatus as an exception
            // and yields Forbidden.
            this.httpClient.CancelPendingRequests();
            this.CloseConversation(false);
            this.DisposeTimer();
        }

        private void DisposeTimer()
        {
            if (this.timer != null)
            {
                this.timer.Dispose();
                this.timer = null;
            }
        }

        private async void OnTimerTick(object state, ElapsedEventArgs elapsedEventArgs)
        {
            // Disabling the timer while the request runs keeps ticks from piling up behind a slow
            // response.
            this.timer.Enabled = false;
            this.serviceStatus = await this.GetServiceStatus();
            // If another tick holds the guard, this tick skips the follow-up step.
            if (System.Threading.Interlocked.CompareExchange(ref this.onTimerTickGuard, 1, 0) == 0)
            {
                try
                {
                    // Forbidden stops the whole service, including any conversation. Otherwise
                    // polling resumes only if the timer was not disposed in the meantime.
                    if (this.serviceStatus == ChatServiceStatus.Forbidden)
                        this.StopService();
                    else if (this.timer != null)
                        this.timer.Enabled = true;
                }
                finally
                {
                    this.onTimerTickGuard = 0;
                }
            }
        }

        private async Task<ChatServiceStatus> GetServiceStatus()
        {
            try
            {
                // The body is parsed case-insensitively as an enum name, so "online" becomes
                // Online.
                var text = await this.httpClient.GetStringAsync(this.baseUri + "/status");
                ChatServiceStatus status;
                // An empty body, an unparsable body or an explicit Forbidden all fall through to
                // the Forbidden result below.
                if (!string.IsNullOrEmpty(text) && Enum.TryParse(text, true, out status) && status != ChatServiceStatus.Forbidden)
                {
                    return status;
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.ToString());
            }

            // Every path that does not succeed disposes the timer, which ends polling.
            this.DisposeTimer();
            return ChatServiceStatus.Forbidden;
        }

        public async Task<bool> StartConversation()
        {
            // Reset so that an unexpected drop of this conversation is reported to the user.
            this.displayDisconnectedMessage = true;

            if (this.connection == null)
            {
                // The dictionary is sent as the connection's query string and identifies this
                // client.
                this.connection = new Connection(this.baseUri + "/chat",
                    new Dictionary<string, string>
                    {
                        {"clientid", UserSettings.ClientId}                        
                    });
                this.connection.Received += this.OnDataReceived;
                this.connection.Error += this.OnError;
                this.connection.StateChanged += this.OnStateChanged;
            }

            // An already connected connection is reused without calling Start again.
            if (this.connection.State == ConnectionState.Connected)
                return true;

            try
            {
                // A failed start only returns false; the user-visible explanation comes from
                // OnStateChanged.
                await this.connection.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns connection transitions into chat entries; a transition to Connected adds nothing.
        /// </summary>
        private void OnStateChanged(StateChange obj)
        {
            switch (obj.NewState)
            {
                case ConnectionState.Connecting:
                    this.messages.Add(new ChatMessage(message: "Connecting to the online support service. It may take a few seconds.", category: ChatMessageCategory.System));
                    break;

                case ConnectionState.Reconnecting:
                    this.messages.Add(new ChatMessage("The connection to the online support service has been lost. Trying to reconnect.",
                        ChatMessageCategory.Error));
                    break;

                case ConnectionState.Disconnected:
                    if (this.displayDisconnectedMessage)
                    {
                        // Distinguishes losing an established connection from a connection attempt
                        // that never succeeded.
                        if (obj.OldState == ConnectionState.Connected)
                            this.messages.Add(new ChatMessage("Disconnected from the online support service. Write a new message to retry to connect.", ChatMessageCategory.System));
                        else
                            this.messages.Add(new ChatMessage("Could not connect to the online support service. Write a new message to retry to connect.", ChatMessageCategory.Error));
                    }
                    break;
            }
        }

        private void OnError(Exception obj)
        {
        }

        private void OnDataReceived(string text)
        {
            // FromJson returns null for malformed payloads, so those are silently dropped.
            var message = TransportMessage.FromJson(text);
            if (message != null)
            {
                // Categories match exactly and case-sensitively; any other category, or none, is
                // shown as an ordinary received message.
                switch (message.Category)
                {
                    case "Undeliverable":
                        this.messages.Add(new ChatMessage(message.Text, ChatMessageCategory.FailedToSend, message.Sender));
                        break;

                    case "System":
                        this.messages.Add(new ChatMessage(message.Text, ChatMessageCategory.System, message.Sender));
                        break;

                    case "CloseConversation":
                        this.messages.Add(new ChatMessage(message.Text, ChatMessageCategory.Error, message.Sender));
                        // The server's own text explains the closure, so the generic disconnect
                        // message is suppressed.
                        this.CloseConversation(false);
                        break;

                    default:
                        this.messages.Add(new ChatMessage(message.Text, ChatMessageCategory.Received, message.Sender));
                        break;
                }
            }
        }

        public async Task<bool> Send(string text)
        {
            // Sending requires a connected connection. Otherwise, or if sending throws, the text
            // is recorded as FailedToSend and false is returned.
            if ( this.connection != null && this.connection.State == ConnectionState.Connected)
            {
                try
                {
                    // Only Text is set; Sender and Category are serialized with their default
                    // values.
                    TransportMessage transportMessage = new TransportMessage();
                    transportMessage.Text = text;

                    var json = transportMessage.ToJson();

                    await this.connection.Send(json);
                    // The message is recorded as Sent only after the connection's Send has
                    // completed.
                    this.messages.Add(new ChatMessage(text, ChatMessageCategory.Sent));
                    return true;
                }
                catch
                {
                }
            }

            this.messages.Add(new ChatMessage(text, ChatMessageCategory.FailedToSend));
            return false;
        }

        public void CloseConversation(bool displayDisconnectedMessage = true)
        {
            // The flag is read by OnStateChanged when the stopped connection reports Disconnected.
            this.displayDisconnectedMessage = displayDisconnectedMessage;

            if (this.connection != null)
            {
                // StateChanged stays attached, so the Disconnected transition caused by Stop still
                // reaches OnStateChanged.
                this.connection.Error -= this.OnError;
                this.connection.Received -= this.OnDataReceived;

                // The connection is captured in a local because the field is cleared immediately
                // below, and the background task must stop this connection, not a later one.
                var myConnection = this.connection;
                Task.Run(() =>
                {
                    myConnection.Stop();
                    myConnection.Dispose();
                });
                this.connection = null;
            }
        }

        /// <summary>
        /// Default is the state before any status check; Forbidden disables the service.
        /// </summary>
        private enum ChatServiceStatus
        {
            Default,
            Online,
            Offline,
            Forbidden
        }

        [JsonObject]
        [Freezable]
        private class TransportMessage
        {
            public string Sender { get; set; }

            public string Text { get; set; }

            public string Category { get; set; }

            /// <summary>
            /// The result is frozen after deserialization; any exception, including a payload that
            /// deserializes to null, gives null.
            /// </summary>
            public static TransportMessage FromJson(string text)
            {
                try
                {
                    var serializer = new JsonSerializer();
                    var message = serializer.Deserialize<TransportMessage>(new JsonTextReader(new StringReader(text)));
                    ((IFreezable)message).Freeze();
                    return message;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// All three properties are written with default serializer settings.
            /// </summary>
            public string ToJson()
            {
                var writer = new StringWriter();
                var serializer = new JsonSerializer();
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
