/*
 * Builds the WPF content of a Quick Info tooltip that says which aspects enhance a code element
 * and how many lines of code they save. GetQuickInfoContent adds a header group first, then
 * AddDeclarationText walks the element and its children depth-first. For each element, its aspects
 * are split into join points, aspect targets and annotations. Each kind is rendered into its own
 * group through AddGroup, and all of them add to one lines-of-code counter passed by ref. The
 * header sentence is written only after that total is known. Hyperlinks send clicks through a
 * callback to OnNavigate, which closes the session and then navigates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.Relational;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Resources;

namespace PostSharp.VisualStudio.Services.QuickInfo
{
    /// <summary>
    /// Exported through MEF under the IQuickInfoContentProvider contract and created through the
    /// importing constructor below.
    /// </summary>
    [Export( typeof(IQuickInfoContentProvider))]
    [Synchronized]
    internal class QuickInfoContentProvider : IQuickInfoContentProvider
    {
        /// <summary>
        /// Font size for secondary lines such as join point descriptions and the "more lines saved"
        /// note. The header sentence sets its own size of 14.
        /// </summary>
        private const double fontSize = 11;

        /// <summary>
        /// Left indent of second-level lines: join point group titles, annotations and the "more
        /// lines saved" note.
        /// </summary>
        private const int level2Margin = 22;
        /// <summary>
        /// Join point descriptions are indented 5 units more than their group title, so they read
        /// as sub-items of it.
        /// </summary>
        private const int level3Margin = 27;

        /// <summary>
        /// Decides whether a declaration link is clickable and performs the go-to-declaration
        /// navigation in OnNavigate.
        /// </summary>
        [Reference]
        [Import]
        private IGoToDeclarationService codeLocationService;

        /// <summary>
        /// Supplies the language adapter that GetHyperLink uses to format declaration names.
        /// </summary>
        [Reference]
        [Import]
        private ILanguageAdapterFactory languageAdapterFactory;

        // Injected services
        [Reference]
        private readonly IVsUIShell2 shell2;

        /// <summary>
        /// Opens files in OnNavigate when a link points to a FileLocation rather than a
        /// declaration.
        /// </summary>
        [Reference]
        private readonly DTE dte;

        // Resources.
        private static readonly FontFamily fontFamily = new FontFamily( "Segoe UI, MS UI Gothic" );

        /// <summary>
        /// Both shell services are read once here; GetColor and OnNavigate use them on every call.
        /// </summary>
        [ImportingConstructor]
        protected QuickInfoContentProvider( [Import( typeof(SVsServiceProvider) )] IServiceProvider serviceProvider )
        {
            this.shell2 = (IVsUIShell2) serviceProvider.GetService( typeof(SVsUIShell) );
            this.dte = (DTE) serviceProvider.GetService( typeof(SDTE) );
        }


        /// <summary>
        /// Returns the tooltip rows in display order: the header group, one group per rendered
        /// aspect item, an optional "more lines saved" note, and a trailing spacer. Cancellation is
        /// checked once per aspect while the tree is walked.
        /// </summary>
        public IList<object> GetQuickInfoContent(
            [Required] EnhancedCodeElement enhancedCodeElement,
            [Required] Action dismissSessionAction,
            bool addLogo,
            CancellationToken cancellationToken )
        {
            // Copied into a local that the navigation lambda below captures, so each hyperlink
            // closes the session that created it.
            Action dismiss = dismissSessionAction;
            var languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( enhancedCodeElement.Declaration );

            List<object> items = new List<object>();

            // With no adapter, an empty list is returned, so no header or spacer is shown.
            if ( languageAdapter == null )
            {
                TraceUtility.TraceWarning( "Cannot get language adapter for {0}.", enhancedCodeElement.Declaration );
                return items;
            }

            // The header group is added first so it sits at the top with the logo. Its text is
            // only added at the end, once the lines saved by the rendered items have been summed.
            var todoItemsList = AddGroup( items, true );
            int totalLinesOfCodeAvoided = 0;

            this.AddDeclarationText(
                items,
                enhancedCodeElement,
                enhancedCodeElement.DisplayName,
                languageAdapter,
                ( location => this.OnNavigate( location, dismiss ) ),
                addLogo,
                ref totalLinesOfCodeAvoided,
                cancellationToken );

            // For types and properties, the declaration's own total can exceed what the rendered
            // items add up to. Example: a total of 40 against 25 counted gives "15 more lines of
            // code saved on members.", and the header then reports 40.
            if ( enhancedCodeElement.Declaration.Kind == DeclarationKind.Type ||
                 enhancedCodeElement.Declaration.Kind == DeclarationKind.Property )
            {
                var selfSavings = enhancedCodeElement.Declaration.TotalLinesOfCodeAvoided - totalLinesOfCodeAvoided;

                if ( selfSavings > 0 )
                {
                    AddGroup( items, false ).Add( new TextBlock( new Run( $"{selfSavings} more lines of code saved on members." ) )
                                                              {
                                                                  HorizontalAlignment = HorizontalAlignment.Left,
                                                                  Margin = new Thickness( level2Margin, 5, 0, 0 ),
                                                                  TextWrapping = TextWrapping.WrapWithOverflow,
                                                                  FontFamily = fontFamily,
                                                                  FontSize = fontSize,
                                                                  Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT )
                                                              } );
                }

                // Replaces the summed count with the declaration's total, so the header uses the
                // larger figure from the example above.
                totalLinesOfCodeAvoided = enhancedCodeElement.Declaration.TotalLinesOfCodeAvoided;
            }

            string totalLinesOfCodeAvoidedText;

            // A count of zero or less drops the number and uses the shorter "enhances this ..."
            // wording.
            if ( totalLinesOfCodeAvoided > 0 )
            {
                totalLinesOfCodeAvoidedText =
                    $"PostSharp saves {totalLinesOfCodeAvoided} lines of code on this {GetDeclarationName( enhancedCodeElement.Declaration )}:";
            }
            else
            {
                totalLinesOfCodeAvoidedText = $"PostSharp enhances this {GetDeclarationName( enhancedCodeElement.Declaration )}:";
            }

            todoItemsList.Add(
                new TextBlock( new Run( totalLinesOfCodeAvoidedText ) )
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness( 0, 5, 0, 0 ),
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    FontFamily = fontFamily,
                    FontSize = 14,
                    Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT )
                } );

            // Add a spacer.
            items.Add( new Border { Margin = new Thickness( 0, 0, 0, 20 ) } );

            return items;
        }

        /// <summary>
        /// Reads a Visual Studio theme color as a Win32 COLORREF, converts it with
        /// ColorTranslator.FromWin32, and wraps it in a new brush each time it is called.
        /// </summary>
        private Brush GetColor( __VSSYSCOLOREX colorComponent )
        {
            this.shell2.GetVSSysColorEx( (int) colorComponent, out var color );
            var c = System.Drawing.ColorTranslator.FromWin32( (int) color );
            return new SolidColorBrush( Color.FromArgb( c.A, c.R, c.G, c.B ) );
        }

        /// <summary>
        /// Fires from hyperlink clicks without being awaited. The session is dismissed first so the
        /// tooltip closes before the editor moves.
        /// </summary>
        private async void OnNavigate( ICodeLocation location, Action dismissSessionAction )
        {
            if ( dismissSessionAction != null )
            {
                dismissSessionAction();
            }

            // Declarations go through the go-to-declaration service. Any other location is treated
            // as a FileLocation, the only other kind GetHyperLink makes links for.
            if ( location is DeclarationInfo declaration )
            {
                MetricsUtilities.ReportFeatureUsage( "QuickInfo.GoToDeclaration" );

                await this.codeLocationService.GoToDeclarationAsync( declaration, CancellationToken.None );
            }
            else
            {
                // Open a file corresponding to the location.
                var fileLocation = (FileLocation) location;

                // Opens the file in its default view as editable, then activates it so the
                // selection that is moved belongs to the visible document.
                var document = this.dte.Documents.Open( fileLocation.File, "Auto", false );
                document.Activate();
                var textSelection = (TextSelection) document.Selection;
                textSelection.MoveTo( fileLocation.Line, fileLocation.Column, false );
            }
        }

        /// <summary>
        /// Creates one StackPanel group, appends it to roots and returns its children for callers
        /// to fill. With the logo, the panel is docked to the right of the PostSharp icon.
        /// </summary>
        private static UIElementCollection AddGroup( IList roots, bool addLogo )
        {
            var panel = new StackPanel();

            Thickness margin = new Thickness( 0, 5, 0, 0 );

            if ( addLogo )
            {
                // The top gap of 5 is left out only when the logo group is the first root, so the
                // tooltip does not start with empty space.
                DockPanel dockPanel = new DockPanel() { Margin = roots.Count > 0 ? margin : new Thickness( 0 ) };

                Image image = new Image()
                              {
                                  Source = ((Image) XamlResources.Instance["PostSharpIcon16"]).Source,
                                  Margin = new Thickness( 0, 5, 5, 0 ),
                                  VerticalAlignment = VerticalAlignment.Top,
                                  Stretch = Stretch.None
                              };
                // The icon docks left, and the panel, added last, fills the rest of the DockPanel.
                image.SetValue( DockPanel.DockProperty, Dock.Left );
                dockPanel.Children.Add( image );

                dockPanel.Children.Add( panel );
                roots.Add( dockPanel );
            }
            else
            {
                panel.Margin = margin;
                roots.Add( panel );
            }

            return panel.Children;
        }

        /// <summary>
        /// Turns a declaration into a lower-case noun for sentences. Accessors are named from their
        /// member prefix, for example "set_Name" gives "property setter". Other kinds use the enum
        /// name lower-cased, so Property gives "property".
        /// </summary>
        private static string GetDeclarationName( DeclarationInfo declaration )
        {
            if ( declaration.Kind == DeclarationKind.Accessor )
            {
                AccessorDeclarationInfo accessor = (AccessorDeclarationInfo) declaration;
                var memberName = accessor.MemberName;

                if ( memberName.StartsWith( "get_" ) )
                {
                    return "property getter";
                }
                else if ( memberName.StartsWith( "set_" ) )
                {
                    return "property setter";
                }
                else if ( memberName.StartsWith( "add_" ) )
                {
                    return "event adder";
                }
                else if ( memberName.StartsWith( "remove_" ) )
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
        /// Renders one element's aspects, then recurses into its children with the same items list,
        /// callback and counter. Rows therefore follow a depth-first order of the element tree.
        /// </summary>
        private void AddDeclarationText(
            List<object> items,
            EnhancedCodeElement enhancedCodeElement,
            string declarationName,
            ILanguageAdapter languageAdapter,
            NavigateCallback navigateCallback,
            bool addLogo,
            ref int totalLinesOfCodeAvoided,
            CancellationToken cancellationToken )
        {
            // An element without a display name falls back to its kind noun, for example "method".
            if ( string.IsNullOrEmpty( declarationName ) )
            {
                declarationName = GetDeclarationName( enhancedCodeElement.Declaration );
            }

            // With no aspects, nothing is rendered for the element itself, but its children are
            // still visited below.
            if ( enhancedCodeElement.Aspects != null )
            {
                List<JoinPointInfo> joinPoints = new List<JoinPointInfo>( enhancedCodeElement.Aspects.Count );
                List<AspectTargetInfo> targets = new List<AspectTargetInfo>( enhancedCodeElement.Aspects.Count );
                List<DeclarationInfo> aspectClasses = new List<DeclarationInfo>( enhancedCodeElement.Aspects.Count );
                List<AnnotationInfo> annotations = new List<AnnotationInfo>();

                // Sorts each aspect into one of three lists by runtime type. Aspects of any other
                // type are ignored.
                foreach ( var aspect in enhancedCodeElement.Aspects )
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if ( aspect is JoinPointInfo joinPoint )
                    {
                        joinPoints.Add( joinPoint );
                        // Both the aspect class and the advice declaration are recorded, so an
                        // aspect target whose class already appeared through a join point is not
                        // rendered a second time.
                        aspectClasses.Add( joinPoint.AspectClass.AspectClassDeclaration );
                        aspectClasses.Add( joinPoint.Advice.AdviceDeclaration );
                    }
                    else if ( aspect is AnnotationInfo annotation )
                    {
                        annotations.Add( annotation );
                    }
                    else if ( aspect is AspectTargetInfo target )
                    {
                        targets.Add( target );
                    }
                }

                // Sort join points by order of occurrence in source code (more or less).
                joinPoints.Sort(
                    ( JoinPointInfo a, JoinPointInfo b ) => a.Ordinal.CompareTo(
                        b.Ordinal ) );

                // Carried by ref through every AddJoinPointText call, so each call can tell
                // whether to start a new group or keep adding to the current one.
                JoinPointInfo previousJoinPoint = null;
                UIElementCollection itemsCollection = null;

                foreach ( var joinPoint in joinPoints )
                {
                    this.AddJoinPointText(
                        items,
                        enhancedCodeElement.Declaration,
                        declarationName,
                        joinPoint,
                        languageAdapter,
                        navigateCallback,
                        ref previousJoinPoint,
                        ref itemsCollection,
                        addLogo,
                        ref totalLinesOfCodeAvoided,
                        cancellationToken );
                }

                // Renders at most one target per aspect class. Two targets of class X with no X
                // join point produce only the first, because the class is recorded as soon as it
                // is rendered.
                foreach ( var target in targets )
                {
                    if ( !aspectClasses.Contains( target.AspectClass.AspectClassDeclaration ) )
                    {
                        aspectClasses.Add( target.AspectClass.AspectClassDeclaration );
                        this.AddTargetText(
                            items,
                            enhancedCodeElement.Declaration,
                            declarationName,
                            target,
                            languageAdapter,
                            navigateCallback,
                            addLogo,
                            ref totalLinesOfCodeAvoided,
                            cancellationToken );
                    }
                }

                // Annotations with the same description are shown once, in description order, and
                // only the first of each group adds its savings to the counter.
                foreach ( var group in annotations.GroupBy( a => a.Description ).OrderBy( a => a.Key ) )
                {
                    this.AddAnnotationText(
                        items,
                        enhancedCodeElement.Declaration,
                        declarationName,
                        group.First(),
                        addLogo,
                        ref totalLinesOfCodeAvoided,
                        cancellationToken );
                }
            }

            // Children reuse the parent's language adapter and keep adding to the same running
            // total.
            foreach ( var child in enhancedCodeElement.Children )
            {
                this.AddDeclarationText(
                    items,
                    child,
                    child.DisplayName,
                    languageAdapter,
                    navigateCallback,
                    addLogo,
                    ref totalLinesOfCodeAvoided,
                    cancellationToken );
            }
        }

        /// <summary>
        /// Adds one indented sentence for an annotation in its own group, built from the
        /// description, the optional savings note and a final period.
        /// </summary>
        private void AddAnnotationText(
            List<object> items,
            DeclarationInfo declaration,
            string declarationName,
            AnnotationInfo annotation,
            bool addLogo,
            ref int totalLinesOfCodeAvoided,
            CancellationToken cancellationToken )
        {
            // Annotations without a description add neither a row nor their savings to the total.
            if ( annotation.Description == null )
            {
                return;
            }

            var itemsCollection = AddGroup( items, false );

            var textBlock = new TextBlock()
                            {
                                TextWrapping = TextWrapping.WrapWithOverflow,
                                FontFamily = fontFamily,
                                Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT ),
                                Margin = new Thickness( level2Margin, 0, 0, 0 )
                            };

            // Trailing periods are removed so the savings note fits inside the sentence. For
            // example, "Logs calls." with 3 lines saved becomes "Logs calls (saving 3 lines of
            // code).".
            textBlock.Inlines.Add( annotation.Description.TrimEnd( '.' ) );

            AppendLinesOfCodeAvoided( textBlock, annotation.LinesOfCodeAvoided );
            totalLinesOfCodeAvoided += annotation.LinesOfCodeAvoided;

            textBlock.Inlines.Add( "." );

            itemsCollection.Add( textBlock );
        }

        /// <summary>
        /// Appends an italic savings note: nothing for 0, a singular form for 1, and the plural
        /// form with the number for any other value.
        /// </summary>
        private void AppendLinesOfCodeAvoided( TextBlock textBlock, int linesOfCodeAvoided )
        {
            if ( linesOfCodeAvoided != 0 )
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
        /// Adds a join point's title row when a new group starts, then its description row, and
        /// records the join point for the next call.
        /// </summary>
        private void AddJoinPointText(
            IList roots,
            DeclarationInfo declaration,
            string elementName,
            JoinPointInfo joinPoint,
            ILanguageAdapter languageAdapter,
            NavigateCallback navigateCallback,
            ref JoinPointInfo previousJoinPoint,
            ref UIElementCollection itemsCollection,
            bool addLogo,
            ref int totalLinesOfCodeAvoided,
            CancellationToken cancellationToken )
        {
            // A new group starts for the first join point or when the aspect target or advice
            // differs from the previous one. These are compared with !=, not Equals.
            if ( previousJoinPoint == null || previousJoinPoint.AspectTarget != joinPoint.AspectTarget ||
                 previousJoinPoint.Advice != joinPoint.Advice )
            {
                // We have a new group.
                itemsCollection = AddGroup( roots, false );

                var title = new TextBlock()
                            {
                                TextWrapping = TextWrapping.WrapWithOverflow,
                                FontFamily = fontFamily,
                                Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT ),
                                Margin = new Thickness( level2Margin, 0, 0, 0 )
                            };

                // The advice declaration is named first, shown bold and clickable when navigation
                // to it is available.
                var hyperlink = this.GetHyperLink( joinPoint.Advice.AdviceDeclaration, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
                title.Inlines.Add( hyperlink );
                title.Inlines.Add( " aspect " );

                // The parenthetical is needed when the advice belongs to a different aspect class,
                // or when the aspect instance is defined on a declaration other than the one
                // shown. A null declaration turns off the second check.
                var addedByOtherAspect = !joinPoint.AspectClass.AspectClassDeclaration.Equals( joinPoint.Advice.AdviceDeclaration );
                var appliedOnOtherDeclaration = declaration != null && !joinPoint.AspectTarget.AspectInstance.DefinedOn.Equals( declaration );

                // With both cases this reads, for example, "X aspect (provided by the Y aspect
                // applied on the Foo type) enhances the method (saving 4 lines of code).".
                if ( addedByOtherAspect || appliedOnOtherDeclaration )
                {
                    title.Inlines.Add( "(" );

                    if ( addedByOtherAspect )
                    {
                        var aspectHyperlink = this.GetHyperLink( joinPoint.AspectClass.AspectClassDeclaration, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
                        title.Inlines.Add( "provided by the " );
                        title.Inlines.Add( aspectHyperlink );
                        title.Inlines.Add( " aspect" );
                    }

                    if ( appliedOnOtherDeclaration )
                    {
                        if ( addedByOtherAspect )
                        {
                            title.Inlines.Add( " " );
                        }

                        ICodeLocation codeLocation = joinPoint.AspectTarget.AspectInstance.DefinedOn;
                        var codeLocationHyperLink = this.GetHyperLink( codeLocation, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
                        AppendCodeLocationHyperlink( codeLocation, title, codeLocationHyperLink );
                    }

                    title.Inlines.Add( ") " );
                }

                title.Inlines.Add( "enhances the " );
                title.Inlines.Add( new Run( elementName.ToLowerInvariant() ) );

                // The target's savings are counted once per group, here with the title. Each join
                // point's own savings are counted only with its description below.
                AppendLinesOfCodeAvoided( title, joinPoint.AspectTarget.LinesOfCodeAvoided );
                totalLinesOfCodeAvoided += joinPoint.AspectTarget.LinesOfCodeAvoided;

                title.Inlines.Add( "." );

                itemsCollection.Add( title );
            }

            // Only join points with a description add a row, and only those add their own savings
            // to the total.
            if ( !string.IsNullOrEmpty( joinPoint.Description ) )
            {
                var description = new TextBlock()
                                  {
                                      FontSize = fontSize,
                                      FontFamily = fontFamily,
                                      Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT ),
                                      Margin = new Thickness( level3Margin, 0, 0, 0 )
                                  };

                // Trailing periods are stripped so the savings note and a single final period can
                // follow, as in AddAnnotationText.
                description.Inlines.Add( joinPoint.Description.TrimEnd( trimDot ) );
                totalLinesOfCodeAvoided += joinPoint.LinesOfCodeAvoided;
                AppendLinesOfCodeAvoided( description, joinPoint.LinesOfCodeAvoided );
                description.Inlines.Add( "." );

                itemsCollection.Add( description );
            }

            previousJoinPoint = joinPoint;
        }

        /// <summary>
        /// The trim set used for join point descriptions. It holds the same single character as
        /// AddAnnotationText's TrimEnd('.').
        /// </summary>
        private static readonly char[] trimDot = {'.'};

        private static void AppendCodeLocationHyperlink( ICodeLocation codeLocation, TextBlock textBlock, Inline instanceHyperLink )
        {
            if ( codeLocation is DeclarationInfo declarationCodeLocation )
            {
                textBlock.Inlines.Add( "applied on the " );
                textBlock.Inlines.Add( instanceHyperLink );
                textBlock.Inlines.Add( " " + declarationCodeLocation.Kind.ToString().ToLower() );
            }
            else
            {
                textBlock.Inlines.Add( "defined in " );
                textBlock.Inlines.Add( instanceHyperLink );
            }
        }

        /// <summary>
        /// Builds a bold name for a location. The result is a plain Run when navigation is
        /// unavailable, otherwise a Hyperlink that passes the location to the callback.
        /// </summary>
        private Inline GetHyperLink(
            [Required] ICodeLocation codeLocation, [Required] ILanguageAdapter languageAdapter, [Required] NavigateCallback navigateCallback,
            FontWeight fontWeight, CancellationToken cancellationToken )
        {
            bool isGoToDeclarationAvailable = false;

            string name;

            if ( codeLocation is DeclarationInfo declaration )
            {
                isGoToDeclarationAvailable = this.codeLocationService.IsGoToDeclarationAvailable( declaration );

                // Parameters use their bare name. Other declarations use the class-view name
                // without namespaces, with a trailing "Attribute" removed, so "LogAttribute"
                // becomes "Log".
                if ( codeLocation is ParameterDeclarationInfo parameter )
                {
                    name = parameter.ParameterName;
                }
                else
                {
                    name = languageAdapter.GetClassViewName( declaration, ClassViewNameOptions.IgnoreNamespaces );
                    name = RemoveSuffix( name, "Attribute" );
                }
            }
            else
            {
                // File locations show only the file name and are always clickable, since
                // OnNavigate opens them through DTE.
                var fileLocation = (FileLocation) codeLocation;
                name = Path.GetFileName( fileLocation.File );
                isGoToDeclarationAvailable = true;
            }

            var run = new Run( name ) { FontWeight = fontWeight };

            if ( !isGoToDeclarationAvailable )
            {
                return run;
            }
            else
            {
                // Uses the theme's link-hover color and captures this location, so each link
                // navigates to its own target.
                var hyperlink = new Hyperlink( run ) { Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_LINKHOVER ) };

                hyperlink.Click += ( sender, args ) => { navigateCallback.Invoke( codeLocation ); };

                return hyperlink;
            }
        }

        /// <summary>
        /// Removes the suffix at most once. "AttributeAttribute" becomes "Attribute", and
        /// "Attribute" alone becomes an empty string.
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
        /// Renders one aspect target as its own group, with the aspect class name, an optional
        /// location parenthetical and the enhanced element's name in bold. Unlike join point
        /// titles, this row has no left indent.
        /// </summary>
        private void AddTargetText(
            IList roots,
            DeclarationInfo declaration,
            string elementName,
            AspectTargetInfo target,
            ILanguageAdapter languageAdapter,
            NavigateCallback navigateCallback,
            bool addLogo,
            ref int totalLinesOfCodeAvoided,
            CancellationToken cancellationToken )
        {
            var title = AddGroup( roots, false );

            var textBlock = new TextBlock()
                            {
                                TextWrapping = TextWrapping.WrapWithOverflow,
                                FontFamily = fontFamily,
                                Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT )
                            };

            var hyperlink = this.GetHyperLink(  target.AspectClass.AspectClassDeclaration, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
            textBlock.Inlines.Add( hyperlink );
            textBlock.Inlines.Add( " aspect " );

            // Uses the same "applied on" or "defined in" wording as join point titles, but there
            // is no "provided by" part here, because a target names its aspect class directly.
            if ( declaration != null && !target.AspectInstance.DefinedOn.Equals( declaration ) )
            {
                textBlock.Inlines.Add( "(" );
                var definedOnHyperLink = this.GetHyperLink( target.AspectInstance.DefinedOn, languageAdapter, navigateCallback, FontWeights.Bold, cancellationToken );
                AppendCodeLocationHyperlink( target.AspectInstance.DefinedOn, textBlock, definedOnHyperLink );
                textBlock.Inlines.Add( ") " );
            }

            textBlock.Inlines.Add( "enhances the " );
            textBlock.Inlines.Add( new Bold( new Run( elementName.ToLowerInvariant() ) ) );

            AppendLinesOfCodeAvoided( textBlock, target.LinesOfCodeAvoided );
            // Each rendered target adds its savings once. Targets skipped as duplicates in
            // AddDeclarationText add nothing.
            totalLinesOfCodeAvoided += target.LinesOfCodeAvoided;

            textBlock.Inlines.Add( "." );

            title.Add( textBlock );

            var error = new TextBlock()
                        {
                            FontSize = fontSize,
                            FontFamily = fontFamily,
                            Foreground = GetColor( __VSSYSCOLOREX.VSCOLOR_HOTLIGHT )
                        };

            title.Add( error );
        }
    }
}
