/*
 * Builds the WPF content of an editor quick-info tooltip that tells how aspects enhance a code
 * element and its children, and can open an external tool on the element's compiled assembly.
 * GetQuickInfoContent walks the element tree through AddDeclarationText, which sorts and groups
 * join points into icon-headed panels through AddJoinPointText and AddGroup, adds aspect-target
 * blocks through AddTargetText, and then recurses into children. Hyperlinks in the text call a
 * navigation callback that jumps to declarations through the code location service. A final link
 * runs a handler that resolves the project output and a documentation key, picks an executable and
 * its arguments from the options or the registry, and starts a process.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using EnvDTE;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Resources;
using PostSharp.VisualStudio.Services.DataSources;
using PostSharp.VisualStudio.Model.Code;

#endregion

namespace PostSharp.VisualStudio.Services
{
#pragma warning disable 1591
    internal class QuickInfoContentService : IQuickInfoContentService
    {
        /// <summary>
        /// Shared by every text block built here; the part after the comma is a fallback family,
        /// used when the first one isn't available.
        /// </summary>
        private static readonly FontFamily fontFamily = new FontFamily("Segoe UI, MS UI Gothic");
        private readonly ICodeLocationService codeLocationService;
        private readonly ILanguageAdapterFactory languageAdapterFactory;
        private readonly IOptionsService options;
        private readonly IModelService modelService;
        private IVsUIShell shell;


        /// <summary>
        /// All five collaborators are resolved from the site once, and every later call uses these
        /// stored references.
        /// </summary>
        public QuickInfoContentService( IServiceProvider site )
        {
            ServiceProviderHelper.GetService<ICodeLocationService>( site, out this.codeLocationService );
            ServiceProviderHelper.GetService<ILanguageAdapterFactory>( site, out this.languageAdapterFactory );
            ServiceProviderHelper.GetService<IOptionsService>( site, out this.options );
            ServiceProviderHelper.GetService<IModelService>(site, out this.modelService);
            ServiceProviderHelper.GetService<IVsUIShell>( site, out this.shell );
        }

        /// <summary>
        /// Returns a flat list of top-level UI elements in display order: one panel per join-point
        /// group or aspect target found anywhere in the element tree, followed by the link block.
        /// The dismiss action is only passed on to the link's click handler.
        /// </summary>
        public IList<object> GetQuickInfoContent( EnhancedCodeElement enhancedCodeElement, Action dismissSessionAction )
        {
            // A single adapter, chosen from the top-level declaration, formats names for the whole
            // tree, children included. That declaration is also dereferenced on the next call, so
            // it must be set here, whereas children may lack one.
            ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( enhancedCodeElement.Declaration );
            List<object> roots = new List<object>();


            // The top level is labelled with its declaration kind as text, while children use
            // their display names. The callback asks the location service for a position and does
            // nothing when none is found.
            AddDeclarationText( roots, enhancedCodeElement, enhancedCodeElement.Declaration.Kind.ToString(),  languageAdapter, ( declaration) =>  {
                ICodePosition position = this.codeLocationService.GetCodePosition( declaration );
                if (position != null)
                {
                    position.NavigateTo();
                }
            } );

            // Added after all aspect groups, so it always closes the tooltip content.
            Hyperlink seeDecompileLink = new Hyperlink( new Run( "See enhanced source code." ) );
            seeDecompileLink.Foreground = Brushes.ForestGreen;
            
            seeDecompileLink.Click += (sender, args) =>
                {
                    OnSeeEnhancedSourceCodeClick( enhancedCodeElement, dismissSessionAction );
                };

            // Indented 22 units from the left and spaced 5 units below the last group.
            TextBlock seeDecompileTextBlock = new TextBlock { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(22.0, 5.0, 0.0, 0.0)};
            seeDecompileTextBlock.Inlines.Add( seeDecompileLink );
            roots.Add( seeDecompileTextBlock );

            return roots;
        }

        [ExceptionHandler]
        private void OnSeeEnhancedSourceCodeClick( EnhancedCodeElement enhancedCodeElement, Action dismissSessionAction )
        {
            // As we will leave the current thread, we should reset the dismissal timer.
            if (dismissSessionAction != null)
            {
                dismissSessionAction();
            }

            // The project is found from the declaration through the model service; its output name
            // becomes the assembly path, handed to the external tool together with the
            // declaration's documentation key.
            Project project = this.modelService.FindProject( enhancedCodeElement.Declaration );
            string assemblyPath = project.GetProjectOutputName();
            string xmlDocKey = enhancedCodeElement.Declaration.GetXmlDocKey();

            string commandLine;
            string decompiler;
            // When no executable is found, nothing is started: the user is told an external tool
            // is needed, and the general options page opens so a path can be set.
            if (!FindDecompiler(xmlDocKey, assemblyPath, out commandLine, out decompiler))
            {
                Guid clsId = Guid.Empty;
                int result;
                this.shell.ShowMessageBox(0, ref clsId, "PostSharp 2.1", "To see enhanced source code, you must install an external decompiler (ILSpy, dotPeek, Reflector) and specify the installation path in PostSharp options.", null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_INFO, 1, out result);
                this.options.ShowGeneralOptionsPage();
                return;
            }


            try
            {
                // Any exception thrown while starting the process is shown with its message, and
                // the options page then opens, as on the not-found path.
                Process.Start( decompiler, commandLine );
            }
            catch ( Exception e )
            {
                Guid clsId = Guid.Empty;
                int result;
                this.shell.ShowMessageBox( 0, ref clsId, "PostSharp 2.1",
                                           "Cannot start the decompiler: " + e.Message,
                                           null, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                                           OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                                           OLEMSGICON.OLEMSGICON_WARNING, 1, out result );
                this.options.ShowGeneralOptionsPage();
            }
        }


        /// <summary>
        /// Finds the decompiler in the PostSharp options and return the command line to execute it.
        /// </summary>
        /// <returns><c>true</c> if a decompiler was found, otherwise <c>false</c>.</returns>
        private bool FindDecompiler(string xmlDocKey, string assembly, out string commandLine, out string decompiler)
        {
            commandLine = null;
            // The configured path is used when it is non-empty and names an existing file;
            // otherwise the method falls back to an install directory read from a fixed registry
            // key.
            decompiler = this.options.GeneralOptions.DecompilerPath;

            if (string.IsNullOrEmpty(decompiler) || !File.Exists(this.options.GeneralOptions.DecompilerPath))
            {
                // Try to find dotPeek.
                decompiler = null;
                // Registry.GetValue gives null here when the key or the value is missing, and the
                // as cast turns a non-string value into null, so each of these cases skips the
                // fallback.
                string dotPeekInstallPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\JetBrains\dotPeek\v1.0", "InstallDir", null) as string;
               
                if (dotPeekInstallPath != null)
                {
                    string dotPeekPath = Path.Combine( dotPeekInstallPath, "dotpeek.exe" );
                    if (File.Exists( dotPeekPath ))
                    {
                        decompiler = dotPeekPath;
                    }
                }
            }

            if ( decompiler != null )
            {
                // Matching uses the file name without extension, lower-cased, so the folder, the
                // extension and letter case don't matter.
                switch ( Path.GetFileNameWithoutExtension( decompiler ).ToLowerInvariant() )
                {
                    // Example: assembly A and key K give the single quoted argument /select=A!K,
                    // with the assembly first.
                    case "dotpeek":

                        // dotPeek needs the ! instead of :.
                        commandLine = string.Format( "\"/select={1}!{0}\"", xmlDocKey , assembly );
                        break;

                    case "ilspy":
                        // Gives two quoted arguments: the assembly path, then /navigateTo:
                        // followed by the key.
                        commandLine = string.Format(@"""{1}"" ""/navigateTo:{0}""", xmlDocKey, assembly);
                        break;

                    case "reflector":
                        // Gives the quoted key option first, then the quoted assembly path.
                        commandLine = string.Format(@"""/select:{0}"" ""{1}""" , xmlDocKey, assembly);
                        break;

                }
            }

            // True whenever a path was chosen, even when no argument format matched its name and
            // commandLine is still null.
            return decompiler != null;
        }

        /// <summary>
        /// Pre-order depth-first search: returns the element's own declaration if set, otherwise
        /// the first non-null one found among its children in order, or null when the subtree has
        /// none.
        /// </summary>
        private static DeclarationInfo FindDeclaration(EnhancedCodeElement enhancedCodeElement)
        {
            if (enhancedCodeElement.Declaration != null)
                return enhancedCodeElement.Declaration;
            
            foreach ( var child in enhancedCodeElement.Children )
            {
                DeclarationInfo declarationInfo = FindDeclaration(child);
                if (declarationInfo != null)
                    return declarationInfo;
            }

            return null;
        }


        /// <summary>
        /// Appends a panel with the icon docked left and an empty stack to its right, and returns
        /// that stack's children so callers add their text beside the icon. Only groups after the
        /// first get a 5-unit top margin, because the count is checked before this panel is added.
        /// </summary>
        private static UIElementCollection AddGroup( IList roots )
        {
            DockPanel dockPanel = new DockPanel();

            if (roots.Count > 0)
            {
                dockPanel.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
            }
            
            
            Image icon = new Image();
            icon.SetValue(DockPanel.DockProperty, Dock.Left);
            // Only the Source of the resource image is reused; a new Image element is created for
            // each group.
            icon.Source = ((Image) XamlResources.Instance["PostSharpIcon16"]).Source;
            icon.Margin = new Thickness(0.0, 5.0, 5.0, 0.0);
            icon.VerticalAlignment = VerticalAlignment.Top;

            StackPanel stackPanel = new StackPanel();

            dockPanel.Children.Add( icon );
            dockPanel.Children.Add( stackPanel );

            roots.Add( dockPanel );

            return stackPanel.Children;
        }


        /// <summary>
        /// Emits text for one element and then recurses through all descendants depth-first into
        /// the same flat list, so a child's groups follow its parent's. Join points come first,
        /// sorted by ordinal, then aspect targets in their original order.
        /// </summary>
        private static void AddDeclarationText(List<object> items, EnhancedCodeElement enhancedCodeElement, string declarationName, ILanguageAdapter languageAdapter, NavigateCallback navigateCallback)
        {
            if (enhancedCodeElement.Aspects != null)
            {
                var joinPoints = new List<JoinPointInfo>(enhancedCodeElement.Aspects.Count);
                var targets = new List<AspectTargetInfo>(enhancedCodeElement.Aspects.Count);
                // Capacities match the aspect count; sections can grow past it, since each join
                // point adds two declarations.
                var sections = new List<DeclarationInfo>( enhancedCodeElement.Aspects.Count );

                // First pass, group info (join points are easier to sort).
                foreach ( IAspectReference aspect in enhancedCodeElement.Aspects )
                {
                    JoinPointInfo joinPoint = aspect as JoinPointInfo;
                    if ( joinPoint != null )
                    {
                        joinPoints.Add( joinPoint );
                        // Records the aspect class and the advice declaration of each join point,
                        // so that targets of the same aspects can be skipped below.
                        sections.Add(joinPoint.AspectClass.AspectClassDeclaration);
                        sections.Add(joinPoint.Advice.AdviceDeclaration);
                    }
                    else
                    {
                        // Every reference that isn't a join point is cast to AspectTargetInfo; any
                        // other type of reference would throw InvalidCastException here.
                        targets.Add( (AspectTargetInfo) aspect );
                    }
                }


                // Sort join points
                joinPoints.Sort( ( a, b ) => a.Ordinal.CompareTo( b.Ordinal ) );

                // Both are passed by reference so that consecutive join points with the same
                // target and advice share one group; they start fresh for each element, so a group
                // never spans elements.
                JoinPointInfo previousJoinPoint = null;
                UIElementCollection currentGroup = null;

                // Convert join points to text.
                foreach (JoinPointInfo joinPoint in joinPoints)
                {
                    AddJoinPointText(items, enhancedCodeElement.Declaration, declarationName, joinPoint, languageAdapter, navigateCallback, ref previousJoinPoint, ref currentGroup);
                }

                // Convert targets to text.
                foreach ( AspectTargetInfo target in targets )
                {
                    // A target is shown only when its aspect class is neither an aspect class nor
                    // an advice of any join point on this element; an aspect that already produced
                    // a join point here is covered by that group.
                    if (!sections.Contains(target.AspectClass.AspectClassDeclaration))
                    {
                        AddTargetText(items, enhancedCodeElement.Declaration, declarationName, target, languageAdapter, navigateCallback);
                    }
                }
            }



            // Second pass
            foreach ( EnhancedCodeElement childElement in enhancedCodeElement.Children )
            {
                AddDeclarationText( items, childElement, childElement.DisplayName, languageAdapter, navigateCallback );
            }
        }


        /// <summary>
        /// Starts a new group with a heading when this is the first join point, or when its target
        /// or advice differs from the previous one; otherwise only the description is appended to
        /// the current group. Example with ordinals 1, 2, 3 where 1 and 2 share target and advice:
        /// 1 opens a group, 2 adds just its description there, and 3 opens a second group.
        /// </summary>
        private static void AddJoinPointText(IList roots, DeclarationInfo declaration, string elementName, JoinPointInfo joinPoint, ILanguageAdapter languageAdapter, NavigateCallback navigateCallback, ref JoinPointInfo previousJoinPoint, ref UIElementCollection itemsCollection )
        {
            char[] trimDot = new[] {'.'};

            // Check whether we are in a new group.
            if ( previousJoinPoint == null ||
                previousJoinPoint.AspectTarget != joinPoint.AspectTarget ||
                previousJoinPoint.Advice != joinPoint.Advice
                )
            {
                // We are in a new group.
                itemsCollection = AddGroup( roots );

                // The heading reads: element name, "is enhanced by", the bold advice link, an
                // optional parenthesis, then a final period.
                TextBlock joinPointTextBlock = new TextBlock { TextWrapping = TextWrapping.WrapWithOverflow, FontFamily = fontFamily, Foreground = Brushes.Black};


                // Class view name.
                Hyperlink adviceLink = new Hyperlink( new Run( languageAdapter.GetClassViewName( joinPoint.Advice.AdviceDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ){ FontWeight = FontWeights.Bold} );
                adviceLink.Click += ( sender, args ) =>
                    {
                        navigateCallback(joinPoint.Advice.AdviceDeclaration);
                    };

                joinPointTextBlock.Inlines.Add(elementName + " is enhanced by ");
                joinPointTextBlock.Inlines.Add(adviceLink);

                // If aspect and advice are different, now is the time to mention the aspect.
                bool aspectAndAdviceAreDifferent = !joinPoint.AspectClass.AspectClassDeclaration.Equals( joinPoint.Advice.AdviceDeclaration );

                // If the target corresponds to an aspect instance that was inherited from the parent.
                bool aspectTargetIsDifferent = declaration != null && !joinPoint.AspectTarget.AspectInstance.TargetDeclaration.Equals( declaration );

                // The parenthesis appears only when the aspect class differs from the advice
                // declaration, or when a known declaration differs from the aspect instance's
                // target; a null declaration never counts as different.
                if (aspectAndAdviceAreDifferent || aspectTargetIsDifferent )
                {
                    

                    joinPointTextBlock.Inlines.Add( " (" );

                    if ( aspectAndAdviceAreDifferent )
                    {
                        Hyperlink aspectClassLink = new Hyperlink(
                            new Run(
                                languageAdapter.GetClassViewName( joinPoint.AspectClass.AspectClassDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) );
                        aspectClassLink.Click += ( sender, args ) =>
                            {
                                navigateCallback( joinPoint.AspectClass.AspectClassDeclaration );
                            };

                        joinPointTextBlock.Inlines.Add("provided by aspect " );
                        joinPointTextBlock.Inlines.Add( aspectClassLink );
                    }

                    if (aspectTargetIsDifferent)
                    {
                        // The space separates the two clauses only when both are present, as in
                        // "(provided by aspect A applied on <kind> T)".
                        if (aspectAndAdviceAreDifferent)
                        {
                            joinPointTextBlock.Inlines.Add(" ");
                        }
                        Hyperlink aspectTargetLink = new Hyperlink(
                            new Run(
                                languageAdapter.GetClassViewName( joinPoint.AspectTarget.AspectInstance.TargetDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) );
                        aspectTargetLink.Click += ( sender, args ) =>
                            {
                                navigateCallback( joinPoint.AspectTarget.AspectInstance.TargetDeclaration );
                            };

                        // The declaration kind's enum name is lower-cased to form the phrase.
                        joinPointTextBlock.Inlines.Add("applied on " + joinPoint.AspectTarget.AspectInstance.TargetDeclaration.Kind.ToString().ToLower() + " ");
                        joinPointTextBlock.Inlines.Add( aspectTargetLink );
                    }

                    joinPointTextBlock.Inlines.Add(")");
                }

                joinPointTextBlock.Inlines.Add(".");

                itemsCollection.Add( joinPointTextBlock);
            }


            // Description
            if ( !string.IsNullOrEmpty( joinPoint.Description ) )
            {
                TextBlock descriptionTextBlock = new TextBlock { FontSize = 10.5, FontFamily = fontFamily, Foreground = Brushes.Gray };
                // Trailing dots are trimmed and exactly one is added, so "Logs calls" and "Logs
                // calls..." both show as "Logs calls.".
                descriptionTextBlock.Inlines.Add(joinPoint.Description.TrimEnd( trimDot ) + "." );
                itemsCollection.Add(descriptionTextBlock);
            }


            // Always updated, so the next call compares against this join point whether or not it
            // opened a group.
            previousJoinPoint = joinPoint;
        }

        /// <summary>
        /// Each aspect target gets its own group, never merged with others, holding a heading with
        /// the bold aspect-class link and a gray note that members may be affected.
        /// </summary>
        private static void AddTargetText( IList roots, DeclarationInfo declaration, string elementName, AspectTargetInfo target, ILanguageAdapter languageAdapter, NavigateCallback navigateCallback )
        {
            UIElementCollection itemsCollection = AddGroup( roots );
            TextBlock textBlock = new TextBlock { TextWrapping = TextWrapping.WrapWithOverflow, FontFamily = fontFamily, Foreground = Brushes.Black};

            // Class view name.
            Hyperlink aspectLink = new Hyperlink(
                new Run( languageAdapter.GetClassViewName( target.AspectClass.AspectClassDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) {FontWeight = FontWeights.Bold} );
            aspectLink.Click += (sender, args ) =>
                {
                    navigateCallback(target.AspectClass.AspectClassDeclaration);
                };


            textBlock.Inlines.Add(elementName + " is target of ");
            textBlock.Inlines.Add(aspectLink);

            // If the target corresponds to an aspect instance that was inherited from the parent.
            bool aspectTargetIsDifferent = declaration != null && !target.AspectInstance.TargetDeclaration.Equals( declaration );

            // As with join points, the parenthesis appears only for a known declaration that
            // differs from the instance's target.
            if ( aspectTargetIsDifferent )
            {
                textBlock.Inlines.Add( " (" );

                Hyperlink aspectTargetLink = new Hyperlink(
                    new Run( languageAdapter.GetClassViewName( target.AspectInstance.TargetDeclaration, ClassViewNameOptions.IgnoreNamespaces ) ) );
                aspectTargetLink.Click += ( sender, args ) =>
                    {
                        navigateCallback( target.AspectInstance.TargetDeclaration );
                    };

                textBlock.Inlines.Add( "applied on " + target.AspectInstance.TargetDeclaration.Kind.ToString().ToLower() + " " );
                textBlock.Inlines.Add( aspectTargetLink );
                textBlock.Inlines.Add( ")" );
            }

            textBlock.Inlines.Add( "." );
            itemsCollection.Add( textBlock );


            // Disclaimer
            TextBlock disclaimerTextBlock = new TextBlock { FontSize = 10.5, FontFamily = fontFamily, Foreground = Brushes.Gray };

            // The element name is lower-cased into the sentence; at the top level that name is the
            // declaration kind's text.
            disclaimerTextBlock.Inlines.Add( string.Format( "This aspect does not modify directly this {0}, but may affect its members.", elementName.ToLowerInvariant() ) );
            itemsCollection.Add( disclaimerTextBlock);
        }
    }
    #pragma warning restore 1591
}
