/*
 * Turns one activity node into a row for a WPF list. The constructor copies depth, index, parent
 * and child count from the node passed by reference and picks a text brush from the activity's
 * status. Description and outcome text are built as new TextBlocks on each read. Expansion state
 * is not stored here: IsExpanded, Expand, Collapse and Toggle all go through the owning
 * ActivityListViewModel, which is queried with the activity model. Hyperlinks in the built text
 * switch the parent list's navigation controller to a logical view of the linked activity. The
 * text members are virtual so that derived row types can replace them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class ActivityViewModel
    {
        /// <summary>
        /// Nesting level copied from the node. It sets IndentMargin at 20 units per level and
        /// limits the parallel outcome to rows below the root level.
        /// </summary>
        private readonly int depth;

        public ActivityListViewModel ParentList { get; }

        public int Index { get; }

        /// <summary>
        /// One-based index for display, so Index 0 shows as 1.
        /// </summary>
        public int DisplayIndex => this.Index + 1;

        public int Depth => this.depth;

        /// <summary>
        /// Every TextBlock built through CreateTextBlock uses this brush as its Foreground, so the
        /// constructor sets it before any text is built.
        /// </summary>
        public Brush Color { get; protected set; } = Brushes.Black;

        public ActivityViewModel( ActivityListViewModel parentList, ref ActivityNode node )
        {
            this.ParentList = parentList;
            this.depth = node.Depth;
            this.ParentNode = node.ParentNode;
            this.Index = node.Index;
            this.Node = node.Node;
            // ChildrenCount stays null unless the node reports at least one child. A null count
            // compares false in ExpanderVisibility, so leaf rows get no expander.
            if ( node.ChildrenCount > 0 )
            {
                this.ChildrenCount = node.ChildrenCount;
            }

            // Failed activities are drawn in red, in-progress ones in dark orange, and every other
            // status in black.
            switch ( this.Node.Status )
            {
                case ActivityStatus.Failed:
                    this.Color = Brushes.Red;
                    break;

                case ActivityStatus.InProgress:
                    this.Color = Brushes.DarkOrange;
                    break;

                default:
                    this.Color = Brushes.Black;
                    break;
            }
        }

        public ActivityModel Node { get; }

        public ActivityModel ParentNode { get; }

        public int? ChildrenCount { get; }

        /// <summary>
        /// Only activities below the root (depth greater than 0) get the "Executing in parallel"
        /// outcome. A parallel activity at depth 0 falls through to its normal outcome.
        /// </summary>
        private bool ShowAsParallel => this.Node.ExecutionMode == ActivityExecutionMode.Parallel && this.depth > 0;

        /// <summary>
        /// Hidden rather than Collapsed, so leaf rows keep the expander's space and stay aligned
        /// with their siblings.
        /// </summary>
        public Visibility ExpanderVisibility => this.ChildrenCount > 0 ? Visibility.Visible : Visibility.Hidden;

        /// <summary>
        /// For example, depth 3 gives a left margin of 60.
        /// </summary>
        public Thickness IndentMargin => new Thickness( this.depth * 20, 0, 0, 0 );

        /// <summary>
        /// Both reading and writing go through the parent list. The setter calls Expand or Collapse
        /// only when the value actually changes, so assigning the current value does nothing.
        /// </summary>
        public bool IsExpanded
        {
            get => this.ParentList.IsExpanded( this.Node );
            set
            {
                if ( this.IsExpanded != value )
                {
                    if ( value )
                    {
                        this.ParentList.Expand( this );
                    }
                    else
                    {
                        this.ParentList.Collapse( this );
                    }
                }
            }
        }

        public int? ThreadId => this.Node.ThreadId;

        public ActivityKind ActivityKind => this.Node.ActivityKind;

        public ActivityStatus Status => this.Node.Status;

        public virtual TextBlock Description
        {
            get
            {
                // Thread rows have no outcome column (Outcome returns null and HasOutcome is
                // false), so their outcome text is shown in the description cell instead.
                if ( this.ActivityKind == ActivityKind.Thread )
                {
                    return this.GetOutcome( false );
                }
                else
                {
                    return this.GetDescription();
                }
            }
        }

        private TextBlock GetDescription()
        {
            // The kind name is used only when the description's ToString returns null; an empty
            // description stays empty.
            var description = this.Node.Description.ToString() ?? this.Node.ActivityKind.ToString();

            return CreateTextBlock( new Run( description ) );
        }

        /// <summary>
        /// Builds a full sentence: "Awaiting for ….” for async methods and "Waiting for ….” for any
        /// other kind. The recursive overload fills in the middle.
        /// </summary>
        protected TextBlock FormatWaitDependency( WaitDependencyModel waitDependency )
        {
            var result = this.CreateTextBlock();

            result.Inlines.Add( this.ActivityKind switch
            {
                ActivityKind.AsyncMethod => "Awaiting for ",
                _ => "Waiting for "
            } );

            this.FormatWaitDependency( waitDependency, result );

            result.Inlines.Add( "." );

            return result;
        }

        /// <summary>
        /// A text block for the outcome: wrapped when <paramref name="detailed"/> (the details pane), else on one line.
        /// </summary>
        protected TextBlock CreateTextBlock( bool detailed )
        {
            // Calls the params overload with no inlines, so the block starts empty but already has
            // the row's colour.
            var textBlock = this.CreateTextBlock();
            textBlock.TextWrapping = detailed ? TextWrapping.Wrap : TextWrapping.NoWrap;
            return textBlock;
        }

        protected TextBlock CreateTextBlock( params Inline[] inlines )
        {
            var textBlock = new TextBlock { Foreground = this.Color };
            textBlock.Inlines.AddRange( inlines );
            return textBlock;
        }

        /// <summary>
        /// Recursive. It appends to the given block instead of returning a new one, so nested
        /// groups and followed correlations all end up in a single line of text.
        /// </summary>
        private void FormatWaitDependency( WaitDependencyModel waitDependency, TextBlock textBlock )
        {
            // A null dependency is written out as the literal word "null".
            if ( waitDependency.IsNull )
            {
                textBlock.Inlines.Add( "null" );
                return;
            }

            // The kind of the record at the dependency's address decides which As… view is read
            // below.
            var recordKind = ( (IModel) waitDependency ).Address.RecordKind;

            switch ( recordKind )
            {
                case RecordKind.Activity:
                    {
                        var activity = waitDependency.AsActivity;
                        var shortDescription = activity.GetShortDescription();
                        var description = activity.Description.ToString();
                        var hyperlink = new Hyperlink( new Run( shortDescription ) );

                        // The tooltip is added only when the full description differs from the
                        // link text, so the same text is not shown twice.
                        if ( description != shortDescription )
                        {
                            hyperlink.ToolTip = description;
                        }

                        // Clicking replaces the navigation state with a logical view rooted at the
                        // awaited activity.
                        hyperlink.Click += ( sender, args ) => this.ParentList.NavigationController.CurrentState = NavigationState.CreateLogicalView( activity );
                        textBlock.Inlines.Add( hyperlink );

                        break;
                    }

                case RecordKind.String:
                case RecordKind.Utf16String:
                    {
                        var text = waitDependency.AsString.ToString();

                        // Null or empty strings add nothing, so a string dependency may contribute
                        // no text at all.
                        if ( !string.IsNullOrEmpty( text ) )
                        {
                            textBlock.Inlines.Add( new Run( text ) );
                        }

                        break;
                    }

                case RecordKind.WaitAny:
                case RecordKind.WaitAll:
                    {
                        // WaitAny and WaitAll are both read through AsWaitAll; only the leading
                        // words differ.
                        var waitAll = waitDependency.AsWaitAll.Children;

                        if ( recordKind == RecordKind.WaitAny )
                        {
                            textBlock.Inlines.Add( "any of " );
                        }
                        else
                        {
                            textBlock.Inlines.Add( "all of " );
                        }

                        // Groups of more than five children collapse into one link. For example, 6
                        // children show as "6 tasks", while 5 children are listed inline as "{a,
                        // b, c, d, e}".
                        if ( waitAll.Count > 5 )
                        {
                            var hyperlink = new Hyperlink( new Run( $"{waitAll.Count} tasks" ) );
                            hyperlink.Click += ( sender, args ) => this.OnManyTasksClicked( hyperlink, waitDependency );

                            textBlock.Inlines.Add( hyperlink );
                        }
                        else
                        {
                            textBlock.Inlines.Add( "{" );

                            for ( var i = 0; i < waitAll.Count; i++ )
                            {
                                if ( i > 0 )
                                {
                                    textBlock.Inlines.Add( ", " );
                                }

                                // Each child is formatted recursively, so nested groups appear as
                                // nested braces.
                                this.FormatWaitDependency( waitAll[i], textBlock );
                            }

                            textBlock.Inlines.Add( "}" );
                        }

                        break;
                    }

                case RecordKind.ActivityCorrelation:
                    // A correlation is followed to its child's address, and that record is
                    // formatted in its place.
                    this.FormatWaitDependency( new WaitDependencyModel( ( (IModel) waitDependency.AsActivityCorrelation.Child ).Address ), textBlock );

                    break;

                default:
                    // Any other record kind is shown by its enum name.
                    textBlock.Inlines.Add( new Run( recordKind.ToString() ) );
                    break;
            }
        }

        /// <summary>
        /// Builds a new context menu on each click, with one item per child formatted as in the
        /// inline list. The menu opens immediately and is attached to the clicked link.
        /// </summary>
        private void OnManyTasksClicked( Hyperlink hyperlink, WaitDependencyModel waitDependency )
        {
            var contextMenu = new ContextMenu
            {
                Background = Brushes.White,
                IsOpen = true
            };

            var waitAll = waitDependency.AsWaitAll.Children;

            for ( var i = 0; i < waitAll.Count; i++ )
            {
                var textBlock = this.CreateTextBlock();
                this.FormatWaitDependency( waitAll[i], textBlock );
                // Only top-level inlines are checked. That is enough here, because
                // FormatWaitDependency adds every hyperlink directly to the block's Inlines.
                foreach ( var inline in textBlock.Inlines )
                {
                    if ( inline is Hyperlink inlineHyperlink )
                    {
                        // This handler is attached after the navigation handler that
                        // FormatWaitDependency added, so the link navigates first and then the
                        // menu closes.
                        inlineHyperlink.Click += ( _, __ ) => { contextMenu.IsOpen = false; };
                    }
                }

                contextMenu.Items.Add( textBlock );
            }

            hyperlink.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Matches Outcome, which returns null for thread rows.
        /// </summary>
        public virtual bool HasOutcome => this.ActivityKind != ActivityKind.Thread;

        public virtual TextBlock Outcome =>
            this.ActivityKind == ActivityKind.Thread
                ? null
                : this.GetOutcome( false );

        /// <summary>
        /// Chooses the text in priority order: the parallel link for non-root parallel activities,
        /// then the wait dependency, then the recorded outcome or status, optionally followed by a
        /// correlation link.
        /// </summary>
        protected virtual TextBlock GetOutcome( bool detailed )
        {
            if ( this.ShowAsParallel )
            {
                var result = this.CreateTextBlock();

                result.Inlines.Add( "Executing " );
                var hyperlink = new Hyperlink( new Run( "in parallel" ) );
                hyperlink.Click += ( sender, args ) => this.ParentList.NavigationController.CurrentState = NavigationState.CreateLogicalView( this.Node );
                result.Inlines.Add( hyperlink );
                result.Inlines.Add( "." );

                return result;
            }
            else
            {
                // A pending wait dependency takes priority over any recorded outcome.
                var waitDependencyExtension = this.Node.WaitDependencyExtension;

                if ( !waitDependencyExtension.IsNull )
                {
                    return this.FormatWaitDependency( waitDependencyExtension );
                }
                else
                {
                    var text = this.CreateTextBlock();

                    var outcomeText = this.Node.Outcome.ToString();

                    // A null or empty outcome falls back to the status name, for example "Failed".
                    if ( string.IsNullOrEmpty( outcomeText ) )
                    {
                        outcomeText = this.Node.Status.ToString();
                    }

                    text.Inlines.Add( new Run( outcomeText ) );

                    var correlation = this.Node.ActivityCorrelationExtension;

                    // The link is added only when the correlation exists and has a child. The text
                    // then reads "<outcome> See <child description>."
                    if ( !correlation.IsNull)
                    {
                        if ( !correlation.Child.IsNull)
                        {
                            text.Inlines.Add( " See " );
                            var correlatedActivity = correlation.Child;
                            var hyperlink = new Hyperlink( new Run( correlatedActivity.Description.ToString()  ) );
                            hyperlink.Click += ( sender, args ) => this.ParentList.NavigationController.CurrentState = NavigationState.CreateLogicalView(correlatedActivity );
                            text.Inlines.Add( hyperlink );
                            text.Inlines.Add( "." );
                        }
                    }

                    return text;
                }
            }
        }

        public virtual float? ExecutionTime => this.Node.ExecutionTime;


        /// <summary>
        /// The thresholds treat ExecutionTime as milliseconds. Examples: 0.00005 gives "50.00 ns",
        /// 0.0025 gives "2.50 µs", 12.3 gives "12.30 ms", and 1500 gives "1.50 s".
        /// </summary>
        public string FormattedExecutionTime
        {
            get
            {
                var executionTime = this.ExecutionTime;

                // Missing values, and values below 1E-05 ms (10 ns), return null, so no time is
                // displayed.
                if ( !executionTime.HasValue || executionTime.Value < 1E-05 )
                {
                    return null;
                }
                else if ( executionTime.Value < 1E-3 )
                {
                    return $"{executionTime.Value * 1E6:0.00} ns";
                }
                else if ( executionTime.Value < 1f )
                {
                    return $"{executionTime.Value * 1E3:0.00} µs";
                }
                else if ( executionTime.Value < 1000f )
                {
                    return $"{executionTime.Value:0.00} ms";
                }
                else
                {
                    return $"{executionTime.Value / 1E3:0.00} s";                }
            }
        }

        public string TypeName => this.Node.TypeName.ToString();

        public string MethodName => this.Node.MethodName.ToString();

        public string SourceUri => this.Node.SourceInfo.SourceUri.ToString();

        public short LineNumber => this.Node.SourceInfo.LineNumber;

        public short ColumnNumber => this.Node.SourceInfo.ColumnNumber;

        public long Rva
        {
            get
            {
                return this.Node.Id;
            }
        }

        public void Expand()
        {
            this.ParentList.Expand( this );
        }

        public void Collapse()
        {
            this.ParentList.Collapse( this );
        }

        /// <summary>
        /// Decides the direction from the parent list's current state for this activity.
        /// </summary>
        public void Toggle()
        {
            if ( this.IsExpanded )
            {
                this.Collapse();
            }
            else
            {
                this.Expand();
            }
        }

        public ActivityExecutionMode ExecutionMode => this.Node.ExecutionMode;
    }
}
