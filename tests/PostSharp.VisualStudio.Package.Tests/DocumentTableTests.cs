/*
 * Builds each IDE piece the document table's source talks to as a HostObject that answers only the
 * calls the source makes: the running-document table, the project-document tracker, the UI shell,
 * the automation model, the editor adapters and the workspace service. The test then shows two
 * document windows and checks which files the table answers. An empty MSBuild project on disk
 * gives the hierarchy a real project file. The fields hold the folder for the test, the
 * cookie-to-path map that the running-document table reads, and the window list that the shell
 * enumerates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE80;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    // The table of open documents that the editor's features ask (light bulb, markers, commands): the IDE's
    // running-document table tells the source that a document window is shown, the source creates the document from
    // the window on the IDE's main thread, and the table answers it by path.
    public sealed class DocumentTableTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each run gets its own folder, which
        /// Dispose removes with the project.
        /// </summary>
        private readonly string directory = Path.Combine( Path.GetTempPath(), "doctable-" + Guid.NewGuid().ToString( "N" ) );
        private readonly Microsoft.Build.Evaluation.Project msBuildProject;
        /// <summary>
        /// GetDocumentInfo of the fake running-document table looks paths up here, so a cookie that
        /// was never added throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<uint, string> runningDocuments = new Dictionary<uint, string>();
        /// <summary>
        /// ShowWindow adds to this list before raising the show event, so the new window is already
        /// listed when the source enumerates windows.
        /// </summary>
        private readonly List<IVsWindowFrame> documentWindows = new List<IVsWindowFrame>();

        public DocumentTableTests()
        {
            Directory.CreateDirectory( this.directory );
            var projectFile = Path.Combine( this.directory, "Shop.csproj" );
            File.WriteAllText( projectFile, "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003' ToolsVersion='4.0' />" );
            // The empty project is loaded into the global collection with Debug and AnyCPU as
            // global properties; Dispose unloads it so the collection does not keep it after the
            // test.
            this.msBuildProject = new Microsoft.Build.Evaluation.Project( ProjectRootElement.Open( projectFile ),
                                                                          new Dictionary<string, string> { ["Configuration"] = "Debug", ["Platform"] = "AnyCPU" },
                                                                          null, ProjectCollection.GlobalProjectCollection );
        }

        // A document window of the IDE: its caption, its document, its code window (view and text buffer) and its
        // automation object.
        private static IVsWindowFrame CreateWindowFrame( string caption, uint docCookie )
        {
            // The code window writes its single out value on every call: GetPrimaryView gets an
            // empty text view, and any other call, the buffer request, gets an empty text-lines
            // object.
            var codeWindow = HostObject<IVsCodeWindow>.Create( call =>
            {
                call.Out[0] = call.MethodName == "GetPrimaryView" ? HostObject<IVsTextView>.Create( _ => null ) : (object) HostObject<IVsTextLines>.Create( _ => null );
                return VSConstants.S_OK;
            } );
            var window = HostObject<EnvDTE.Window>.Create( _ => null );

            // GetProperty passes the property id first and takes the value from the second slot;
            // ids not listed answer E_NOTIMPL. The cookie is written as an int.
            return HostObject<IVsWindowFrame>.Create( call =>
            {
                switch ( (int) call.Args[0] )
                {
                    case (int) __VSFPROPID.VSFPROPID_Caption:
                        call.Out[1] = caption;
                        return VSConstants.S_OK;
                    case (int) __VSFPROPID.VSFPROPID_DocCookie:
                        call.Out[1] = (int) docCookie;
                        return VSConstants.S_OK;
                    case (int) __VSFPROPID.VSFPROPID_DocView:
                        call.Out[1] = codeWindow;
                        return VSConstants.S_OK;
                    case (int) __VSFPROPID.VSFPROPID_ExtWindowObject:
                        call.Out[1] = window;
                        return VSConstants.S_OK;
                    default:
                        return VSConstants.E_NOTIMPL;
                }
            } );
        }

        [Fact]
        public void AnswersTheCSharpDocumentOfAShownWindow()
        {
            // The IDE is a WPF application: its main thread, for the SDK's thread helper, is the one that created it.
            if ( System.Windows.Application.Current == null )
            {
                // Only one Application may exist in an AppDomain, so one is created only if no
                // earlier test created it.
                new System.Windows.Application();
            }

            var solution = new PsSolutionInfo( null );
            var hierarchy = IdeHost.CreateProjectHierarchy( this.msBuildProject.FullPath, "Shop" );
            var project = PsProjectInfo.CreateAsync( hierarchy, solution ).Result;
            solution.Projects.Add( project );

            var sourceFile = Path.Combine( this.directory, "OrderService.cs" );
            var textFile = Path.Combine( this.directory, "readme.txt" );
            // Cookie 1 is the C# file and cookie 2 the text file; ShowWindow is later passed the
            // same cookies.
            this.runningDocuments.Add( 1, sourceFile );
            this.runningDocuments.Add( 2, textFile );

            var runningDocumentTable = HostObject<IVsRunningDocumentTable>.Create( call =>
            {
                switch ( call.MethodName )
                {
                    case "AdviseRunningDocTableEvents":
                        call.Out[1] = 1u;
                        return VSConstants.S_OK;
                    // Writes the out values in signature order: flags 0, read locks 0, edit locks
                    // 1, the path looked up by cookie, the project hierarchy, the root item id and
                    // no document data.
                    case "GetDocumentInfo":
                        call.Out[1] = 0u;
                        call.Out[2] = 0u;
                        call.Out[3] = 1u;
                        call.Out[4] = this.runningDocuments[(uint) call.Args[0]];
                        call.Out[5] = hierarchy;
                        call.Out[6] = VSConstants.VSITEMID_ROOT;
                        call.Out[7] = IntPtr.Zero;
                        return VSConstants.S_OK;
                    default:
                        return VSConstants.S_OK;
                }
            } );
            // Every call, the advise included, reports 1 in the second slot as the sink's cookie.
            var trackProjectDocuments = HostObject<IVsTrackProjectDocuments2>.Create( call =>
            {
                call.Out[1] = 1u;
                return VSConstants.S_OK;
            } );

            // The IDE's windows and its enumeration of the document windows.
            var windows = HostObject<EnvDTE.Windows>.Create( call => call.MethodName == "get_Count" ? this.documentWindows.Count : (object) null );
            var ide = HostObject<DTE2>.Create( call => call.MethodName == "get_Windows" ? windows : null );
            var uiShell = HostObject<IVsUIShell>.Create( call =>
            {
                call.Out[0] = HostObject<IEnumWindowFrames>.Create( next =>
                {
                    // Next copies up to the requested count from the start of the window list into
                    // the caller's array and reports how many it copied. With two windows and a
                    // request for 10, it copies and reports 2.
                    var count = Math.Min( (int) (uint) next.Args[0], this.documentWindows.Count );
                    this.documentWindows.CopyTo( 0, (IVsWindowFrame[]) next.Args[1], 0, count );
                    next.Out[2] = (uint) count;
                    return VSConstants.S_OK;
                } );
                return VSConstants.S_OK;
            } );
            var buffer = IdeHost.CreateTextBuffer( "namespace Shop { class OrderService { } }" );
            // GetDocumentBuffer returns the same buffer for any window, so every document created
            // from a window reads the OrderService text.
            var editorAdapters = HostObject<IVsEditorAdaptersFactoryService>.Create( call => call.MethodName == "GetDocumentBuffer" ? buffer : null );
            var workspaceService = HostObject<IWorkspaceService>.Create( call => call.MethodName == "get_Solution" ? solution : null );

            var source = new DocumentTableSource( ide, uiShell, trackProjectDocuments, runningDocumentTable, new RoslynLanguageService(), workspaceService, editorAdapters );
            var table = new DocumentTable( source );
            var opened = new List<PsDocumentInfo>();
            table.DocumentOpened += ( sender, e ) => opened.Add( e.Document );

            // The IDE opens the two files and shows their windows.
            this.ShowWindow( source, CreateWindowFrame( "OrderService.cs", 1 ), 1 );
            this.ShowWindow( source, CreateWindowFrame( "readme.txt", 2 ), 2 );

            // The C# file resolves to a document of the Shop project. The text file gives null
            // even though its window was shown, and both the document list and the opened event
            // hold only the C# file.
            var document = table.GetDocumentInfo( sourceFile );
            Assert.NotNull( document );
            Assert.Equal( sourceFile, document.FileName );
            Assert.Same( project, document.Project );
            Assert.Null( table.GetDocumentInfo( textFile ) );
            Assert.Equal( new[] { sourceFile }, table.GetDocuments().Select( d => d.FileName ) );
            Assert.Equal( new[] { sourceFile }, opened.Select( d => d.FileName ) );
        }

        private void ShowWindow( DocumentTableSource source, IVsWindowFrame frame, uint docCookie )
        {
            this.documentWindows.Add( frame );
            ( (IVsRunningDocTableEvents) source ).OnBeforeDocumentWindowShow( docCookie, 1, frame );
        }

        public void Dispose()
        {
            ProjectCollection.GlobalProjectCollection.UnloadProject( this.msBuildProject );
            Directory.Delete( this.directory, true );
        }
    }
}
