/*
 * Runs a command-line build that applies PostSharp to one project, then reports the outcome
 * through an exit code. Execute wraps ExecuteImpl. ExecuteImpl first takes a slot on a named
 * semaphore that limits how many runs work at once. It then parses the arguments, including @files
 * that are queued after the command line, and sets up directories, logging, benchmarks and
 * licenses. Finally it invokes a PostSharpObject on the project files. Each message from the run
 * passes through OnMessage, which resolves locations, records the message and compares it with the
 * expectations parsed from /e: arguments. With /u, Execute turns missing or unexpected messages
 * into their own return codes. Afterwards the run may write metrics and license audit lines and
 * may start a "/prepare" UI program, throttled by user settings timestamps.
 */
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Hosting;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;
using PostSharp.Sdk;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PostSharp.Compiler.Hosting
{
    /// <summary>
    /// Abstract host whose subclasses supply all console output: the two abstract PrintMessage
    /// overloads, PrintLogo, PrintUsage and Pause. Deriving from MarshalByRefObject lets an
    /// instance be called from another application domain. Execute is the single entry point and
    /// must be called once per instance, because the expectation and received-message collections
    /// are never cleared.
    /// </summary>
    public abstract class Program : MarshalByRefObject
    {
        /// <summary>
        /// Set by /u. When true, OnMessage raises unexpected warnings and errors to Error, the
        /// finally block of ExecuteImpl reports expectations that were never met, and Execute
        /// remaps the return code from the two flags below.
        /// </summary>
        private bool failOnUnexpectedMessage;

        /// <summary>
        /// Expectations from /e: arguments, keyed by message id without regard to case. One id can
        /// hold several expectations, each with its own file, coordinates or text. Read by
        /// IsExpectedMessage during the run and by the missing-message check after it.
        /// </summary>
        private readonly MultiDictionary<string, ExpectedMessage> expectedMessages =
            new MultiDictionary<string, ExpectedMessage>(4, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every message of a severity other than Debug that reached OnMessage, keyed by id without
        /// regard to case. It holds the original message objects, not the rewritten copies that get
        /// printed. Only MessageReceived reads it, once the project has run.
        /// </summary>
        private readonly MultiDictionary<string, Message> receivedMessages =
            new MultiDictionary<string, Message>(4, StringComparer.OrdinalIgnoreCase);

        private readonly string[] arguments;
        /// <summary>
        /// Set by OnMessage when /u is active and a warning or worse matches no expectation.
        /// Execute turns it into UnexpectedMessages unless an expected message is also missing.
        /// </summary>
        private bool hasUnexpectedMessage;
        /// <summary>
        /// Set after the run when some expectation matched no received message. In Execute it takes
        /// priority over hasUnexpectedMessage.
        /// </summary>
        private bool missesExpectedMessage;
        private bool noColor;
        /// <summary>
        /// Id used when license messages are printed. A /d: argument naming this id sets
        /// isLicenseMessageDisabled instead of being added to the engine's DisabledMessages.
        /// License messages are printed by OnLicenseMessage itself and never go through the
        /// messenger.
        /// </summary>
        private const string LicenseMessageId = "PSLIC";
        /// <summary>
        /// Summed over all messages: OnMessage starts and stops it around each location lookup, so
        /// Elapsed is the total lookup time. ExecuteImpl resets it at the start, and its value is
        /// reported as a metric.
        /// </summary>
        private readonly Stopwatch messageLocationResolvingWatch = new Stopwatch();
        private int messageLocationResolutionAttempts;
        private int messageLocationResolutionSuccesses;
        /// <summary>
        /// Set when the license manager raises LicenseRequired, or by StartPrepareTool when a VSX
        /// prompt is due and no user license exists. While it is true, license messages are held
        /// back whenever the prepare tool could start, and the tool receives the "license"
        /// argument.
        /// </summary>
        private bool isLicenseRequired;
        private bool isLicenseMessageDisabled;
        /// <summary>
        /// Set by /requiresvsix. Without it ShouldAskToInstallVsx always returns false.
        /// </summary>
        private bool isVsxCheckRequired;
        /// <summary>
        /// Version given by /vsixversion:. When present it is preferred over the version stored in
        /// user settings.
        /// </summary>
        private Version? currentVsxVersion;
        /// <summary>
        /// Named cancellation opened by RegisterCancellationEvent for /cancel:. Its handler calls
        /// BuildCancellationManager.Cancel.
        /// </summary>
        private ISystemCancellation cancellation;

        /// <summary>
        /// One source of arguments: the command line or a response file. Name is used only in parse
        /// error messages, to say where the bad argument came from.
        /// </summary>
        private sealed class ArgsSource
        {
            public string Name { get; private set; }

            public string[] Args { get; private set; }

            public ArgsSource(string name, string[] args)
            {
                this.Name = name;
                this.Args = args;
            }
        }

        /// <summary>
        /// Runs once, before the first use of Program, so the formatter is in place before any
        /// instance prints. MessageSource.Formatter is static, so the formatter applies
        /// process-wide and not per instance.
        /// </summary>
        static Program()
        {
            // Install our message formatter in order to get a nice message id.
            MessageSource.Formatter = new Sdk.Extensibility.MessageFormatter();
        }

        /// <summary>
        /// Stores the arguments without parsing them; ExecuteImpl parses them. WorkingDirectory
        /// takes the process's current directory at construction. It is later joined with the input
        /// file and project paths, so a subclass that changes it must do so before calling Execute.
        /// </summary>
        protected Program(string[] arguments)
        {
            this.arguments = arguments;
            this.WorkingDirectory = Environment.CurrentDirectory;
        }

        protected string WorkingDirectory { get; set; }

        /// <summary>
        /// The setter calls OnPropertyChanged before it stores the new value. A handler that reads
        /// NoColor therefore still sees the old value. Setting the current value again raises
        /// nothing.
        /// </summary>
        protected bool NoColor
        {
            get => this.noColor;
            private set
            {
                if (value != this.noColor)
                    this.OnPropertyChanged(nameof(this.NoColor));

                this.noColor = value;
            }
        }

        /// <summary>
        /// Hook for subclasses. It is raised only by the NoColor setter, and only when the value
        /// changes.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) { }

        protected string[] Arguments => this.arguments;

        protected abstract void PrintUsage();

        protected abstract void PrintLogo();

        /// <summary>
        /// Receives each message after OnMessage may have rewritten its severity or text. The path
        /// is relative to the project file when one could be computed; otherwise it is the
        /// message's own file, which may be null.
        /// </summary>
        protected abstract void PrintMessage(Message message, string relativeFilePath);

        protected abstract void Pause();

        /// <summary>
        /// Used for the host's own messages. messageId may be null, and every host message in this
        /// class passes null except license messages, which pass LicenseMessageId.
        /// </summary>
        protected abstract void PrintMessage(SeverityType severity, string messageId, string message);

        /// <summary>
        /// Formats with the invariant culture. Callers must double any brace that should be printed
        /// literally. Example: "{{{0}}}" with "/x" prints "{/x}", which is the pattern the parse
        /// error messages use.
        /// </summary>
        private void PrintMessage(SeverityType severity, string messageId, string message, params object[] args)
        {
            this.PrintMessage(severity, messageId, string.Format(CultureInfo.InvariantCulture, message, args));
        }

        // use this from tasks to access Program
        public static Program? Current { get; private set; }

        /// <summary>
        /// Prints the host version with the exception message, then the full exception text, then
        /// reports the exception. If reporting itself throws, the failure is printed and not
        /// rethrown, so the caller still returns its Exception code.
        /// </summary>
        internal void OnUnhandledException(Exception e)
        {
            this.PrintMessage(SeverityType.Error, null, $"error: Unhandled exception ({ApplicationInfo.HostVersion}): {e.Message} See below for details.");

            this.PrintMessage(SeverityType.Error, null, e.ToString());

            try
            {
                ExceptionPackagerHelper.ReportException(e);
            }
            catch (Exception postEx)
            {
                this.PrintMessage(SeverityType.Error, null, "Error during exception reporting: " + postEx.Message);
            }
        }

        /// <summary>
        /// Returns true when any recorded message with the expectation's id passes Matches. The
        /// lookup ignores case because of the dictionary's comparer. An id never received returns
        /// false at once.
        /// </summary>
        private bool MessageReceived(ExpectedMessage expectation)
        {
            if (!this.receivedMessages.ContainsKey(expectation.Id))
                return false;

            foreach (var receivedMessage in this.receivedMessages[expectation.Id])
            {
                if (expectation.Matches(receivedMessage))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Publishes this instance as Current, then runs ExecuteImpl. An exception escaping
        /// ExecuteImpl, such as a bad /vsixversion: or an uninitialized license manager, is printed
        /// and returns Exception. That path leaves Environment.ExitCode untouched.
        /// </summary>
        public virtual ProgramReturnCode Execute()
        {
            Current = this;
            ProgramReturnCode returnCode;

            try
            {
                returnCode = this.ExecuteImpl();
            }
            catch (Exception ex)
            {
                this.PrintMessage(SeverityType.Error, null, ex.ToString());
                return ProgramReturnCode.Exception;
            }

            // In /u mode the expectations decide the result. A missing expectation overrides any
            // code, then an unexpected message, then an Error becomes Success. Example: /u with
            // /e:PS0001, and PS0001 arrives as an error. The run returns Error, neither flag is
            // set, so the result is Success. InvalidCommandLine and other codes are kept when
            // neither flag is set.
            if (this.failOnUnexpectedMessage)
            {
                if (this.missesExpectedMessage)
                    returnCode = ProgramReturnCode.MissingExpectedMessages;
                else if (this.hasUnexpectedMessage)
                    returnCode = ProgramReturnCode.UnexpectedMessages;
                else if (returnCode == ProgramReturnCode.Error)
                    returnCode = ProgramReturnCode.Success;
            }

            // Also stored as the process exit code, so a host that only looks at the exit code
            // sees the same outcome.
            Environment.ExitCode = (int)returnCode;
            return returnCode;
        }

        /// <summary>
        /// Runs the whole build in a fixed order. It takes a parallelism slot, parses arguments,
        /// registers directories, prints the logo, sets up cancellation, debugger, logging and
        /// benchmarks, and loads licenses. Then it validates project files, decides on metrics and
        /// invokes the project, and afterwards checks expectations, writes benchmark, metric and
        /// audit output, and computes the result. The nested finally blocks remove the event
        /// handlers, start the prepare tool, release the slot and pause, on every exit path after
        /// the semaphore loop.
        /// </summary>
        private ProgramReturnCode ExecuteImpl()
        {
            // Installed before anything is measured, so every benchmark measured later goes to the
            // hosting manager.
            BenchmarkManager.Current = new HostingBenchmarkManager();

            ISystemSemaphoreProvider semaphoreProvider = SystemServiceLocator.GetService<ISystemSemaphoreProvider>();
            // Set by /pause. It is cleared after the pause that follows a successful
            // InvokeProject, so the final finally pauses only when the run left before that point.
            bool pause = false;
            Stopwatch totalWatch = new Stopwatch();

            ISystemSemaphore? maxParallelismSemaphore = null;
            // Guards Release in the final finally, so a semaphore that was opened but never
            // acquired is only disposed, not released.
            bool maxParallelismSemaphoreObtained = false;


            try
            {
                Stopwatch semaphoreWaitStopwatch = new Stopwatch();
                semaphoreWaitStopwatch.Start();

                // Opens or creates the named semaphore whose count is MaxParallelism, then tries
                // for 10 ms. If that fails, it prints a notice, waits without limit and prints how
                // long the wait took. An UnauthorizedAccessException before acquisition is retried
                // after 100 ms while i is below 10. The attempts with i = 0 to 9 are retried, and
                // an eleventh failure propagates to Execute, which returns Exception.
                for (var i = 0; ; ++i)
                {
                    try
                    {
                        maxParallelismSemaphore =
                            semaphoreProvider.Get(MaxParallelismHelper.MaxParallelism, MaxParallelismHelper.MaxParallelism, "PostSharp", out var createdNew);

                        if (maxParallelismSemaphore.WaitOne(10))
                        {
                            maxParallelismSemaphoreObtained = true;
                        }
                        else
                        {
                            this.PrintMessage(SeverityType.ImportantInfo, null, "All CPU cores are busy. Waiting for a CPU core to be available.");
                            maxParallelismSemaphore.WaitOne();
                            semaphoreWaitStopwatch.Stop();
                            maxParallelismSemaphoreObtained = true;
                            this.PrintMessage(SeverityType.ImportantInfo, null, "PostSharp waited {0} ms for a CPU core to be available.", semaphoreWaitStopwatch.ElapsedMilliseconds);
                        }

                        semaphoreWaitStopwatch = null;

                        break;
                    }
                    catch (UnauthorizedAccessException) when (!maxParallelismSemaphoreObtained && i < 10)
                    {
                        // This happen when another process was closed and left something that cannot be closed.
                        Thread.Sleep(100);
                    }
                }

                // Both timers start after the semaphore is acquired, so the "processed in N ms"
                // summary and the TotalTime metric leave out any wait for a core.
                EarlyBenchmark.Program?.Begin();
                totalWatch.Start();

                // Reset the stopwatch that measures the time used to resolve message locations.
                this.messageLocationResolvingWatch.Reset();
                this.messageLocationResolutionAttempts = 0;

                // Analyse command-line arguments.
                var attachDebugger = false;
                // Set by /allowrecovery. It is passed to the invocation parameters, and it enables
                // the catch that turns intermittent failures into IntermittentRuntimeFailure.
                var allowRecovery = false;
                var arguments = this.arguments;
                // The caller must initialize the license manager before Execute. If it has not,
                // this throws out of ExecuteImpl; the semaphore is released on the way out, and
                // Execute returns Exception.
                if (!LocalUserLicenseManager.IsInitialized)
                {
                    throw new InvalidOperationException($"The license manager is not initialized.");
                }

                try
                {
                    // A new messenger is created for each run and published as Messenger.Current,
                    // which the final error count reads. OnMessage is unsubscribed in the finally
                    // that follows the project invocation.
                    var messenger = new PostSharp.Sdk.Extensibility.Messenger();
                    Sdk.Extensibility.Messenger.Current = messenger;

                    messenger.Message += this.OnMessage;

                    // Created before parsing because /d: and /s: add ids to its DisabledMessages
                    // and EscalatedMessages while the arguments are read.
                    var postSharpSettings = new PostSharpObjectSettings(messenger)
                    {
                        SharedLicenseManager = LocalUserLicenseManager.Instance.CurrentSharedManager,
                        ReportExceptions = true
                    };

                    // Properties from /P: and the Input property. Keys ignore case, and a later
                    // /P: for the same name replaces the earlier value.
                    var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Trace categories from /T:. If /B: is given without /bo and without /T:, the
                    // category "benchmark" is added after parsing.
                    var traceCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Benchmark categories from /B:. If /bo is given without /B:, the category
                    // "all" is added after parsing.
                    var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    string? benchmarkOutput = null;
                    string? benchmarkInput = null;
                    string? binaryDirectory = null;
                    string? cacheDirectory = null;
                    string? spoolDirectory = null;
                    string? configDirectory = null;
                    string? userConfigDirectory = null;
                    string? tempDirectory = null;
                    string? logDirectory = null;
                    string? dependencyDirectory = null;

                    // Starts as the number of command-line arguments. Each @file reassigns it to
                    // that file's line count minus one, and after parsing it must be at least 1.
                    // Example: with no arguments it stays 0, so usage and "Not enough arguments."
                    // are printed.
                    int length = arguments.Length;
                    // Add-in names from /A:. AddIfAbsent with the comparer that ignores case drops
                    // repeats such as "X" and "x".
                    var addIns = new Set<string>(4, StringComparer.OrdinalIgnoreCase);
                    // Inputs from /I: and from bare .dll, .exe or .winmdobj arguments. After
                    // parsing at most one is allowed.
                    var inputFiles = new List<string>(4);
                    string? logParameter = null;
                    string? metricFilePath = null;
                    var noLogo = false;
                    string? cancelTokenName = null;
                    string? ctPath = null;
                    // Projects from /X: and from every other bare argument. If none is given,
                    // "default" is used.
                    var projectFiles = new List<string>();

                    // Parse command line arguments.
                    using (var p = EarlyBenchmark.Program?.Measure("ParseCommandLine"))
                    {
                        // A FIFO queue. The command line is processed first, then each @file in
                        // the order it was met. An @file named inside a file is queued behind the
                        // sources already waiting. Example: "@a @b" where a contains "@c" is read
                        // in the order command line, a, b, c.
                        var argsStack = new Queue<ArgsSource>();
                        argsStack.Enqueue(new ArgsSource("command line", arguments));

                        while (argsStack.Count > 0)
                        {
                            // Each source is indexed from 0. Every case advances i by 1 for a flag
                            // or by 2 for an option that takes the next element as its value.
                            var i = 0;
                            var currArgs = argsStack.Dequeue();

                            while (i < currArgs.Args.Length)
                            {
                                // Trimmed and then lower-cased, so the exact options in the switch
                                // match regardless of case. Options with a prefix are handled in
                                // the default branch, which keeps the original case for their
                                // values.
                                var argument = currArgs.Args[i].Trim();

                                switch (argument.ToLowerInvariant())
                                {
                                    // Prints usage and returns Success without reading the
                                    // remaining arguments. The outer finally blocks still run:
                                    // they remove the license handlers, try the prepare tool and
                                    // release the semaphore.
                                    case "/?":
                                        this.PrintUsage();
                                        return ProgramReturnCode.Success;

                                    case "/pause":
                                        pause = true;
                                        i++;
                                        break;

                                    case "/nologo":
                                        noLogo = true;
                                        i++;
                                        break;

                                    case "/nocolor":
                                        this.NoColor = true;
                                        i++;
                                        break;

                                    case "/u":
                                        this.failOnUnexpectedMessage = true;
                                        i++;
                                        break;

                                    case "/attach":
                                        attachDebugger = true;
                                        i++;
                                        break;

                                    // Accepted as a single element and ignored, so parsing resumes
                                    // with the next element.
                                    case "/allowremote":
                                        i++;
                                        break;

                                    case "/allowrecovery":
                                        allowRecovery = true;
                                        i++;
                                        break;

                                    // Accepted as a single element and ignored, like /allowremote.
                                    case "/noavdet":
                                        i++;
                                        break;

                                    case "/requiresvsix":
                                        this.isVsxCheckRequired = true;
                                        i++;

                                        break;

                                    case "/ctdir":
                                        // Like the other value options, this takes the next
                                        // element, trimmed. If no element follows, the value is
                                        // null, and adding 2 ends the loop. Example: args
                                        // ["/ctdir"] gives Length 1, so 1 > 1 is false, ctPath is
                                        // null and i becomes 2.
                                        ctPath = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    // These options consume their value element too, so the value
                                    // is never read as a separate argument.
                                    case "/config":
                                    case "/buildid":
                                    case "/appdomainkey":
                                    case "/path":
                                        i += 2;
                                        break;

                                    case "/bk":
                                        benchmarkInput = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/bo":
                                        benchmarkOutput = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/dbin":
                                        binaryDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/dcch":
                                        cacheDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/dspl":
                                        spoolDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/dcfg":
                                        configDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/ducfg":
                                        userConfigDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/dtmp":
                                        tempDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/dlog":
                                        logDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    case "/ddep":
                                        dependencyDirectory = currArgs.Args.Length > i + 1 ? currArgs.Args[i + 1].Trim() : null;
                                        i += 2;
                                        break;

                                    default:
                                        // The name runs up to the first '=' and the value is the
                                        // rest, with environment variables expanded. Example:
                                        // "/P:A=b=c" gives A = "b=c", and "/P:Out=%TEMP%" stores
                                        // the expanded path. "/P:=x" fails because the name needs
                                        // at least one character. It prints an error and usage and
                                        // returns InvalidCommandLine.
                                        if (argument.StartsWith("/P:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var propertyMatch = Regex.Match(argument, @"/[P|p]\:(?<name>[^=]+)=(?<value>.*)$");

                                            if (!propertyMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            var propertyName = propertyMatch.Groups["name"].Value;
                                            properties[propertyName] = Environment.ExpandEnvironmentVariables(propertyMatch.Groups["value"].Value);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/A:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The text after "/A:" with surrounding double quotes
                                            // removed. Repeats are dropped by AddIfAbsent.
                                            var addInName = argument.Substring(3).Trim('"');
                                            addIns.AddIfAbsent(addInName);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/X:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Added without checks. Existence is checked after
                                            // parsing, together with the bare project arguments.
                                            projectFiles.Add(argument.Substring(3));
                                            i++;
                                        }
                                        else if (argument.StartsWith("/T:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Accepts one word or "*". Example: "/T:Foo.Bar" fails
                                            // because of the dot, and returns InvalidCommandLine.
                                            var categoryMatch = Regex.Match(argument, @"/[T|t]\:(?<category>(\w+|\*))$");

                                            if (!categoryMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            traceCategories.Add(categoryMatch.Groups["category"].Value);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/B:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Unlike /T:, only a single word is accepted here and
                                            // "*" is rejected.
                                            var categoryMatch = Regex.Match(argument, @"/[B|b]\:(?<category>\w+)$");

                                            if (!categoryMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            categories.Add(categoryMatch.Groups["category"].Value);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/e:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The pattern reads an id made of word characters, an
                                            // optional '/' and file fragment without ':', '*',
                                            // '?', quotes, '<', '>', '|', brackets or '/',
                                            // optional bracketed coordinates, and an optional
                                            // "/text" tail. Example:
                                            // "/e:PS0001/Foo.cs[10,5]/must.*" gives id PS0001,
                                            // file Foo.cs, coordinates [10,5] and text "must.*".
                                            // The text is later used as a regular expression.
                                            var statusRegex =
                                                @"/(E|e)\:(?<messageId>\w+)/?(?<file>([^:*?""<>|\[\]/]+)*)?(?<coords>\[((\d+)|(\d+\,\d+)|(\d+)-(\d+)|(\d+\,\d+)-(\d+\,\d+))\])?(/(?<messageText>.+))?$";

                                            var expectedMatch = Regex.Match(argument, statusRegex);

                                            if (!expectedMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            // Coordinates are parsed here, so a number too large
                                            // for int throws out of ExecuteImpl, and Execute
                                            // returns Exception.
                                            var expectation = ExpectedMessage.FromDescription(
                                                expectedMatch.Groups["messageId"].Value,
                                                expectedMatch.Groups["file"].Value, expectedMatch.Groups["coords"].Value,
                                                expectedMatch.Groups["messageText"].Value);

                                            this.expectedMessages.Add(expectation.Id, expectation);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/d:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Only one word is accepted. LicenseMessageId is kept
                                            // apart from DisabledMessages because license messages
                                            // are printed by OnLicenseMessage, which checks
                                            // isLicenseMessageDisabled and not the engine
                                            // settings.
                                            var messageParameterMatch = Regex.Match(argument, @"/[D|d]\:(?<messageId>\w+)$");

                                            if (!messageParameterMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            var messageId = messageParameterMatch.Groups["messageId"].Value;

                                            if (messageId == LicenseMessageId)
                                            {
                                                this.isLicenseMessageDisabled = true;
                                            }
                                            else
                                            {
                                                postSharpSettings.DisabledMessages.AddIfAbsent(messageId);
                                            }

                                            i++;
                                        }
                                        else if (argument.StartsWith("/s:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Accepts an id or "*" and adds it to the ids the
                                            // engine escalates.
                                            var messageParameterMatch = Regex.Match(argument, @"/[S|s]\:(?<messageId>(\w+|\*))$");

                                            if (!messageParameterMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            postSharpSettings.EscalatedMessages.AddIfAbsent(messageParameterMatch.Groups["messageId"].Value);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/l:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The value must not be empty. It is later split on
                                            // ';' and passed to LoadUserLicenses as custom ids.
                                            var logMatch = Regex.Match(argument, @"/[L|l]\:(?<key>.+)$");

                                            if (!logMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            logParameter = logMatch.Groups["key"].Value;
                                            i++;
                                        }
                                        else if (argument.StartsWith("/m:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // A metric file path. When one is set, metrics are
                                            // always collected and flushed to that path, and
                                            // random sampling is skipped.
                                            var logMatch = Regex.Match(argument, @"/[M|m]\:(?<key>.+)$");

                                            if (!logMatch.Success)
                                            {
                                                this.PrintMessage(SeverityType.Error, null, "Cannot parse the argument {{{0}}} at position {{{1}}} from {2}.",
                                                    argument, i, currArgs.Name);
                                                this.PrintUsage();
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            metricFilePath = logMatch.Groups["key"].Value;
                                            i++;
                                        }
                                        else if (argument.StartsWith("/I:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Kept as written. It becomes absolute only once the
                                            // single input is stored as the Input property.
                                            inputFiles.Add(argument.Substring(3));
                                            i++;
                                        }
                                        else if (argument.StartsWith("/cancel:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Name of an existing cancellation object. It is
                                            // opened after parsing by RegisterCancellationEvent.
                                            cancelTokenName = argument.Substring("/cancel:".Length);
                                            i++;
                                        }
                                        else if (argument.StartsWith("/vsixversion:", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // An empty value leaves the version unset. A malformed
                                            // one makes Version.Parse throw, which escapes to
                                            // Execute and returns Exception.
                                            var versionString = argument.Substring("/vsixversion:".Length);

                                            if (!string.IsNullOrEmpty(versionString))
                                            {
                                                this.currentVsxVersion = Version.Parse(versionString);
                                            }

                                            i++;
                                        }
                                        else if (argument.StartsWith("@", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Parse file
                                            var argsFilePath = argument.Substring(1).Trim('\"');
                                            // If reading fails, an error names the file, the
                                            // source that referred to it and the position, and the
                                            // method returns InvalidCommandLine. On success the
                                            // file's lines are queued as a new source and read
                                            // once the current source is finished.
                                            try
                                            {
                                                var argumentsFileArguments = ReadArgsFromFile(argsFilePath);

                                                length = argumentsFileArguments.Length-1;
                                                argsStack.Enqueue(new ArgsSource(argsFilePath, argumentsFileArguments));
                                            }
                                            catch (Exception ex)
                                            {
                                                this.PrintMessage(SeverityType.Error, null,
                                                    @"Error loading arguments from file. File '{0}' given by {1} at position {{{2}}}. {3}",
                                                    argsFilePath, currArgs.Name, i, ex.Message);
                                                return ProgramReturnCode.InvalidCommandLine;
                                            }

                                            i++;
                                        }
                                        else
                                        {
                                            // Bare arguments are sorted by extension, ignoring
                                            // case. Example: "out.DLL" and "app.winmdobj" become
                                            // inputs, while "App.psproj" and any other extension
                                            // become project files.
                                            if (Path.GetExtension(argument).Equals(".dll", StringComparison.OrdinalIgnoreCase))
                                            {
                                                inputFiles.Add(argument);
                                            }
                                            else if (Path.GetExtension(argument).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                                            {
                                                inputFiles.Add(argument);
                                            }
                                            else if(Path.GetExtension(argument).Equals(".winmdobj", StringComparison.OrdinalIgnoreCase))
                                            {
                                                inputFiles.Add(argument);
                                            }
                                            else
                                            {
                                                projectFiles.Add(argument);
                                            }

                                            i++;
                                        }

                                        break;
                                }
                            }
                        }

                        // Applies to the value of length described above, after every queued
                        // source has been read.
                        if (length < 1)
                        {
                            this.PrintUsage();
                            this.PrintMessage(SeverityType.Error, null, "Not enough arguments.");
                            return ProgramReturnCode.InvalidCommandLine;
                        }
                    }

                    // Registers the directory provider in SystemServiceLocator before the logo,
                    // logging, licensing and project steps that follow.
                    this.InitializeCommonDirectories(binaryDirectory, cacheDirectory, spoolDirectory, configDirectory, userConfigDirectory, tempDirectory, logDirectory, dependencyDirectory);

                    if (!noLogo)
                        this.PrintLogo();

                    if (cancelTokenName != null)
                        this.RegisterCancellationEvent(cancelTokenName);

                    if (attachDebugger)
                    {
                        DebuggingService.Launch();
                    }

                    // /bo without any /B: benchmarks "all". /B: without /bo routes results to the
                    // "benchmark" trace category unless /T: already named one. Example: "/B:Load"
                    // alone gives traceCategories {"benchmark"}.
                    if (benchmarkOutput != null)
                    {
                        if (categories.Count == 0)
                            categories.Add("all");
                    }
                    else
                    {
                        if (categories.Count > 0)
                        {
                            if (traceCategories.Count == 0)
                                traceCategories.Add("benchmark");
                        }
                    }

                    BuildTimeLogger.Initialize(traceCategories);
                    BenchmarkManager.Initialize(categories, benchmarkInput);

                    int inputFileCount = inputFiles.Count;

                    // The single input is joined with WorkingDirectory, so a rooted path stays as
                    // it is. Because this runs after parsing, it overrides any /P:Input value.
                    if (inputFileCount == 1)
                    {
                        properties["Input"] = Path.Combine(this.WorkingDirectory, inputFiles[0]);
                    }
                    else if (inputFileCount > 1)
                    {
                        this.PrintMessage(SeverityType.Error, null, "Invalid argument: {{{0}}}. More than one input has been specified.", inputFiles[1]);
                        this.PrintUsage();
                        return ProgramReturnCode.InvalidCommandLine;
                    }

                    // Points the UI program path at a fixed subfolder under the /ctdir directory.
                    if (ctPath != null)
                    {
                        UserSettings.SetPostSharpProgramPaths(new[] { Path.Combine(ctPath, "net472", "UserInterface") });
                    }

                    {
                        // The inner braces limit this measurement to the license setup.
                        using var p = EarlyBenchmark.Program?.Measure("LicenseCheck");

                        // Handlers are attached only when license messages are enabled. The outer
                        // finally removes them under the same condition.
                        if (!UserSettings.LicenseMessagesDisabled)
                        {
                            LocalUserLicenseManager.Instance.LicenseMessageEmitted += this.OnLicenseMessage;
                            LocalUserLicenseManager.Instance.LicenseRequired += this.OnLicenseRequired;
                        }

                        // Without /l: the value passed is null, and "a;b" becomes two ids.
                        string[]? customCiIds = logParameter != null ? logParameter.Split(';') : null;
                        LocalUserLicenseManager.Instance.LoadUserLicenses(customCiIds, LicenseSource.CommandLine, "Command Line", Sdk.Extensibility.Messenger.Current);
                    }

                    try
                    {
                        MetricCollection? metrics = null;
                        double statisticalWeight = 0;

                        // Every entry except "default" is rewritten as an absolute path against
                        // WorkingDirectory. Existence is checked on the part before the last ';'.
                        // Example: "a.psproj;x" checks "a.psproj". The first missing file prints
                        // an error and returns Error.
                        for (var i = 0; i < projectFiles.Count; i++)
                        {
                            string filePath = projectFiles[i];

                            if (filePath != null && !string.Equals(filePath, "default", StringComparison.OrdinalIgnoreCase))
                            {
                                projectFiles[i] = Path.Combine(this.WorkingDirectory, filePath);

                                var semiColon = filePath.LastIndexOf(';');
                                string fileName;

                                if (semiColon < 0)
                                {
                                    fileName = filePath;
                                }
                                else
                                {
                                    fileName = filePath.Substring(0, semiColon);
                                }

                                if (!File.Exists(fileName))
                                {
                                    this.PrintMessage(SeverityType.Error, null,
                                        $"Project file does not exist: \"{fileName}\".");
                                    return ProgramReturnCode.Error;
                                }
                            }
                        }

                        // The "default" entry is used when neither /X: nor a bare project argument
                        // was given.
                        if (projectFiles.Count == 0)
                            projectFiles.Add("default");

                        // /m: always turns on metrics and leaves statisticalWeight at 0.
                        // Otherwise, on Windows with usage reporting on, a run is sampled with
                        // probability 1 / (2 + log10(count)), where count is the value
                        // IncrementBuildCountToday returns. Example: a count of 1 gives weight 2
                        // (50%), 10 gives 3 (about 33%) and 100 gives 4 (25%). The weight is
                        // reported as StatisticalWeight.
                        if (metricFilePath != null)
                        {
                            postSharpSettings.CollectMetrics = true;
                        }
                        else if (UserSettings.IsWindows && UserSettings.UsageReportingAction == ReportingAction.On)
                        {
                            // Make a decision about logging usage report.
                            double count = UserSettings.IncrementBuildCountToday();
                            double randomNumber = new Random().NextDouble();
                            statisticalWeight = 2 + Math.Log10(count);

                            if (randomNumber < 1.0 / statisticalWeight)
                            {
                                postSharpSettings.CollectMetrics = true;
                            }
                        }


                        try
                        {
                            using (var p = EarlyBenchmark.Program?.Measure("ExecuteProject"))
                            {
                                // Collects the parsed project files, add-ins, properties and the
                                // recovery flag into the object that PostSharpObject invokes.
                                ProjectInvocationParameters projectInvocationParameters =
                                    new ProjectInvocationParameters(projectFiles);

                                projectInvocationParameters.AddIns.AddRange(addIns);
                                projectInvocationParameters.Properties.Merge(properties);
                                projectInvocationParameters.AllowIntermittentFailureRecovery = allowRecovery;

                                // Execute the project.
                                var postSharp = PostSharpObject.CreateInstance(postSharpSettings);

                                // The inner finally fetches metrics even when InvokeProject
                                // throws. The outer finally disposes the engine in every case.
                                try
                                {
                                    try
                                    {
                                        postSharp.InvokeProject(new ProjectInvocation(projectInvocationParameters));

                                        // Printed only when the invocation returns normally. The
                                        // counts come from this run's messenger, and the time
                                        // comes from totalWatch.
                                        this.PrintMessage(SeverityType.ImportantInfo, null,
                                            "{3} complete -- {0} errors, {1} warnings, processed in {2} ms",
                                            messenger.ErrorCount,
                                            messenger.WarningCount,
                                            totalWatch.ElapsedMilliseconds,
                                            ApplicationInfo.BannerName);
                                    }
                                    finally
                                    {
                                        if (postSharpSettings.CollectMetrics)
                                            metrics = postSharp.GetMetrics();
                                    }

                                    // Runs a full collection and pending finalizers before this
                                    // pause. Clearing the flag keeps the final finally from
                                    // pausing a second time.
                                    if (pause)
                                    {
                                        pause = false;
                                        GC.Collect();
                                        GC.WaitForPendingFinalizers();
                                        this.Pause();
                                    }
                                }
                                finally
                                {
                                    postSharp?.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            // Runs even when the invocation threw. Each expectation that matches
                            // no received message is printed and sets missesExpectedMessage. The
                            // id "PS0060" is never reported as missing.
                            if (this.failOnUnexpectedMessage)
                            {
                                foreach (var expectedMessageId in this.expectedMessages.Keys)
                                {
                                    foreach (var expectedMessage in this.expectedMessages[expectedMessageId])
                                    {
                                        if (!this.MessageReceived(expectedMessage) &&
                                            expectedMessageId != "PS0060")
                                        {
                                            this.PrintMessage(SeverityType.Error, null,
                                                $"Message {expectedMessageId} was expected but not received.");
                                            this.missesExpectedMessage = true;
                                        }
                                    }
                                }
                            }

                            // Ends the early benchmark, prints the results and removes OnMessage
                            // whatever the outcome, so later messages from this messenger no
                            // longer reach the host.
                            EarlyBenchmark.Program?.End();
                            BenchmarkManager.PrintResults();
                            messenger.Message -= this.OnMessage;
                        }

                        // Written only when the invocation block finished without an exception,
                        // because this line comes after the finally.
                        if (benchmarkOutput != null)
                        {
                            BenchmarkManager.WriteToFile(benchmarkOutput);
                        }

                        // metrics is non-null only when CollectMetrics was on. Host-side figures
                        // are added here: the sampling weight, the device id, the total time and
                        // the location resolution statistics. The flush then uses the /m: path, or
                        // null when none was given.
                        if (metrics != null)
                        {
                            metrics.Add(new MetricDouble("StatisticalWeight", statisticalWeight));
                            metrics.Add(new MetricString("ClientId", UserSettings.DeviceId));
                            metrics.Add(new MetricDouble("TotalTime", totalWatch.ElapsedMilliseconds));
                            metrics.Add(new MetricDouble("MessageLocationResolvingTime", this.messageLocationResolvingWatch.ElapsedMilliseconds));
                            metrics.Add(new MetricInt32("MessageLocationResolutionAttempts", this.messageLocationResolutionAttempts));
                            metrics.Add(new MetricInt32("MessageLocationResolutionSuccesses", this.messageLocationResolutionSuccesses));
                            var reportedLicense = LocalUserLicenseManager.Instance.GetReportedLicense();
                            Metrics.CompilerUsage.ReportedLicensedProduct!.Value = reportedLicense.LicensedProduct;
                            Metrics.CompilerUsage.ReportedLicenseType!.Value = reportedLicense.LicenseType;
                            Sdk.User.Metrics.CompilerUsage.Flush(true, metricFilePath);
                        }

                        // skip if under Unattended MSBuild
                        if (!ProcessUtilities.IsCurrentProcessUnattended)
                        {
                            // check and record that a license was used
                            var auditableLicenses = UserSettings.GetLicensesToReport(LocalUserLicenseManager.Instance.AuditableLicenses);

                            // Licenses pass through GetLicensesToReport first. The audit is
                            // written only when some remain.
                            if (auditableLicenses.Count > 0)
                            {
                                this.WriteLicenseAudit(auditableLicenses, null);
                            }
                        }

                        // Reads the counts from Messenger.Current, which is the messenger created
                        // above. Any error or fatal message makes the result Error.
                        return Sdk.Extensibility.Messenger.Current!.ErrorCount > 0 ||
                               Sdk.Extensibility.Messenger.Current.FatalCount > 0
                            ? ProgramReturnCode.Error
                            : ProgramReturnCode.Success;
                    }
                    catch (Exception e) when (allowRecovery && IntermittentFailureHelper.IsIntermittentFailure(e))
                    {
                        return ProgramReturnCode.IntermittentRuntimeFailure;
                    }
                    catch (MessageException)
                    {
                        return ProgramReturnCode.Error;
                    }
                    catch (Exception e)
                    {
                        this.OnUnhandledException(e);
                        return ProgramReturnCode.Exception;
                    }
                }
                finally
                {
                    // Runs on every exit after the license manager check, including /? and parse
                    // errors. So StartPrepareTool is attempted even when the build never ran.
                    if (!UserSettings.LicenseMessagesDisabled)
                    {
                        LocalUserLicenseManager.Instance.LicenseMessageEmitted -= this.OnLicenseMessage;
                        LocalUserLicenseManager.Instance.LicenseRequired -= this.OnLicenseRequired;
                    }

                    this.StartPrepareTool();
                }
            }
            finally
            {
                // Only an acquired slot is released, and any semaphore that was opened is
                // disposed. The pause runs here only if the pause after a successful invocation
                // did not.
                if (maxParallelismSemaphoreObtained)
                {
                    maxParallelismSemaphore.Release();
                }

                if (maxParallelismSemaphore != null)
                {
                    maxParallelismSemaphore.Dispose();
                }

                if (pause)
                    this.Pause();
            }
        }

        /// <summary>
        /// Opens the named cancellation, which must already exist, and registers a handler that
        /// cancels the build through BuildCancellationManager. The object is kept in the
        /// cancellation field.
        /// </summary>
        private void RegisterCancellationEvent(string? cancelTokenName)
        {
            var provider = SystemServiceLocator.GetService<ISystemCancellationProvider>();
            cancellation = provider.GetExisting(cancelTokenName);
            cancellation.RegisterHandler(() => BuildCancellationManager.Cancel());
        }

        /// <summary>
        /// Fills each missing directory with a subfolder next to the entry assembly: Binary, Cache,
        /// Spool, Config, UserConfig, Temp, Logs and NuGetFallback. Example: with /dcch omitted and
        /// the host in C:\t, Cache becomes C:\t\Cache. One provider instance is registered under
        /// both interfaces.
        /// </summary>
        private void InitializeCommonDirectories(
            string? binaryDirectory, string? cacheDirectory, string? spoolDirectory, string? configDirectory, string? userConfigDirectory, 
            string? tempDirectory, string? logDirectory, string? dependencyDirectory)
        {
            if (binaryDirectory == null || cacheDirectory == null || spoolDirectory == null || configDirectory == null || 
                userConfigDirectory == null || tempDirectory == null || logDirectory == null)
            {
                // Falls back to the calling assembly when GetEntryAssembly returns null. If
                // neither gives a location, the method throws, because there is no base for the
                // defaults.
                var assemblyLocation = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly())?.Location;

                if (assemblyLocation == null)
                {
                    throw new AssertionFailedException("GetEntryAssembly and GetCallingAssembly did not provide suitable default location for PostSharp files.");
                }

                var executableDirectory = Path.GetDirectoryName(assemblyLocation)!;

                if (binaryDirectory == null)
                {
                    binaryDirectory = Path.Combine(executableDirectory, "Binary");
                }

                if (cacheDirectory == null)
                {
                    cacheDirectory = Path.Combine(executableDirectory, "Cache");
                }

                if (spoolDirectory == null)
                {
                    spoolDirectory = Path.Combine(executableDirectory, "Spool");
                }

                if (configDirectory == null)
                {
                    configDirectory = Path.Combine(executableDirectory, "Config");
                }

                if (userConfigDirectory == null)
                {
                    userConfigDirectory = Path.Combine(executableDirectory, "UserConfig");
                }

                if (tempDirectory == null)
                {
                    tempDirectory = Path.Combine(executableDirectory, "Temp");
                }

                if (logDirectory == null)
                {
                    logDirectory = Path.Combine(executableDirectory, "Logs");
                }

                if (dependencyDirectory == null)
                {
                    dependencyDirectory = Path.Combine(executableDirectory, "NuGetFallback");
                }
            }

            var commonDirectoryProvider = new Platform.Neutral.CommonDirectoryProvider(
                binaryDirectory, cacheDirectory, spoolDirectory, configDirectory, userConfigDirectory, tempDirectory, logDirectory, dependencyDirectory);

            SystemServiceLocator.SetService<ICommonDirectoryProvider>(commonDirectoryProvider);
            SystemServiceLocator.SetService<ICommonDirectoryProvider2>(commonDirectoryProvider);
        }

        /// <summary>
        /// Raised by the license manager while this host is subscribed. The flag is never reset
        /// during the run.
        /// </summary>
        private void OnLicenseRequired(object sender, EventArgs e)
        {
            this.isLicenseRequired = true;
        }

        /// <summary>
        /// Returns true only when all of the following hold: /requiresvsix was given, no version is
        /// known from /vsixversion: or user settings, user interaction is allowed, the prompt was
        /// not opted out, the last prompt is more than one hour old, and the last detection is more
        /// than seven days old. Each reason for false is written to the trace.
        /// </summary>
        private bool ShouldAskToInstallVsx(DateTime now)
        {
            if (!this.isVsxCheckRequired)
            {
                CommonTrace.UserSettings?.WriteLine("VSX version check is not required.");
                return false;
            }

            Version? presentVsxVersion;

            if (this.currentVsxVersion != null)
            {
                presentVsxVersion = this.currentVsxVersion;

                CommonTrace.UserSettings?.WriteLine($"Current VSX version: {this.currentVsxVersion}.");
            }
            else
            {
                if (UserSettings.LatestStartedVsxVersion != null)
                {
                    presentVsxVersion = UserSettings.LatestStartedVsxVersion;

                    CommonTrace.UserSettings?.WriteLine(
                        $"Current VSX version not reported. Latest installed VSX version: {UserSettings.LatestStartedVsxVersion}.");
                }
                else
                {
                    presentVsxVersion = null;

                    CommonTrace.UserSettings?.WriteLine(
                        $"No VSX version reported.");
                }
            }

            if (presentVsxVersion == null)
            {
                if (UserSettings.DisableAnyUserInterface)
                {
                    CommonTrace.UserSettings?.WriteLine(
                        $"User will not be prompted to install VSX because user interaction is disabled.");
                    return false;
                }

                if (!UserSettings.InstallVsxAskQuestion)
                {
                    CommonTrace.UserSettings?.WriteLine($"User will not be prompted to install VSX because this prompt has been opted out.");
                    return false;
                }

                // The test uses >=, so a prompt made exactly one hour ago still blocks. A new
                // prompt is allowed only strictly after that hour.
                if (UserSettings.InstallVsxLastQuestion.AddHours(1) >= now)
                {
                    CommonTrace.UserSettings?.WriteLine($"User will not be prompted to install VSX because it's been less than one hour since the last prompt.");
                    return false;
                }

                if (UserSettings.VsxDetectedTime.AddDays(7) >= now)
                {
                    CommonTrace.UserSettings?.WriteLine($"User will not be prompted to install VSX because it's been less than one week since we detected an installed vesion before.");
                    return false;
                }

                return true;
            }
            else
            {
                // Any known version, whether reported or stored, counts as installed, so no prompt
                // is shown.
                CommonTrace.UserSettings?.WriteLine($"The version of (Metalama +) PostSharp Tools for Visual Studio ({presentVsxVersion}) is installed.");
                return false;
            }
        }

        /// <summary>
        /// Runs on Windows only and only when the process is not unattended, and it respects the
        /// throttle in CanStartPrepareTool. It builds a space-separated argument list. Example: a
        /// due VSX prompt and no user license give "/prepare tools license". LastPrepareToolTime is
        /// updated only when the program is actually launched.
        /// </summary>
        private void StartPrepareTool()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;

            if (ProcessUtilities.IsCurrentProcessUnattended)
                return;

            var currentTime = UserSettings.GetCurrentDateTime();

            // Must we start prepare tool?
            if (!CanStartPrepareTool(currentTime))
                return;

            string? arguments = null;

            if (this.ShouldAskToInstallVsx(currentTime))
            {
                // Recorded as soon as the prompt is chosen, which starts the one-hour window
                // checked by ShouldAskToInstallVsx.
                UserSettings.InstallVsxLastQuestion = currentTime;
                arguments = AppendArgument(arguments, "tools");

                if (!this.isLicenseRequired)
                {
                    // A missing user license adds the license request to the tools prompt, even
                    // though LicenseRequired was never raised.
                    if ((LocalUserLicenseManager.Instance.CurrentSharedManager.UserLicenses?.Count ?? 0) == 0)
                    {
                        this.isLicenseRequired = true;
                    }
                }
            }

            if (this.isLicenseRequired)
            {
                arguments = AppendArgument(arguments, "license");
            }


            if (!string.IsNullOrEmpty(arguments))
            {
                UserSettings.LastPrepareToolTime = currentTime;
                UserSettings.StartUiProgram("/prepare " + arguments, false);
            }
        }

        /// <summary>
        /// Blocks when __POSTSHARP_DISABLE_UI parses as true; Boolean.TryParse ignores case. An
        /// unset, false or unparsable value does not block. It also blocks when the last launch is
        /// five minutes old or less. The test is a strict &lt;, so a launch exactly five minutes
        /// ago still blocks. Each call writes trace lines, including each call made through
        /// CanDisplayLicenseMessage.
        /// </summary>
        private static bool CanStartPrepareTool(DateTime currentTime)
        {
            // Check if we are in an unattended environment where UI is forbidden.
            if (Boolean.TryParse(Environment.GetEnvironmentVariable("__POSTSHARP_DISABLE_UI"),
                    out bool isEnvVarDisabled))
            {
                if (isEnvVarDisabled)
                {
                    CommonTrace.UserSettings?.WriteLine($"Unattended mode forced by env var to {isEnvVarDisabled}.");
                    return false;
                }
            }
            

            // No more than one time in 5 minutes.
            if (!(UserSettings.LastPrepareToolTime.AddMinutes(5) < currentTime))
            {
                CommonTrace.UserSettings?.WriteLine("Prepare tool cannot be started. It has been executed already less than 5 minutes ago.");
                return false;
            }

            CommonTrace.UserSettings?.WriteLine("Prepare tool can be started.");
            return true;
        }

        /// <summary>
        /// Joins with a single space. Null or empty input returns the new argument alone. Example:
        /// (null, "tools") gives "tools", then adding "license" gives "tools license".
        /// </summary>
        private static string? AppendArgument(string? arguments, string appendedArgument)
        {
            if (string.IsNullOrEmpty(arguments))
            {
                return appendedArgument;
            }
            else
            {
                return arguments + " " + appendedArgument;
            }
        }

        /// <summary>
        /// Each line is one argument. Spaces and quotes inside a line are not split; the parser
        /// only trims each line.
        /// </summary>
        private static string[] ReadArgsFromFile(string argsFilePath)
        {
            return File.ReadAllLines(argsFilePath);
        }

        /// <summary>
        /// License messages are held back only when a license is required and CanStartPrepareTool
        /// would currently allow a launch. In that case StartPrepareTool passes "license" to the
        /// UI. This rule applies to both console output and UI notifications.
        /// </summary>
        private bool CanDisplayLicenseMessage => !this.isLicenseRequired || !CanStartPrepareTool(UserSettings.GetCurrentDateTime());

        /// <summary>
        /// Prints the message under LicenseMessageId unless /d: named that id. Messages whose
        /// severity is above Warning are not printed, and neither are subscription expiry notices.
        /// Separately, when user interaction is allowed and message.Frequency has passed since the
        /// last notification, the time is recorded and the UI is started with "/notify-license". A
        /// subscription expiry notice adds two extra arguments to that command.
        /// </summary>
        private void OnLicenseMessage(object? sender, LicenseEventArgs licenseEventArgs)
        {
            if (!this.CanDisplayLicenseMessage)
                return;

            LicenseMessage? message = licenseEventArgs.Message;

            if (message == null)
            {
                return;
            }

            if (!this.isLicenseMessageDisabled && message.Severity <= SeverityType.Warning &&
                message.Kind != LicenseMessageKind.SubscriptionExpiring)
            {
                this.PrintMessage(message.Severity, LicenseMessageId, message.Text);
            }

            // A single timestamp is shared by all license notification kinds. Example: with a
            // frequency of one day and the last notification two days ago, the UI is started and
            // the timestamp moves to now.
            if (!UserSettings.DisableAnyUserInterface &&
                UserSettings.LastLicenseExpirationMessageTime + message.Frequency <
                UserSettings.GetCurrentDateTime())
            {
                UserSettings.LastLicenseExpirationMessageTime = UserSettings.GetCurrentDateTime();
                string uiCommandLine;

                if (message.Kind == LicenseMessageKind.SubscriptionExpiring)
                {
                    uiCommandLine = string.Format(CultureInfo.InvariantCulture,
                        "/notify-license \"{0}\" {1} {2}", message, "subscription-expiration",
                        "https://www.vendor.example/links/embedded-HQ-subscription-expiration");
                }

                else
                {
                    uiCommandLine = string.Format(CultureInfo.InvariantCulture,
                        "/notify-license \"{0}\" {1}", message, message.Severity);
                }

                UserSettings.StartUiProgram(uiCommandLine, false);
            }
        }

        /// <summary>
        /// With no file name, it creates the upload directory and tries LicenseAudit-0.log through
        /// LicenseAudit-7.log. Each file is opened with FileShare.None, so a file already held open
        /// elsewhere fails and the next name is tried. The first successful write triggers
        /// UploadMetrics. Every failure, including directory creation and upload, is swallowed.
        /// With a file name, one line per license is appended in UTF-8.
        /// </summary>
        private void WriteLicenseAudit(IList<string> licenses, string? fileName)
        {
            if (fileName == null)
            {
                try
                {
                    Metrics.CreateUploadDirectory();

                    for (var i = 0; i < 8; i++)
                    {
                        try
                        {
                            fileName = Path.Combine(UserSettings.UploadQueueDirectory,
                                $"LicenseAudit-{i}.log");
                            this.WriteLicenseAudit(licenses, fileName);
                        }
                        catch
                        {
                            continue;
                        }

                        Metrics.UploadMetrics();
                        break;
                        // Success: bail out
                    }
                }
                catch
                {
                }
            }
            else
            {
                using Stream stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.None);
                using var writer = new StreamWriter(stream, Encoding.UTF8);

                // Each line holds ';'-separated key=value pairs. Dates use the "d" format with the
                // invariant culture, the two hashes use the "x" specifier, and CEIP is True or
                // False depending on whether usage reporting is on.
                foreach (var license in licenses)
                {
                    // NOTE: Do not change and do not localize - this an protocol with the backend.
                    // Do NOT use the default date formatting as it depends on the thread culture.
                    writer.Write(string.Format(CultureInfo.InvariantCulture,
                        "Date={0:d};Version={1};BuildDate={2:d};License={3};User={4:x};Machine={5:x};CEIP={6}",
                        DateTime.Today, ApplicationInfo.Version, BuildInfo.BuildDate, license,
                        LicenseRegistrationHelper.GetCurrentUserHash(), LicenseRegistrationHelper.GetCurrentMachineHash(), UserSettings.UsageReportingAction == ReportingAction.On));

                    writer.Write(Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Mirrors MessageReceived but checks a single message against the expectations. It returns
        /// false at once when no expectation uses the message's id.
        /// </summary>
        private bool IsExpectedMessage(Message message)
        {
            if (!this.expectedMessages.ContainsKey(message.MessageId))
                return false;

            foreach (var e in this.expectedMessages[message.MessageId])
            {
                if (e.Matches(message))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Handles each message in order. It resolves the location if needed, records messages
        /// other than Debug, rewrites expected messages and, in /u mode, unexpected ones, then
        /// prints with a path relative to the project. The resolved location is written into the
        /// original message, so receivedMessages and the copy both see it.
        /// </summary>
        private void OnMessage(object? sender, MessageEventArgs e)
        {
            Message message = e.Message;

            // If the message has a source code location that is a code element to be found in the
            // target model, try to resolve it to an actual location now, for better performance.
            if (message.Location != null && PostSharpEnvironment.CurrentProject != null &&
                message.Location.CodeElement != null && message.Location.File == null)
            {
                // Tried only for a location that names a code element but has no file while a
                // project is current. A failed lookup is traced and the message keeps its
                // unresolved location. The watch stops in finally, so failed attempts count toward
                // the total time.
                try
                {
                    this.messageLocationResolvingWatch.Start();
                    this.messageLocationResolutionAttempts++;
                    var resolver = PostSharpEnvironment.CurrentProject.GetService<IMessageLocationResolver>();
                    var location = resolver?.GetMessageLocation(message.Location.CodeElement);

                    if (location != null)
                    {
                        this.messageLocationResolutionSuccesses++;
                        message.Location = location;
                    }
                }
                catch (Exception exception)
                {
                    CoreTrace.MessageLocationResolver?.WriteLine(
                        "Failure resolving message location for code object {{{0}}}. Error: {1}",
                        message.Location.CodeElement, exception);
                }
                finally
                {
                    this.messageLocationResolvingWatch.Stop();
                }
            }

            if (e.Message.Severity != SeverityType.Debug)
            {
                this.receivedMessages.Add(message.MessageId, message);
                // Writes a trace line each time Count reaches a multiple of 1000.
                var n = this.receivedMessages.Count;

                if (n % 1000 == 0)
                {
                    HostingTrace.PostSharpObject?.WriteLine("receivedMessages count reached {0}.", n);
                }
            }

            // An expected message is printed as Info with its original severity in the text.
            // Example: an expected error "x" prints as Info "[Expected Error] x". In /u mode, an
            // unmatched Warning or anything above it is reprinted as Error and sets
            // hasUnexpectedMessage. The recorded message keeps its original severity.
            if (this.IsExpectedMessage(message))
            {
                message = new Message(
                    SeverityType.Info,
                    message.MessageId,
                    $"[Expected {e.Message.Severity}] {e.Message.MessageText}",
                    message.HelpLink,
                    message.Source,
                    message.Location.File,
                    message.Location.StartLine,
                    message.Location.StartColumn,
                    message.Location.EndLine,
                    message.Location.EndColumn,
                    message.InnerException);
            }
            else if (this.failOnUnexpectedMessage && e.Message.Severity >= SeverityType.Warning)
            {
                this.hasUnexpectedMessage = true;

                message = new Message(
                    SeverityType.Error,
                    message.MessageId,
                    message.MessageText,
                    message.HelpLink,
                    message.Source,
                    message.Location.File,
                    message.Location.StartLine,
                    message.Location.StartColumn,
                    message.Location.EndLine,
                    message.Location.EndColumn,
                    message.InnerException);
            }

            // Starts as the message's own file and is replaced only when a path relative to the
            // project's MSBuildProjectFullPath can be computed.
            var relativePath = message.Location.File;

            if (PostSharpEnvironment.CurrentProject != null
                && PathHelper.TryGetRelativePath(PostSharpEnvironment.CurrentProject.EvaluateExpression("{$MSBuildProjectFullPath}"), message.Location.File, out var relative))
            {
                relativePath = relative;
            }

            this.PrintMessage(message, relativePath);
        }

        /// <summary>
        /// One expectation parsed from /e:. Every null field is a wildcard, so an expectation with
        /// only an id matches any message with that id.
        /// </summary>
        private class ExpectedMessage : IEquatable<ExpectedMessage>
        {
            public string Id { get; set; }

            public string? File { get; set; }

            public int? StartLine { get; set; }

            public int? StartColumn { get; set; }

            public int? EndLine { get; set; }

            public int? EndColumn { get; set; }

            public string? MessageText { get; set; }

            private ExpectedMessage(string id, string? file = null, int? startLine = null, int? startColumn = null,
                int? endLine = null, int? endColumn = null, string? messageText = null)
            {
                this.Id = id;
                this.File = file;
                this.StartLine = startLine;
                this.StartColumn = startColumn;
                this.EndLine = endLine;
                this.EndColumn = endColumn;
                this.MessageText = messageText;
            }

            public static ExpectedMessage FromDescription(string messageId, string? fileName, string? coords, string? messageText)
            {
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = null;

                if (string.IsNullOrWhiteSpace(coords))
                    coords = null;

                if (string.IsNullOrWhiteSpace(messageText))
                    messageText = null;

                int? startLine = null;
                int? startColumn = null;
                int? endLine = null;
                int? endColumn = null;

                if (coords != null)
                {
                    coords = coords.Trim('[', ']');

                    // coords are range startLine startColumn - endLine endColumn
                    // if single -line is used, then endLine and endCol are not set
                    // when two values are used there is no separator.
                    // thus we can parse '1-1' - that is one-one, ie 'one', 'one' or '1-1,5-5'
                    var lines = coords.Split('-').Select(coord => new { coord, values = coord.Split(',') })
                        .Select(e => new { e, line = int.Parse(e.values[0], CultureInfo.InvariantCulture) })
                        .Select(e => new { e, column = e.e.values.Length <= 1 ? (int?)null : int.Parse(e.e.values[1], CultureInfo.InvariantCulture) })
                        .Select(e => Tuple.Create(e.e.line, e.column)).ToArray();

                    startLine = lines[0].Item1;
                    startColumn = lines[0].Item2;

                    if (lines.Length > 1)
                    {
                        endLine = lines[1].Item1;
                        endColumn = lines[1].Item2;
                    }
                }

                return new ExpectedMessage(messageId, fileName, startLine, startColumn, endLine, endColumn,
                    messageText);
            }

            /// <summary>
            /// Compares the id without regard to case. The file is compared as a suffix of the
            /// message path, ignoring case, so "Foo.cs" also matches "BarFoo.cs". Each coordinate
            /// that was set must be equal. The text is an unanchored regular expression matched
            /// with case, so "must" matches "it must fail".
            /// </summary>
            public bool Matches(Message message)
            {
                if (!string.Equals(message.MessageId, this.Id, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (this.File != null &&
                    (message.Location.File == null || !message.Location.File.EndsWith(this.File, StringComparison.OrdinalIgnoreCase)))
                    return false;

                if (this.StartLine != null && this.StartLine != message.Location.StartLine)
                    return false;

                if (this.StartColumn != null && this.StartColumn != message.Location.StartColumn)
                    return false;

                if (this.EndLine != null && this.EndLine != message.Location.EndLine)
                    return false;

                if (this.EndColumn != null && this.EndColumn != message.Location.EndColumn)
                    return false;

                if (this.MessageText != null && !Regex.IsMatch(message.MessageText, this.MessageText))
                    return false;

                return true;
            }

            /// <summary>
            /// Compares the id, the file and the four coordinates with exact, case-sensitive rules
            /// and ignores MessageText. So two expectations that differ only in text are equal,
            /// while Matches treats them differently.
            /// </summary>
            public bool Equals(ExpectedMessage? other)
            {
                return other is not null
                       && (ReferenceEquals(this, other)
                           || (string.Equals(this.Id, other.Id, StringComparison.Ordinal)
                               && string.Equals(this.File, other.File, StringComparison.Ordinal)
                               && this.StartLine == other.StartLine
                               && this.StartColumn == other.StartColumn
                               && this.EndLine == other.EndLine
                               && this.EndColumn == other.EndColumn));
            }

            public override bool Equals(object? obj)
            {
                return obj is not null
                       && (ReferenceEquals(this, obj)
                           || (obj.GetType() == this.GetType() && this.Equals((ExpectedMessage) obj)));
            }

            /// <summary>
            /// Combines the same six fields that Equals compares, so equal expectations get equal
            /// hashes. The multiply-and-XOR runs unchecked, so overflow wraps around and does not
            /// throw.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = (this.Id != null ? this.Id.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ (this.File != null ? this.File.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ this.StartLine.GetHashCode();
                    hashCode = (hashCode * 397) ^ this.StartColumn.GetHashCode();
                    hashCode = (hashCode * 397) ^ this.EndLine.GetHashCode();
                    hashCode = (hashCode * 397) ^ this.EndColumn.GetHashCode();
                    return hashCode;
                }
            }
        }
    }
}
