/*
 * Builds the WPF content of a Quick Info tooltip that describes how aspects enhance a code element
 * and how many lines of code they save. GetQuickInfoContentAsync first adds a root group with the
 * logo, then calls AddDeclarationText, which walks the element and its children recursively. For
 * each element it adds a heading group per run of join points, a line per aspect target not
 * already shown, and a line per distinct annotation description. Each of these adds its saved-line
 * count to a counter passed by ref, and the title is built from that counter last but placed in
 * the first group. Hyperlinks route clicks to OnNavigate, which dismisses the session before
 * navigating, and colours come from the current Visual Studio theme through shell2.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;
using Path = System.IO.Path;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using FontFamily = System.Windows.Media.FontFamily;
using TextSelection = EnvDTE.TextSelection;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Services.QuickInfo
{
    [Immutable]
    internal partial class QuickInfoContentProvider : AsyncInitializedObject, IQuickInfoContentProvider
    {
#pragma warning disable CS0169, CS0649
        /// <summary>
        /// The methods below call these services without null checks: the go-to-declaration service
        /// for navigation and availability, the language service for adapters, the editor options
        /// for the saved-lines switch, shell2 for theme colours and dte for opening files.
        /// </summary>
        [Reference]
        private IGoToDeclarationService codeLocationService;
        [Reference]
        private ILanguageService languageService;
        [Reference]
        private IEditorOptions editorOptions;
        [Reference]
        private IVsUIShell2 shell2;
        [Reference]
        private DTE dte;
#pragma warning restore CS0169, CS0649

        /// <summary>
        /// Body text size; the title uses 14 instead.
        /// </summary>
        private const double fontSize = 11;
        private const int level2Margin = 22;
        private const int level3Margin = 27;

        /// <summary>
        /// A comma-separated WPF font family, so the second name serves as the fallback when glyphs
        /// are missing from the first.
        /// </summary>
        private static readonly FontFamily fontFamily = new FontFamily( "Segoe UI, MS UI Gothic" );
        /// <summary>
        /// Used with TrimEnd to strip trailing periods from descriptions, so that exactly one "."
        /// can be appended after the optional saved-lines note.
        /// </summary>
        private static readonly char[] trimDot = { '.' };

        /// <summary>
        /// Builds everything synchronously and returns an already-completed task. Cancellation is
        /// checked only inside the aspect loops, and because this method is not async,
        /// OperationCanceledException is thrown directly to the caller rather than stored in a
        /// faulted task.
        /// </summary>
        public Task<IList<object>> GetQuickInfoContentAsync( [ Required ] EnhancedCodeElement enhancedCodeElement, [ Required ] Action dismissSessionAction,
                                                        bool addLogo, CancellationToken cancellationToken )
        {
            // Read once for the two summary checks here; AppendLinesOfCodeAvoided reads the option
            // again on each call.
            var showLinesOfCodeSaved = this.editorOptions.ShowLinesOfCodeSaved;
            var languageAdapter = this.languageService.GetLanguageAdapter( enhancedCodeElement.Declaration );

            var items = new List<object>();

            // Without an adapter the list is returned empty, with not even a title.
            if ( languageAdapter == null )
            {
                TraceUtility.TraceWarning( "Cannot get language adapter for {0}.", enhancedCodeElement.Declaration );
                return Task.FromResult<IList<object>>( items );
            }

            // Created before any other group so that the title, which is computed only at the end,
            // still appears first. The list is empty at this point, so this group gets no top
            // margin.
            var rootList = AddGroup( items, true );

            // Adapts the two-argument OnNavigate to the single-location callback the hyperlinks
            // use, capturing the dismiss action.
            void OnNavigate( ICodeLocation location )
            {
                this.OnNavigate( location, dismissSessionAction );
            }

            // A single accumulator threaded by ref through every Add* call, including the
            // recursion into child elements.
            int totalLinesOfCodeAvoided = 0;

            this.AddDeclarationText( items, enhancedCodeElement, enhancedCodeElement.DisplayName, languageAdapter, OnNavigate, addLogo, ref totalLinesOfCodeAvoided, cancellationToken );


            // Types and properties have line-of-code-avoided counter.
            if ( enhancedCodeElement.Declaration.Kind == DeclarationKind.Type || enhancedCodeElement.Declaration.Kind == DeclarationKind.Property )
            {
                // The declaration's own total minus what the rendered lines added up to. For
                // example, a total of 40 with 15 counted from shown items gives "25 more lines of
                // code saved on members."
                var children = enhancedCodeElement.Declaration.TotalLinesOfCodeAvoided - totalLinesOfCodeAvoided;
                if ( children > 0 & showLinesOfCodeSaved )
                {
                    var block = new TextBlock( new Run( $"{children} more lines of code saved on members." ) )
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(22, 5, 0, 0),
                        TextWrapping = TextWrapping.WrapWithOverflow,
                        FontFamily = fontFamily,
                        FontSize = fontSize,
                        Foreground = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_TEXT )
                    };
                    AddGroup( items, false ).Add( block );
                }

                // For types and properties, the title reports the declaration's full total (40 in
                // the example), not only the sum of the lines shown.
                totalLinesOfCodeAvoided = enhancedCodeElement.Declaration.TotalLinesOfCodeAvoided;
            }

            string title;
            if ( totalLinesOfCodeAvoided > 0 & showLinesOfCodeSaved)
            {
                title = $"You saved {totalLinesOfCodeAvoided} lines of code on this {GetDeclarationName(enhancedCodeElement.Declaration)} thanks to PostSharp:";
            }
            else
            {
                title = $"PostSharp enhances this {GetDeclarationName( enhancedCodeElement.Declaration )}:";
            }

            // Added to the first group's inner panel, so the title sits beside the logo and above
            // every group appended later.
            rootList.Add( new TextBlock( new Run( title ) )
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness( 0, 5, 0, 0 ),
                TextWrapping = TextWrapping.WrapWithOverflow,
                FontFamily = fontFamily,
                FontSize = 14,
                Foreground = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_TEXT ),
            } );

            // An empty border whose 20-unit bottom margin leaves space under the last group.
            items.Add( new Border { Margin = new Thickness( 0, 0, 0, 20 ) } );

            return Task.FromResult<IList<object>>( items );
        }


        /// <summary>
        /// GetVSSysColorEx yields a Win32 COLORREF; ColorTranslator.FromWin32 turns it into an
        /// opaque colour with alpha 255. The opacity then scales alpha, so 0.5 gives (byte)127.5 =
        /// 127.
        /// </summary>
        private Brush GetThemedBrush( __VSSYSCOLOREX colorComponent, double opacity = 1.0 )
        {
            this.shell2.GetVSSysColorEx( (int)colorComponent, out var value );
            var color = ColorTranslator.FromWin32( (int)value );
            return new SolidColorBrush( System.Windows.Media.Color.FromArgb( (byte)(opacity * color.A), color.R, color.G, color.B ) );
        }


        /// <summary>
        /// Runs as async void from a hyperlink click, so every exception is caught here and passed
        /// to ExceptionHandler instead of escaping to the UI. The Quick Info session is dismissed
        /// before navigating.
        /// </summary>
        private async void OnNavigate( ICodeLocation location, Action dismissSessionAction )
        {
            try
            {
                dismissSessionAction?.Invoke();

                if ( location is DeclarationInfo declaration )
                {
                    MetricsUtilities.ReportFeatureUsage( "QuickInfo.GoToDeclaration" );
                    await this.codeLocationService.GoToDeclarationAsync( declaration, CancellationToken.None );
                }
                else
                {
                    // Any location that is not a DeclarationInfo is assumed to be a FileLocation;
                    // any other type fails this cast and lands in the catch block.
                    var fileLocation = (FileLocation)location;

                    // Opens the file with the "Auto" view kind and not read-only, activates it,
                    // then moves the caret to the stored line and column.
                    var document = this.dte.Documents.Open( fileLocation.File, "Auto",  false );
                    document.Activate();
                    ((TextSelection)document.Selection).MoveTo( fileLocation.Line, fileLocation.Column, false );
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.OnException( ex );
            }
        }

        /// <summary>
        /// Appends a new container to roots and returns the children of its inner stack panel, so
        /// callers can fill the group after it is already in place. With the logo, a DockPanel
        /// holds the icon docked left and the stack panel filling the rest, and the top margin
        /// applies only when roots already has items. Without the logo, the stack panel itself
        /// always gets a 5-unit top margin.
        /// </summary>
        private static UIElementCollection AddGroup( IList roots, bool addLogo )
        {
            var stackPanel = new StackPanel();
            var margin = new Thickness( 0, 5, 0, 0 );

            if ( addLogo )
            {
                var panel = new DockPanel();

                if ( roots.Count > 0 )
                {
                    panel.Margin = margin;
                }

                var image = new System.Windows.Controls.Image
                {
                    Source = ((System.Windows.Controls.Image)XamlResources.Instance[ "PostSharpIcon16" ]).Source,
                    Margin = new Thickness( 0, 5, 5, 0 ),
                    VerticalAlignment = VerticalAlignment.Top,
                    Stretch = Stretch.None
                };

                image.SetValue( DockPanel.DockProperty, Dock.Left );

                panel.Children.Add( image );
                panel.Children.Add( stackPanel );

                roots.Add( panel );
            }
            else
            {
                stackPanel.Margin = margin;

                roots.Add( stackPanel );
            }

            return stackPanel.Children;
        }

        /// <summary>
        /// Produces the noun used in titles and headings. Accessors are named by their member
        /// prefix, for example "set_Name" gives "property setter", and unknown prefixes give
        /// "accessor". Any other kind is its enum name in lower case, for example Type gives
        /// "type". The cast assumes that the Accessor kind always comes with an
        /// AccessorDeclarationInfo.
        /// </summary>
        private static string GetDeclarationName( DeclarationInfo declaration )
        {
            if ( declaration.Kind == DeclarationKind.Accessor )
            {
                var accessor = (AccessorDeclarationInfo)declaration;
                var propertyName = accessor.MemberName;
                if ( propertyName.StartsWith( "get_" ) )
                {
                    return "property getter";
                }
                else if ( propertyName.StartsWith( "set_" ) )
                {
                    return "property setter";
                }
                else if ( propertyName.StartsWith( "add_" ) )
                {
                    return "event adder";
                }
                else if ( propertyName.StartsWith( "remove_" ) )
                {
                    return "event remover";
                }
                else
                {
                    return "accessor";
                }
            }
            else
            {
                return declaration.Kind.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Renders one element's aspects, then recurses into its children with the same items list
        /// and counter, so children's groups follow the parent's. A null or empty name falls back
        /// to the kind noun from GetDeclarationName. Aspects whose runtime type matches none of the
        /// three cases are ignored.
        /// </summary>
        private void AddDeclarationText( List<object> items, EnhancedCodeElement enhancedCodeElement, string? declarationName,
                                         ILanguageAdapter languageAdapter, NavigateCallback navigateCallback, bool addLogo,
                                         ref int totalLinesOfCodeAvoided, CancellationToken cancellationToken )
        {
            if ( string.IsNullOrEmpty( declarationName ) )
            {
                declarationName = GetDeclarationName( enhancedCodeElement.Declaration );
            }

           

            if ( enhancedCodeElement.Aspects != null )
            {
                // Capacities are sized from the aspect count; annotations start with the default
                // capacity.
                var joinPoints = new List<JoinPointInfo>( enhancedCodeElement.Aspects.Count );
                var aspectTargets = new List<AspectTargetInfo>( enhancedCodeElement.Aspects.Count );
                var aspectDeclarations = new List<DeclarationInfo>( enhancedCodeElement.Aspects.Count );
                var annotations = new List<AnnotationInfo>();

                foreach ( var aspect in enhancedCodeElement.Aspects )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    switch ( aspect )
                    {
                        case JoinPointInfo joinPoint:
                            joinPoints.Add( joinPoint );
                            // Both the aspect's and the advice's declarations are recorded, so an
                            // aspect target whose aspect is already shown through join points is
                            // not listed a second time.
                            aspectDeclarations.Add( joinPoint.Aspect.AspectDeclaration );
                            aspectDeclarations.Add( joinPoint.Advice.AdviceDeclaration );
                            break;

                        case AnnotationInfo annotation:
                            annotations.Add( annotation );
                            break;

                        case AspectTargetInfo aspectTarget:
                            aspectTargets.Add( aspectTarget );
                            break;
                    }
                }

                // Sorting by Ordinal keeps join points with the same target and advice adjacent,
                // so AddJoinPointText can place them under one heading. List.Sort is unstable, so
                // equal ordinals may come out in any order.
                joinPoints.Sort( ( a, b ) => a.Ordinal.CompareTo( b.Ordinal ) );


                // Grouping state shared across the AddJoinPointText calls for this element only;
                // it is reset for each element, including children.
                JoinPointInfo? lastJoinPoint = null;
                UIElementCollection? uiElementCollection = null;

                foreach ( var joinPoint in joinPoints )
                {
                    this.AddJoinPointText( items, enhancedCodeElement.Declaration, declarationName, joinPoint, 
                        languageAdapter, navigateCallback, ref lastJoinPoint, ref uiElementCollection, ref totalLinesOfCodeAvoided,
                        cancellationToken );
                }

                foreach ( var aspectTarget in aspectTargets )
                {
                    // The declaration is added as soon as it is seen, so when several targets
                    // share one aspect only the first is rendered, and only its LinesOfCodeAvoided
                    // is counted.
                    if ( !aspectDeclarations.Contains( aspectTarget.Aspect.AspectDeclaration ) )
                    {
                        aspectDeclarations.Add( aspectTarget.Aspect.AspectDeclaration );
                        this.AddTargetText( items, enhancedCodeElement.Declaration, declarationName, aspectTarget, languageAdapter, navigateCallback,
                                            ref totalLinesOfCodeAvoided, cancellationToken );
                    }
                }

                // Annotations with equal descriptions collapse into one line, ordered by
                // description. Only the first annotation of each group is rendered and counted,
                // and a group with a null description renders nothing.
                foreach ( var annotationGroup in annotations.GroupBy(  a => a.Description ).OrderBy( a => a.Key ) )
                {
                    this.AddAnnotationText( items, annotationGroup.First(), ref totalLinesOfCodeAvoided );
                }
            }

            foreach ( var child in enhancedCodeElement.Children )
            {
                this.AddDeclarationText( items, child, child.DisplayName, languageAdapter, navigateCallback, addLogo, ref totalLinesOfCodeAvoided, cancellationToken );
            }
        }

        /// <summary>
        /// Returns before creating a group when the description is null, so no empty group is added
        /// and no lines are counted.
        /// </summary>
        private void AddAnnotationText( List<object> items, AnnotationInfo annotation, ref int totalLinesOfCodeAvoided )
        {
            if ( annotation.Description == null )
            {
                return;
            }

            var description = annotation.Description;

            var itemCollection = AddGroup( items, false );

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                FontFamily = fontFamily,
                Foreground = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_TEXT ),
                Margin = new Thickness( 22, 0, 0, 0 )
            };
            
            // For example, "Validates input." with 3 saved lines becomes "Validates input (saving
            // 3 lines of code)."
            textBlock.Inlines.Add( description.TrimEnd( '.' ) );
            this.AppendLinesOfCodeAvoided(textBlock, annotation.LinesOfCodeAvoided);

            totalLinesOfCodeAvoided += annotation.LinesOfCodeAvoided;
            textBlock.Inlines.Add( "." );
            itemCollection.Add( textBlock );
        }

        /// <summary>
        /// Adds nothing when the count is zero or the option is off. A count of exactly 1 uses the
        /// singular wording, and every other non-zero count, negative ones included, uses the
        /// plural form.
        /// </summary>
        private void AppendLinesOfCodeAvoided( TextBlock textBlock, int linesOfCodeAvoided )
        {
            if ( linesOfCodeAvoided != 0 && this.editorOptions.ShowLinesOfCodeSaved )
            {
                if ( linesOfCodeAvoided == 1 )
                {
                    textBlock.Inlines.Add( new Italic( new Run( " (saving 1 line of code)" ) ) );
                }
                else
                {
                    textBlock.Inlines.Add( new Italic( new Run( $" (saving {linesOfCodeAvoided} lines of code)" ) ) );
                }
            }
        }

        /// <summary>
        /// Starts a new heading group whenever the target or the advice differs by reference from
        /// the previous join point, or on the first call. Otherwise, the description line joins the
        /// previous heading's collection. For example, join points (target A, advice X), (A, X),
        /// (B, X) produce two headings, the first with two description lines.
        /// </summary>
        private void AddJoinPointText( IList roots, DeclarationInfo? declaration, string elementName, JoinPointInfo joinPoint,
                                       ILanguageAdapter languageAdapter, NavigateCallback navigateCallback, ref JoinPointInfo? previousJoinPoint, ref UIElementCollection? itemsCollection,
                                       ref int totalLinesOfCodeAvoided, CancellationToken cancellationToken )
        {
            // A new aspect is found.
            if ( previousJoinPoint == null || !ReferenceEquals(previousJoinPoint.AspectTarget, joinPoint.AspectTarget) || !ReferenceEquals(previousJoinPoint.Advice, joinPoint.Advice))
            {
                itemsCollection = AddGroup( roots, false );
                var stackPanel = new StackPanel() { Orientation = Orientation.Horizontal };

                var textBlock = new TextBlock
                {
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    FontFamily = fontFamily,
                    Foreground = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_TEXT ),
                    Margin = new Thickness( 22, 0, 0, 0 )
                };

                stackPanel.Children.Add( textBlock );

                // This overload passes no context declaration and ignores the token, so the advice
                // name is never qualified with its declaring type or member.
                var advice = GetHyperLink( joinPoint.Advice.AdviceDeclaration, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );

                textBlock.Inlines.Add( advice );
                textBlock.Inlines.Add( " aspect " );

                // Shown when the aspect is declared separately from the advice, for example when
                // the advice is a member of an aspect class. Equals is used here, not reference
                // identity.
                var aspectHyperlink = !joinPoint.Aspect.AspectDeclaration.Equals( joinPoint.Advice.AdviceDeclaration );
                var location = joinPoint.AspectTarget.AspectInstance.DefinedOn;
                // Shown only when the aspect instance was defined somewhere other than the element
                // being described, such as an aspect applied on the containing type.
                var instanceHyperlink = declaration != null && !location.Equals( declaration );

                if ( aspectHyperlink || instanceHyperlink )
                {
                    textBlock.Inlines.Add( "(" );

                    if ( aspectHyperlink )
                    {
                        var aspectLink = this.GetHyperLink( joinPoint.Aspect.AspectDeclaration, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
                        textBlock.Inlines.Add( "provided by the " );
                        textBlock.Inlines.Add( aspectLink );
                        textBlock.Inlines.Add( " aspect" );
                    }

                    if ( instanceHyperlink )
                    {
                        if ( aspectHyperlink )
                        {
                            // Separates "provided by ... aspect" from the "applied on"/"defined
                            // in" part when both appear inside the parentheses.
                            textBlock.Inlines.Add( " " );
                        }

                        var codeLocationHyperlink = this.GetHyperLink( location, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
                        AppendCodeLocationHyperlink( location, textBlock, codeLocationHyperlink );
                    }

                    textBlock.Inlines.Add( ") " );
                }

                textBlock.Inlines.Add( "enhances the " );
                textBlock.Inlines.Add( new Run( elementName.ToLowerInvariant() ) );
                this.AppendLinesOfCodeAvoided( textBlock, joinPoint.AspectTarget.LinesOfCodeAvoided );
                // The target's saved lines are added once per heading; join points that reuse an
                // existing heading add only their own counts below.
                totalLinesOfCodeAvoided += joinPoint.AspectTarget.LinesOfCodeAvoided;
                textBlock.Inlines.Add( "." );

                this.AddTags( joinPoint.AspectTarget, stackPanel );

                itemsCollection.Add( stackPanel );
            }

            // itemsCollection is set here because the first call always takes the heading branch.
            // Description lines are indented by 27, deeper than the heading's 22, and their lines
            // are counted only when a description exists.
            if ( !String.IsNullOrEmpty( joinPoint.Description ) )
            {
                var textBlock = new TextBlock
                {
                    FontSize = fontSize,
                    FontFamily = fontFamily,
                    Foreground = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_TEXT ),
                    Margin = new Thickness( 27, 0, 0, 0 )
                };

                textBlock.Inlines.Add( joinPoint.Description.TrimEnd( trimDot ) );

                totalLinesOfCodeAvoided += joinPoint.LinesOfCodeAvoided;
                this.AppendLinesOfCodeAvoided( textBlock, joinPoint.LinesOfCodeAvoided );
                textBlock.Inlines.Add( "." );
                itemsCollection.Add( textBlock );
            }

            // Remembered so the next call can decide whether it continues this heading.
            previousJoinPoint = joinPoint;
        }

        /// <summary>
        /// A declaration reads "applied on the &lt;link&gt; &lt;kind&gt;", for example "applied on
        /// the Order type", while a file reads "defined in &lt;link&gt;".
        /// </summary>
        private static void AppendCodeLocationHyperlink( ICodeLocation codeLocation, TextBlock textBlock, Inline instanceHyperlink )
        {
            if ( codeLocation is DeclarationInfo declaration )
            {
                textBlock.Inlines.Add( "applied on the " );
                textBlock.Inlines.Add( instanceHyperlink );
                textBlock.Inlines.Add( " " + declaration.Kind.ToString().ToLower() );

            }
            else
            {
                textBlock.Inlines.Add( "defined in " );
                textBlock.Inlines.Add( instanceHyperlink );
            }
        }

        /// <summary>
        /// Drops the token and passes a null context, so the overload below adds no declaring-type
        /// or declaring-member prefix.
        /// </summary>
        private Inline GetHyperLink( [Required] ICodeLocation targetLocation, [Required] ILanguageAdapter languageAdapter,
                                     [Required] NavigateCallback navigateCallback, FontWeight fontWeight, CancellationToken cancellationToken )
        {
            return this.GetHyperLink( targetLocation, null, languageAdapter, navigateCallback, fontWeight );
        }

        /// <summary>
        /// Builds the display name and wraps it in a clickable Hyperlink only when navigation is
        /// possible; otherwise it returns a plain Run in the given weight.
        /// </summary>
        private Inline GetHyperLink( [Required] ICodeLocation targetLocation, DeclarationInfo? contextDeclaration, [Required] ILanguageAdapter languageAdapter,
                                     [Required] NavigateCallback navigateCallback, FontWeight fontWeight)
        {
            var name = "";
            bool canNavigate;
            if ( targetLocation is DeclarationInfo declaration )
            {
                // The name is qualified only when a context of the same kind is given and the
                // declaring type or member differs by reference. For example, a method in class B
                // shown in the context of a method in class A becomes "B.Name".
                if ( contextDeclaration != null && declaration.Kind == contextDeclaration.Kind )
                {
                    if ( declaration.DeclaringType != null && !ReferenceEquals(contextDeclaration.DeclaringType, declaration.DeclaringType) )
                    {
                        name += declaration.DeclaringType.TypeName;
                        name += ".";
                    }

                    if ( declaration.DeclaringMember != null && !ReferenceEquals(contextDeclaration.DeclaringMember, declaration.DeclaringMember))
                    {
                        name += declaration.DeclaringMember.MemberName;
                        name += ".";
                    }
                }

                canNavigate = this.codeLocationService.IsGoToDeclarationAvailable( declaration );

                switch ( targetLocation )
                {
                    case ParameterDeclarationInfo parameter:
                        name += parameter.ParameterName;
                        break;

                    default:
                        // Class-view name without namespaces and with a trailing "Attribute"
                        // removed, so "LogAttribute" shows as "Log".
                        name += RemoveSuffix(languageAdapter.GetClassViewName( declaration, ClassViewNameOptions.IgnoreNamespaces ), "Attribute");
                        break;
                }
            }
            else
            {
                // Files show only their file name and are always treated as navigable.
                name = Path.GetFileName(((FileLocation)targetLocation).File)!;
                canNavigate = true;
            }

            var run = new Run( name )
            {
                FontWeight = fontWeight
            };

            if ( !canNavigate )
            {
                return run;
            }

            var hypeLink = new Hyperlink( run )
            {
                Foreground = GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_HYPERLINK ),
            };

            // The closure captures the target, so a click reports exactly the location this link
            // was built for.
            hypeLink.Click += ( sender, args ) => navigateCallback( targetLocation );
            return hypeLink;
        }

        /// <summary>
        /// Removes the suffix only when present: "LogAttribute" gives "Log", "Log" stays unchanged,
        /// and "Attribute" alone gives an empty string.
        /// </summary>
        private static string RemoveSuffix( string className, string suffix )
        {
            if ( className.EndsWith( suffix ) )
            {
                className = className.Substring( 0, className.Length - suffix.Length );
            }

            return className;
        }

        /// <summary>
        /// Renders one line for an aspect target that has no join points shown. It links the aspect
        /// declaration rather than an advice and adds the target's saved lines to the counter.
        /// </summary>
        private void AddTargetText( IList roots, DeclarationInfo? declaration, string elementName, AspectTargetInfo target, ILanguageAdapter languageAdapter, 
                                    NavigateCallback navigateCallback, ref int totalLinesOfCodeAvoided, CancellationToken cancellationToken )
        {
            var itemsCollection = AddGroup( roots, false );
            var stackPanel = new StackPanel() { Orientation = Orientation.Horizontal };

            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.WrapWithOverflow,
                FontFamily = fontFamily,
                Foreground = GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_TEXT ),
                Margin = new Thickness( 22, 0, 0, 0 )
            };

            stackPanel.Children.Add( textBlock );

            Inline advice = this.GetHyperLink( target.Aspect.AspectDeclaration, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );

            textBlock.Inlines.Add( advice );
            textBlock.Inlines.Add( " aspect " );

            // Unlike the join-point heading, this link passes the declaration as context, so the
            // defined-on name can be qualified with its declaring type or member.
            if ( declaration != null && !target.AspectInstance.DefinedOn.Equals( declaration ) )
            {
                textBlock.Inlines.Add( "(" );
                var codeLocationHyperlink = this.GetHyperLink( target.AspectInstance.DefinedOn, declaration, languageAdapter, navigateCallback, FontWeights.Bold);
                AppendCodeLocationHyperlink( target.AspectInstance.DefinedOn, textBlock, codeLocationHyperlink );
                textBlock.Inlines.Add( ") " );
            }

            textBlock.Inlines.Add( "enhances the " );
            textBlock.Inlines.Add( elementName.ToLowerInvariant() );

            // Tags go into the horizontal panel after the text block, so calling this before the
            // saved-lines note does not change the layout.
            this.AddTags( target, stackPanel );

            this.AppendLinesOfCodeAvoided( textBlock, target.LinesOfCodeAvoided );

            totalLinesOfCodeAvoided += target.LinesOfCodeAvoided;

            textBlock.Inlines.Add( "." );

            itemsCollection.Add( stackPanel );
        }

        /// <summary>
        /// Tags is a space-separated list; each entry becomes a small badge with a half-opacity
        /// themed background, and nothing is added when Tags is null.
        /// </summary>
        private void AddTags( AspectTargetInfo target, StackPanel stackPanel )
        {
            if ( target.Tags != null )
            {
                foreach ( var tag in target.Tags.Split( ' ' ) )
                {
                    var tagTextBlock = new TextBlock
                    {
                        Background = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_BLENDEDBORDERCOLOR, 0.5 ),
                        Foreground = this.GetThemedBrush( __VSSYSCOLOREX.VSCOLOR_FANCYUI_STATUS_TEXT ),
                        Margin = new Thickness( 10, 0, 0, 0 ),
                        Padding = new Thickness( 3, 0, 4, 3 ),
                        Text = tag
                    };

                    // Only the exact tag "premium" gets an explanatory tooltip.
                    if ( tag == "premium" )
                    {
                        tagTextBlock.ToolTip =
                            "This feature is not included in your subscription, but you can enhance up to 1,000 lines of code with premium features for free.";
                    }

                    stackPanel.Children.Add( tagTextBlock );
                }
            }
        }


        /// <summary>
        /// Nothing needs initializing, so the returned task is already completed.
        /// </summary>
        public Task StartServiceAsync()
        {
            return Task.CompletedTask;
        }
    }
}
