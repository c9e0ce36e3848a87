/*
 * Builds the WPF content for a Visual Studio quick-info tooltip that lists the aspects enhancing a
 * code element and its nested children. GetQuickInfoContent starts the recursive
 * AddDeclarationText walk. That walk sends join points to AddJoinPointText and plain aspect
 * targets to AddTargetText, and both draw into icon-headed groups made by AddGroup. Every
 * hyperlink in the tooltip calls one navigation callback, which moves the editor to the
 * declaration's code position. A final link closes the tooltip and starts the external tool set in
 * the general options, pointed at the project's output assembly and the element's documentation
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Aspects;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Services
{
    internal class QuickInfoContentService : IQuickInfoContentService
    {
        /// <summary>
        /// WPF reads the comma-separated string as a fallback list, so the second family is used
        /// when the first is missing. Every title and description text block shares this font.
        /// </summary>
        private static readonly FontFamily fontFamily = new FontFamily( "Segoe UI, MS UI Gothic" );

        /// <summary>
        /// The five service fields are set once in the constructor and only read afterwards. The
        /// shell is used only to show message boxes.
        /// </summary>
        private readonly ICodeLocationService codeLocationService;
        private readonly ILanguageAdapterFactory languageAdapterFactory;
        private readonly IOptionsService options;
        private readonly IModelService modelService;
        private IVsUIShell shell;

        /// <summary>
        /// Used by TrimEnd so a description keeps exactly one trailing period.
        /// </summary>
        private static readonly char[] trimDot = new[] {'.'};

        /// <summary>
        /// Resolves each dependency from the given provider through the out parameter that matches
        /// its type.
        /// </summary>
        public QuickInfoContentService( IServiceProvider site )
        {
            ServiceProviderHelper.GetService( site, out this.codeLocationService );
            ServiceProviderHelper.GetService( site, out this.languageAdapterFactory );
            ServiceProviderHelper.GetService( site, out this.options );
            ServiceProviderHelper.GetService( site, out this.modelService );
            ServiceProviderHelper.GetService( site, out this.shell );
        }

        /// <summary>
        /// Returns the tooltip items in display order: one group per aspect entry, then the link
        /// line. The top element is labelled by its declaration kind name, such as "Method", while
        /// nested children use their DisplayName. dismissSessionAction may be null; it runs only
        /// when the link is clicked.
        /// </summary>
        public IList<object> GetQuickInfoContent(
            EnhancedCodeElement enhancedCodeElement,
            Action dismissSessionAction )
        {
            ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter(
                enhancedCodeElement.Declaration );

            List<object> contents = new List<object>();

            AddDeclarationText(
                contents,
                enhancedCodeElement,
                enhancedCodeElement.Declaration.Kind.ToString(),
                languageAdapter,
                declaration =>
                    {
                        ICodePosition codePosition = this.codeLocationService.GetCodePosition( declaration );
                        if ( codePosition != null )
                        {
                            codePosition.NavigateTo();
                        }
                    } );

            Hyperlink seeEnhancedSourceCodeHyperlink = new Hyperlink( new Run( "See enhanced source code." ) )
                                               {
                                                   Foreground = Brushes.ForestGreen
                                               };
            // The lambda captures the element and the dismiss action, so the click handler runs
            // later against this tooltip's element.
            seeEnhancedSourceCodeHyperlink.Click += ( sender, args ) => this.OnSeeEnhancedSourceCodeClick(
                enhancedCodeElement,
                dismissSessionAction );

            // The 22-unit left margin indents the link away from the left edge, which group lines
            // leave for their icon.
            TextBlock seeenhancedSourceCodeTextBlock = new TextBlock
                                                           {
                                                               HorizontalAlignment = HorizontalAlignment.Left,
                                                               Margin = new Thickness( 22, 5, 0, 0 )
                                                           };
            seeenhancedSourceCodeTextBlock.Inlines.Add( seeEnhancedSourceCodeHyperlink );
            contents.Add( seeenhancedSourceCodeTextBlock );

            return contents;
        }

        [ExceptionHandler]
        private void OnSeeEnhancedSourceCodeClick(
            EnhancedCodeElement enhancedCodeElement,
            Action dismissSessionAction )
        {
            // Closes the tooltip first, so it is already gone when a message box or the external
            // process shows up.
            if ( dismissSessionAction != null )
            {
                dismissSessionAction();
            }

            // The project's output file and the declaration's documentation key become the two
            // values placed in the command line.
            Project project = this.modelService.FindProject( enhancedCodeElement.Declaration );

            string assemblyPath = project.GetProjectOutputName();

            string documentCommentKey = enhancedCodeElement.Declaration.GetXmlDocKey();

            string arguments = null;
            string decompiler;

            // An empty or null tool path shows an information box, opens the options page so the
            // path can be set, and stops.
            if ( string.IsNullOrEmpty( this.options.GeneralOptions.DecompilerPath ) )
            {
                Guid clsid = new Guid();
                int result;
                this.shell.ShowMessageBox(
                    0,
                    ref clsid,
                    "PostSharp 2.1",
                    'T' + @"o see enhanced source code, you must install an external decompiler (ILSpy, dotPeek, Reflector) and specify the installation path in PostSharp options.",
                    null,
                    0,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                    OLEMSGICON.OLEMSGICON_INFO,
                    1, // High severity.
                    out result );

                this.options.ShowGeneralOptionsPage();

                return;
            }
            else
            {
                // The tool is picked by file name alone, compared in lower case. A path ending in
                // a file whose name lower-cases to the second case label yields
                // "\"<assemblyPath>\" \"/navigateTo:<key>\"". A name that matches no label leaves
                // arguments null.
                decompiler = Path.GetFileNameWithoutExtension( this.options.GeneralOptions.DecompilerPath );

                if ( !string.IsNullOrEmpty( decompiler ) )
                {
                    switch ( decompiler.ToLowerInvariant() )
                    {
                        case "dotpeek":
                            arguments = string.Format( "\"/select={0}!{1}\"", assemblyPath, documentCommentKey );
                            break;

                        case "ilspy":
                            arguments = string.Format(
                                "\"{0}\" \"/navigateTo:{1}\"",
                                assemblyPath,
                                documentCommentKey );
                            break;

                        case "reflector":
                            arguments = string.Format( "\"/select:{1}\" \"{0}\"", assemblyPath, documentCommentKey );
                            break;
                    }
                }

                // An unrecognized tool name and a path to a missing file both produce the same
                // warning and open the options page. Execution continues only when the arguments
                // are set and the file exists.
                if (arguments == null || !File.Exists(this.options.GeneralOptions.DecompilerPath))
                {
                    Guid clsid = new Guid();
                    int result;
                    this.shell.ShowMessageBox(
                        0,
                        ref clsid,
                        "PostSharp 2.1",
                        'T' + @"he path to the decompiler is invalid, or does not point to a known decompiler.",
                        null,
                        0,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                        OLEMSGICON.OLEMSGICON_WARNING,
                        1, // High severity.
                        out result );

                    this.options.ShowGeneralOptionsPage();

                    return;
                }
            }

            // The doubled braces in the format string print literal braces, so the traced command
            // line appears inside { }.
            Trace.TraceInformation(
                "Opening {0} with command line {{{1}}}.",
                decompiler,
                arguments );

            try
            {
                // Any exception thrown while starting the process is caught below. Its message is
                // shown to the user and the options page opens.
                Process.Start(
                    this.options.GeneralOptions.DecompilerPath,
                    arguments );
            }
            catch ( Exception ex )
            {
                Guid clsid = new Guid();
                int result;
                this.shell.ShowMessageBox(
                    0,
                    ref clsid,
                    "PostSharp 2.1",
                    "Cannot start the decompiler: " + ex.Message,
                    null,
                    0,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                    OLEMSGICON.OLEMSGICON_WARNING,
                    1, // High severity.
                    out result );

                this.options.ShowGeneralOptionsPage();
            }
        }

        /// <summary>
        /// Depth-first search that returns the element's own Declaration, or else the first
        /// non-null declaration found among its children in order. It returns null when the whole
        /// subtree has none.
        /// </summary>
        private static DeclarationInfo FindDeclaration( EnhancedCodeElement enhancedCodeElement )
        {
            if ( enhancedCodeElement.Declaration != null )
            {
                return enhancedCodeElement.Declaration;
            }

            foreach ( EnhancedCodeElement child in enhancedCodeElement.Children )
            {
                DeclarationInfo result = FindDeclaration( child );
                if ( result != null )
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds one group to roots: the icon docked on the left and a vertical StackPanel filling
        /// the rest. It returns that panel's Children for the caller to fill with lines. Groups
        /// after the first get a 5-unit top margin, so the first group sits flush with the top of
        /// the tooltip.
        /// </summary>
        private static UIElementCollection AddGroup( IList roots )
        {
            DockPanel panel = new DockPanel();

            if ( roots.Count > 0 )
            {
                panel.Margin = new Thickness( 0, 5, 0, 0 );
            }

            // A new Image is built that reuses the resource image's Source, because a WPF element
            // can have only one parent and the resource instance cannot be added to several
            // groups.
            Image image = new Image
                              {
                                  Source = ( (Image) XamlResources.Instance["PostSharpIcon16"] ).Source,
                                  Margin = new Thickness( 0, 5, 5, 0 ),
                                  VerticalAlignment = VerticalAlignment.Top
                              };
            image.SetValue( DockPanel.DockProperty, Dock.Left );

            StackPanel linesPanel = new StackPanel();

            panel.Children.Add( image );
            panel.Children.Add( linesPanel );

            roots.Add( panel );

            return linesPanel.Children;
        }

        /// <summary>
        /// Writes the lines for one element, then recurses into its Children whether or not the
        /// element itself has aspects.
        /// </summary>
        private static void AddDeclarationText(
            List<object> items,
            EnhancedCodeElement enhancedCodeElement,
            string declarationName,
            ILanguageAdapter languageAdapter,
            NavigateCallback navigateCallback )
        {
            if ( enhancedCodeElement.Aspects != null )
            {
                // Each entry in Aspects must be either a JoinPointInfo or an AspectTargetInfo. Any
                // other type fails the cast in the else branch.
                List<JoinPointInfo> join
                    = new List<JoinPointInfo>( enhancedCodeElement.Aspects.Count );

                List<AspectTargetInfo> aspectTargets = new List<AspectTargetInfo>( enhancedCodeElement.Aspects.Count );

                // Gathers the aspect class and advice declarations of every join point on this
                // element. An aspect target is drawn only when its aspect class is not already
                // among them.
                List<DeclarationInfo> implementationDeclarations
                    = new List<DeclarationInfo>( enhancedCodeElement.Aspects.Count );

                foreach ( IAspectReference reference in enhancedCodeElement.Aspects )
                {
                    JoinPointInfo jointPoint = reference as JoinPointInfo;
                    if ( jointPoint != null )
                    {
                        join.Add( jointPoint );
                        implementationDeclarations.Add( jointPoint.AspectClass.AspectClassDeclaration );
                        implementationDeclarations.Add( jointPoint.Advice.AdviceDeclaration );
                    }
                    else
                    {
                        aspectTargets.Add( (AspectTargetInfo) reference );
                    }
                }

                // Ordering by Ordinal places join points that share a target and advice next to
                // each other. AddJoinPointText relies on that order to merge them under one title.
                join.Sort( ( a, b ) => a.Ordinal.CompareTo( b.Ordinal ) );

                // These two locals carry state from one AddJoinPointText call to the next through
                // ref parameters: the last join point drawn and the group it went into. Being
                // locals, they restart for each element.
                JoinPointInfo previousJoinPoint = null;
                UIElementCollection itemsCollection = null;
                foreach ( JoinPointInfo joinPoint in join )
                {
                    AddJoinPointText(
                        items,
                        enhancedCodeElement.Declaration,
                        declarationName,
                        joinPoint,
                        languageAdapter,
                        navigateCallback,
                        ref previousJoinPoint,
                        ref itemsCollection );
                }


                foreach ( AspectTargetInfo target in aspectTargets )
                {
                    if ( !implementationDeclarations.Contains( target.AspectClass.AspectClassDeclaration ) )
                    {
                        AddTargetText(
                            items,
                            enhancedCodeElement.Declaration,
                            declarationName,
                            target,
                            languageAdapter,
                            navigateCallback );
                    }
                }
            }


            foreach ( EnhancedCodeElement child in enhancedCodeElement.Children )
            {
                AddDeclarationText( items, child, child.DisplayName, languageAdapter, navigateCallback );
            }
        }

        /// <summary>
        /// Starts a new group with a title line unless this join point has the same AspectTarget
        /// and Advice (compared with !=) as the previous one. In that case only its description is
        /// added to the existing group. Example: join points A, A, B with the same target give two
        /// groups, and the first holds two description lines.
        /// </summary>
        private static void AddJoinPointText(
            IList roots,
            DeclarationInfo declaration,
            string elementName,
            JoinPointInfo joinPoint,
            ILanguageAdapter languageAdapter,
            NavigateCallback navigateCallback,
            ref JoinPointInfo previousJoinPoint,
            ref UIElementCollection itemsCollection )
        {
            if ( previousJoinPoint == null ||
                 previousJoinPoint.AspectTarget != joinPoint.AspectTarget ||
                 previousJoinPoint.Advice != joinPoint.Advice )
            {
                itemsCollection = AddGroup( roots );

                TextBlock titleTextBlock = new TextBlock
                                               {
                                                   TextWrapping = TextWrapping.WrapWithOverflow,
                                                   FontFamily = fontFamily,
                                                   Foreground = Brushes.Black
                                               };

                Hyperlink hyperlink = new Hyperlink(
                    new Run( languageAdapter.GetClassViewName( joinPoint.Advice.AdviceDeclaration, ClassViewNameOptions.IgnoreNamespaces ) )
                        {
                            FontWeight = FontWeights.Bold
                        } );

                hyperlink.Click += ( sender, args ) =>
                                   navigateCallback( joinPoint.Advice.AdviceDeclaration );

                // With every option shown, the title reads "Method is enhanced by Advice (provided
                // by aspect Aspect applied on type Target).", and each name is a link.
                titleTextBlock.Inlines.Add( elementName + " is enhanced by " );
                titleTextBlock.Inlines.Add( hyperlink );

                // Optionally, show additional information.
                bool showAspectClass = !joinPoint.AspectClass.AspectClassDeclaration.Equals(
                    joinPoint.Advice.AdviceDeclaration );

                // The target is named only when it differs from the declaration being described. A
                // null declaration hides it.
                bool showTarget = declaration != null && !joinPoint.AspectTarget.AspectInstance.TargetDeclaration.Equals(
                    declaration );


                if ( showAspectClass || showTarget )
                {
                    titleTextBlock.Inlines.Add( " (" );

                    if ( showAspectClass )
                    {
                        Hyperlink aspectClassHyperlink =
                            new Hyperlink(
                                new Run(
                                    languageAdapter.GetClassViewName( joinPoint.AspectClass.AspectClassDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) );
                        aspectClassHyperlink.Click +=
                            ( sender, args ) => navigateCallback( joinPoint.AspectClass.AspectClassDeclaration );

                        titleTextBlock.Inlines.Add( "provided by aspect " );
                        titleTextBlock.Inlines.Add( aspectClassHyperlink );
                    }

                    if ( showTarget )
                    {
                        if ( showAspectClass )
                        {
                            titleTextBlock.Inlines.Add( " " );
                        }

                        Hyperlink targetHyperLink =
                            new Hyperlink(
                                new Run(
                                    languageAdapter.GetClassViewName( joinPoint.AspectTarget.AspectInstance.TargetDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) );
                        targetHyperLink.Click +=
                            ( sender, args ) => navigateCallback( joinPoint.AspectTarget.AspectInstance.TargetDeclaration );

                        // The kind's enum name is lower-cased for the sentence, so Type becomes
                        // "type".
                        titleTextBlock.Inlines.Add(
                            "applied on " + joinPoint.AspectTarget.AspectInstance.TargetDeclaration.Kind.
                                                          ToString().
                                                          ToLower() + " " );
                        titleTextBlock.Inlines.Add( targetHyperLink );
                    }

                    titleTextBlock.Inlines.Add( ")" );
                }

                titleTextBlock.Inlines.Add( "." );

                itemsCollection.Add( titleTextBlock );
            }


            {
                // An empty or null description adds no line. Trailing periods are removed and one
                // is added back, so "Logs calls.." becomes "Logs calls.".
                if ( !string.IsNullOrEmpty( joinPoint.Description ) )
                {
                    TextBlock descriptionTextBlock = new TextBlock
                                                         {
                                                             FontSize = 10.5,
                                                             FontFamily = fontFamily,
                                                             Foreground = Brushes.Gray
                                                         };
                    descriptionTextBlock.Inlines.Add( joinPoint.Description.TrimEnd( QuickInfoContentService.trimDot )
                                                      + "." );

                    itemsCollection.Add( descriptionTextBlock );
                }

                // Updated for every join point, including merged ones, so the comparison on the
                // next call is always against the item just before it.
                previousJoinPoint = joinPoint;
            }
        }

        /// <summary>
        /// Always starts its own group. The group holds a title such as "Method is target of Aspect
        /// (applied on type T)." and a gray note that this aspect may affect only the element's
        /// members.
        /// </summary>
        private static void AddTargetText(
            IList roots,
            DeclarationInfo declaration,
            string elementName,
            AspectTargetInfo target,
            ILanguageAdapter languageAdapter,
            NavigateCallback navigateCallback )
        {
            UIElementCollection itemsCollection = AddGroup( roots );

            {
                TextBlock descriptionTextBlock = new TextBlock
                                                     {
                                                         TextWrapping = TextWrapping.WrapWithOverflow,
                                                         FontFamily = fontFamily,
                                                         Foreground = Brushes.Black
                                                     };

                Hyperlink aspectHyperLink =
                    new Hyperlink(
                        new Run(
                            languageAdapter.GetClassViewName( target.AspectClass.AspectClassDeclaration, ClassViewNameOptions.IgnoreNamespaces ) )
                            {
                                FontWeight = FontWeights.Bold
                            } );
                aspectHyperLink.Click +=
                    ( sender, args ) => navigateCallback( target.AspectClass.AspectClassDeclaration );

                descriptionTextBlock.Inlines.Add( elementName + " is target of " );
                descriptionTextBlock.Inlines.Add( aspectHyperLink );

                // As with join points, the target is named only when it differs from the described
                // declaration and that declaration is not null.
                bool showAspectTarget = declaration != null &&
                                        !target.AspectInstance.TargetDeclaration.Equals( declaration );

                if ( showAspectTarget )
                {
                    descriptionTextBlock.Inlines.Add( " (" );

                    Hyperlink targetHyperLink =
                        new Hyperlink(
                            new Run(
                                languageAdapter.GetClassViewName( target.AspectInstance.TargetDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) );
                    targetHyperLink.Click +=
                        ( sender, args ) => navigateCallback( target.AspectInstance.TargetDeclaration );

                    descriptionTextBlock.Inlines.Add(
                        "applied on " + target.AspectInstance.TargetDeclaration.Kind.
                                               ToString().
                                               ToLower() + " " );
                    descriptionTextBlock.Inlines.Add( targetHyperLink );

                    descriptionTextBlock.Inlines.Add( ")" );
                }

                descriptionTextBlock.Inlines.Add( "." );

                itemsCollection.Add( descriptionTextBlock );
            }

            {
                TextBlock descriptionTextBlock = new TextBlock
                                                     {
                                                         FontSize = 10.5,
                                                         FontFamily = fontFamily,
                                                         Foreground = Brushes.Gray
                                                     };
                // The element name is lower-cased here, so a top-level label such as "Type" reads
                // "this type".
                descriptionTextBlock.Inlines.Add(
                    string.Format( "This aspect does not modify directly this {0}, but may affect its members.", elementName.ToLowerInvariant() ) );

                itemsCollection.Add( descriptionTextBlock );
            }
        }
    }
}
