using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class ExceptionViewModel
    {
        private readonly RecordAddress<ExceptionRecord> exceptionAddress;
        private readonly unsafe ExceptionRecord* exceptionRecord;
        private readonly INavigationController navigationController;

        public List<ExceptionViewModel> InnerExceptions { get; } = new List<ExceptionViewModel>();

        public List<StackFrameViewModel> StackFrames { get; } = new List<StackFrameViewModel>();

        public unsafe ExceptionViewModel( INavigationController navigationController, RecordAddress<ExceptionRecord> exceptionAddress )
        {
            this.exceptionAddress = exceptionAddress;
            this.exceptionRecord = (ExceptionRecord*) exceptionAddress.Record;
            this.navigationController = navigationController;

            this.InnerExceptions = new List<ExceptionViewModel>( (int) this.exceptionRecord->InnerExceptionsCount );
            for (int i = 0; i < this.exceptionRecord->InnerExceptionsCount; i++)
            {
                this.InnerExceptions.Add(
                    new ExceptionViewModel(
                        this.navigationController,
                        exceptionAddress.Page.GetRecordAddress<ExceptionRecord>( ExceptionRecord.GetInnerException( this.exceptionRecord, i ) ) ) );
            }

            this.StackFrames = new List<StackFrameViewModel>( (int) this.exceptionRecord->StackFramesCount );
            for (int i = 0; i < this.exceptionRecord->StackFramesCount; i++)
            {
                this.StackFrames.Add(
                    new StackFrameViewModel(
                        exceptionAddress.Page.GetRecordAddress<StackFrameRecord>( ExceptionRecord.GetStackFrame( this.exceptionRecord, i ) ) ) );
            }
        }

        public unsafe string ExceptionType => this.exceptionAddress.Page.ReadString( this.exceptionRecord->ExceptionType );

        public unsafe string Message => this.exceptionAddress.Page.ReadString( this.exceptionRecord->Message );

        public unsafe string Source => this.exceptionAddress.Page.ReadString( this.exceptionRecord->Source );

        static readonly Regex stackFrameRegex = new Regex( @"(?<method>.*)( in (?<file>)\:line (?<line>\d+))?" );

        public unsafe StackPanel StackTrace
        {
            get
            {
                var parts = this.exceptionAddress.Page.ReadString(this.exceptionRecord->StackTrace).Split(new[]{'\n', '\r'});

                StackPanel stackPanel = new StackPanel();

                foreach (var part in parts)
                {
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        TextBlock stackFrameTextBlock = null;

                        var full = part.TrimEnd();

                        if (full.StartsWith("  "))
                        {
                            full = full.Substring(2); // Remove two spaces at beginning
                        }

                        if (full.Contains(":line "))
                        {
                            var lastColon = full.LastIndexOf(':');
                            var closingParenthesis = full.LastIndexOf(')', lastColon);

                            if (closingParenthesis > 0)
                            {
                                var methodPart = full.Substring(0, closingParenthesis + 1);
                                var filePart = full.Substring(closingParenthesis + 1);

                                if (filePart.StartsWith(" in "))
                                {
                                    var lineStr = full.Substring(lastColon + 6);
                                    var lineEnd = filePart.IndexOf(":line ");

                                    if (lineEnd > 0)
                                    {
                                        var file = filePart.Substring(4, lineEnd - 4);

                                        if (string.IsNullOrWhiteSpace(file))
                                        {
                                            stackFrameTextBlock = new TextBlock(new Run(methodPart) { Foreground = Brushes.Gray });
                                        }
                                        else
                                        {
                                            stackFrameTextBlock = new TextBlock(new Run(methodPart + " in "));
                                            var stackLink = new Hyperlink(new Run(file + " : line " + lineStr));

                                            stackLink.Click += (_, __) => this.navigationController.OpenSourceView(file, int.Parse(lineStr));

                                            stackFrameTextBlock.Inlines.Add(stackLink);
                                        }
                                    }
                                }
                            }
                        }

                        if (stackFrameTextBlock == null)
                        {
                            stackFrameTextBlock = new TextBlock(new Run(full) { Foreground = Brushes.Gray });
                        }

                        stackPanel.Children.Add(stackFrameTextBlock);
                    }
                }

                return stackPanel;
            }
        }

        public unsafe int HResult => this.exceptionRecord->HResult;

        public string InnerExceptionsLabel => (this.InnerExceptions.Count > 1) ? "Inner Exceptions" : "Inner Exception";

        public Visibility InnerExceptionsVisibility => (this.InnerExceptions.Count == 0) ? Visibility.Collapsed : Visibility.Visible;
    }
}
