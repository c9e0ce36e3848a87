using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class ActivityViewModel
    {
        private readonly int depth;

        public ActivityListViewModel ParentList { get; }

        public int Index { get; }

        public int DisplayIndex => this.Index + 1;

        public Brush Color { get; protected set; } = Brushes.Black;

        public unsafe ActivityViewModel( ActivityListViewModel parentList, ref ActivityNode node )
        {
            this.ParentList = parentList;
            this.depth = node.Depth;
            this.ParentNode = node.ParentNode;
            this.Index = node.Index;
            this.Node = node.Node;
            if ( node.ChildrenCount > 0 )
            {
                this.ChildrenCount = node.ChildrenCount;
            }

            switch ( this.Node.Activity->Status )
            {
                case ActivityStatus.Failed:
                case ActivityStatus.Aborted:
                    this.Color = Brushes.Red;
                    break;

                case ActivityStatus.Incomplete:
                    this.Color = Brushes.DarkOrange;
                    break;

                default:
                    this.Color = Brushes.Black;
                    break;
            }
        }

        public ActivityAddress Node { get; }

        public ActivityAddress ParentNode { get; }

        public int? ChildrenCount { get; }

        private unsafe bool ShowAsParallel => this.Node.Activity->ExecutionMode == ActivityExecutionMode.Parallel && this.depth > 0;

        public Visibility ExpanderVisibility => this.ChildrenCount > 0 ? Visibility.Visible : Visibility.Hidden;

        public Thickness IndentMargin => new Thickness( this.depth * 20, 0, 0, 0 );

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

        public int? ThreadId => this.Node.GetThreadId();

        public unsafe ActivityKind ActivityKind => this.Node.Activity->ActivityKind;

        public unsafe ActivityStatus Status => this.Node.Activity->Status;

        public virtual TextBlock Description
        {
            get
            {
                if ( this.ActivityKind == ActivityKind.Root )
                {
                    return this.GetOutcome();
                }
                else
                {
                    return this.GetDescription();
                }
            }
        }

        private unsafe TextBlock GetDescription()
        {
            var description = this.Node.Description ?? this.Node.Activity->ActivityKind.ToString();

            return CreateTextBlock( new Run( description ) );
        }

        protected unsafe TextBlock FormatWaitDependency( RecordAddress<WaitDependencyExtensionRecord> waitDependencyExtensionAddress )
        {
            var result = this.CreateTextBlock();

            result.Inlines.Add( this.ActivityKind switch
            {
                ActivityKind.AwaitTask => "Awaiting for ",
                _ => "Waiting for "
            } );

            var waitDependencyExtension = (WaitDependencyExtensionRecord*) waitDependencyExtensionAddress.Record;
            var waitDependencyAddress = waitDependencyExtensionAddress.Page.GetRecordAddress( waitDependencyExtension->WaitDependency.Rva );

            this.FormatWaitDependency( waitDependencyAddress, result );

            result.Inlines.Add( "." );

            return result;
        }

        protected TextBlock CreateTextBlock( params Inline[] inlines )
        {
            var textBlock = new TextBlock { Foreground = this.Color };
            textBlock.Inlines.AddRange( inlines );
            return textBlock;
        }

        private unsafe void FormatWaitDependency( RecordAddress waitDependencyAddress, TextBlock textBlock )
        {
            if ( waitDependencyAddress.IsNull )
            {
                textBlock.Inlines.Add( "null" );
                return;
            }

            var recordKind = waitDependencyAddress.Header->RecordKind;

            void OnClick( object sender, RoutedEventArgs args )
            {
                this.ParentList.TabFactory.OpenLogicalView( (ActivityAddress) (RecordAddress<ActivityRecord>) waitDependencyAddress );
            }

            switch ( recordKind )
            {
                case RecordKind.Activity:
                    {
                        var activityAddress = (ActivityAddress) waitDependencyAddress;
                        var shortDescription = activityAddress.GetShortDescription();
                        var description = activityAddress.Description;
                        var hyperlink = new Hyperlink( new Run( shortDescription ) );

                        if ( description != shortDescription )
                        {
                            hyperlink.ToolTip = description;
                        }

                        hyperlink.Click += OnClick;
                        textBlock.Inlines.Add( hyperlink );

                        break;
                    }

                case RecordKind.Utf16String:
                    {
                        var text = waitDependencyAddress.Page.ReadString( (RecordReference<Utf16StringRecord>) (RecordAddress<Utf16StringRecord>) waitDependencyAddress );

                        if ( !string.IsNullOrEmpty( text ) )
                        {
                            textBlock.Inlines.Add( new Run( text ) );
                        }

                        break;
                    }

                case RecordKind.WaitAny:
                case RecordKind.WaitAll:
                    {
                        var waitAll = (WaitAllRecord*) waitDependencyAddress.Record;

                        if ( recordKind == RecordKind.WaitAny )
                        {
                            textBlock.Inlines.Add( "any of " );
                        }
                        else
                        {
                            textBlock.Inlines.Add( "all of " );
                        }

                        if ( waitAll->Count > 5 )
                        {
                            var hyperlink = new Hyperlink( new Run( $"{waitAll->Count} tasks" ) );
                            hyperlink.Click += ( sender, args ) => this.OnManyTasksClicked( hyperlink, waitDependencyAddress );

                            textBlock.Inlines.Add( hyperlink );
                        }
                        else
                        {
                            textBlock.Inlines.Add( "{" );
                            var records = (RecordReference*) ( waitAll + 1 );

                            for ( var i = 0; i < waitAll->Count; i++ )
                            {
                                if ( i > 0 )
                                {
                                    textBlock.Inlines.Add( ", " );
                                }

                                this.FormatWaitDependency( waitDependencyAddress.Page.GetRecordAddress( records->Rva ), textBlock );
                                records++;
                            }

                            textBlock.Inlines.Add( "}" );
                        }

                        break;
                    }

                case RecordKind.ActivityCorrelationExtension:
                    var correlation = (ActivityCorrelationExtensionRecord*) waitDependencyAddress.Record;
                    this.FormatWaitDependency( waitDependencyAddress.Page.GetRecordAddress<ActivityRecord>( correlation->Child ), textBlock );

                    break;

                default:
                    textBlock.Inlines.Add( new Run( recordKind.ToString() ) );
                    break;
            }
        }

        private unsafe void OnManyTasksClicked( Hyperlink hyperlink, RecordAddress waitDependencyAddress )
        {
            var contextMenu = new ContextMenu
            {
                Background = Brushes.White,
                IsOpen = true
            };

            var waitAll = (WaitAllRecord*) waitDependencyAddress.Record;
            var records = (RecordReference*) ( waitAll + 1 );

            for ( var i = 0; i < waitAll->Count; i++ )
            {
                var textBlock = this.CreateTextBlock();
                this.FormatWaitDependency( waitDependencyAddress.Page.GetRecordAddress( records->Rva ), textBlock );
                foreach ( var inline in textBlock.Inlines )
                {
                    if ( inline is Hyperlink inlineHyperlink )
                    {
                        inlineHyperlink.Click += ( _, __ ) => { contextMenu.IsOpen = false; };
                    }
                }

                contextMenu.Items.Add( textBlock );
                records++;
            }

            hyperlink.ContextMenu = contextMenu;
        }

        public virtual bool HasOutcome => this.ActivityKind != ActivityKind.Root;

        public virtual TextBlock Outcome =>
            this.ActivityKind == ActivityKind.Root
                ? null
                : this.GetOutcome();

        private unsafe TextBlock GetOutcome()
        {
            if ( this.ShowAsParallel )
            {
                var result = this.CreateTextBlock();

                result.Inlines.Add( "Executing " );
                var hyperlink = new Hyperlink( new Run( "in parallel" ) );
                hyperlink.Click += ( sender, args ) => this.ParentList.TabFactory.OpenLogicalView( this.Node );
                result.Inlines.Add( hyperlink );
                result.Inlines.Add( "." );

                return result;
            }
            else
            {
                var waitDependencyExtension = this.Node.WaitDependencyExtension;

                if ( !waitDependencyExtension.IsNull )
                {
                    return this.FormatWaitDependency( waitDependencyExtension );
                }
                else
                {
                    var text = this.CreateTextBlock();

                    var outcomeText = this.Node.Address.Page.ReadString( this.Node.Activity->Outcome );

                    if ( string.IsNullOrEmpty( outcomeText ) )
                    {
                        outcomeText = this.Node.Activity->Status.ToString();
                    }

                    text.Inlines.Add( new Run( outcomeText ) );

                    var correlationAddress = this.Node.ActivityCorrelationExtension;

                    if ( !correlationAddress.IsNull)
                    {
                        var correlation = (ActivityCorrelationExtensionRecord*) correlationAddress.Record;

                        if ( !correlation->Child.IsNull)
                        {
                            text.Inlines.Add( " See " );
                            var correlatedActivity = (ActivityAddress) this.Node.Page.GetRecordAddress<ActivityRecord>( correlation->Child );
                            var hyperlink = new Hyperlink( new Run( correlatedActivity.Description  ) );
                            hyperlink.Click += ( sender, args ) => this.ParentList.TabFactory.OpenLogicalView(correlatedActivity );
                            text.Inlines.Add( hyperlink );
                            text.Inlines.Add( "." );
                        }
                    }

                    return text;
                }
            }
        }

        public virtual unsafe float? ExecutionTime => this.Node.Activity->ExecutionTime;


        public string FormattedExecutionTime
        {
            get
            {
                var executionTime = this.ExecutionTime;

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

        public unsafe string TypeName => this.Node.Address.Page.ReadString( this.Node.Activity->SourceInfo.TypeName );

        public unsafe string MethodName => this.Node.Address.Page.ReadString( this.Node.Activity->SourceInfo.MethodName );

        public unsafe string SourceUri => this.Node.Address.Page.ReadString( this.Node.Activity->SourceInfo.SourceUri );

        public unsafe short LineNumber => this.Node.Activity->SourceInfo.LineNumber;

        public unsafe short ColumnNumber => this.Node.Activity->SourceInfo.ColumnNumber;

        public long Rva
        {
            get
            {
                return this.Node.Address.Rva;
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

        public unsafe ActivityExecutionMode ExecutionMode => this.Node.Activity->ExecutionMode;
    }
}
