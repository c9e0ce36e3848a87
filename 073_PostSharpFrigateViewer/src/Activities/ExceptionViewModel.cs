/*
 * Presents a recorded exception for display. The constructor builds one child view model per inner
 * exception, recursing through the whole inner-exception tree, and one per stack frame. StackTrace
 * turns the raw trace text into WPF text blocks, one per line. Lines that name a source file and
 * line number get a hyperlink that asks the navigation controller to open that source location.
 * The labels and visibility for inner exceptions are computed from how many inner exceptions were
 * built.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class ExceptionViewModel
    {
        private readonly ExceptionModel exception;
        private readonly INavigationController navigationController;

        public List<ExceptionViewModel> InnerExceptions { get; } = new List<ExceptionViewModel>();

        public List<StackFrameViewModel> StackFrames { get; } = new List<StackFrameViewModel>();

        public ExceptionViewModel( INavigationController navigationController, ExceptionModel exception )
        {
            this.exception = exception;
            this.navigationController = navigationController;

            // These loops replace the empty lists set by the property initializers, sized to the
            // model's counts.
            var innerExceptions = exception.InnerExceptions;
            this.InnerExceptions = new List<ExceptionViewModel>( innerExceptions.Count );
            for (int i = 0; i < innerExceptions.Count; i++)
            {
                this.InnerExceptions.Add( new ExceptionViewModel( this.navigationController, innerExceptions[i] ) );
            }

            var stackFrames = exception.StackFrames;
            this.StackFrames = new List<StackFrameViewModel>( stackFrames.Count );
            for (int i = 0; i < stackFrames.Count; i++)
            {
                this.StackFrames.Add( new StackFrameViewModel( stackFrames[i] ) );
            }
        }

        public string ExceptionType => this.exception.ExceptionType.ToString();

        public string Message => this.exception.Message.ToString();

        public string Source => this.exception.Source.ToString();

        static readonly Regex stackFrameRegex = new Regex( @"(?<method>.*)( in (?<file>)\:line (?<line>\d+))?" );

        /// <summary>
        /// A new StackPanel is built on each read, so every binding or call gets fresh controls
        /// with their own Click handlers.
        /// </summary>
        public StackPanel StackTrace
        {
            get
            {
                // Splitting on both '\n' and '\r' leaves an empty part between the two characters
                // of each CRLF pair; the whitespace check below drops those parts.
                var parts = (this.exception.StackTrace.ToString() ?? "").Split(new[]{'\n', '\r'});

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

                            // A line with ":line " but no ')' before the last colon falls through
                            // to the plain gray block below.
                            if (closingParenthesis > 0)
                            {
                                var methodPart = full.Substring(0, closingParenthesis + 1);
                                var filePart = full.Substring(closingParenthesis + 1);

                                if (filePart.StartsWith(" in "))
                                {
                                    // Adding 6 skips the six characters of ":line ", leaving just
                                    // the digits, such as "12".
                                    var lineStr = full.Substring(lastColon + 6);
                                    var lineEnd = filePart.IndexOf(":line ");

                                    if (lineEnd > 0)
                                    {
                                        // Starting at 4 skips " in ", so the file is the text up
                                        // to ":line ", such as "C:\a.cs".
                                        var file = filePart.Substring(4, lineEnd - 4);

                                        if (string.IsNullOrWhiteSpace(file))
                                        {
                                            // With no file name there is nothing to link to, so
                                            // only the method part is shown, in gray.
                                            stackFrameTextBlock = new TextBlock(new Run(methodPart) { Foreground = Brushes.Gray });
                                        }
                                        else
                                        {
                                            stackFrameTextBlock = new TextBlock(new Run(methodPart + " in "));
                                            var stackLink = new Hyperlink(new Run(file + " : line " + lineStr));

                                            // lineStr is parsed only when the link is clicked, not
                                            // while the panel is built.
                                            stackLink.Click += (_, __) => this.navigationController.OpenSourceView(file, int.Parse(lineStr));

                                            stackFrameTextBlock.Inlines.Add(stackLink);
                                        }
                                    }
                                }
                            }
                        }

                        // Any line that did not match the method, " in ", file and ":line " shape
                        // is shown whole, in gray.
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

        public int HResult => this.exception.HResult;

        /// <summary>
        /// The label is singular for one inner exception and plural for two or more.
        /// </summary>
        public string InnerExceptionsLabel => (this.InnerExceptions.Count > 1) ? "Inner Exceptions" : "Inner Exception";

        /// <summary>
        /// Collapsed when no inner exceptions were built, so the section takes no space.
        /// </summary>
        public Visibility InnerExceptionsVisibility => (this.InnerExceptions.Count == 0) ? Visibility.Collapsed : Visibility.Visible;
    }
}
