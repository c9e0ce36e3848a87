/*
 * Fakes IDE interfaces that have no real implementation here. HostObject<T> is a remoting proxy:
 * it hands each interface call to a delegate as a HostCall, returns the delegate's result, and
 * passes back the call's Out array as the out and ref values. IdeHost builds from these a C#
 * project hierarchy with its automation project, a hierarchy that also answers build-property
 * reads, a project configuration, a text buffer and an open document. It also adds a Roslyn
 * workspace that loads a one-file project. Parallel test runs are off for the assembly because the
 * tests change process-wide state such as the service catalogue and environment variables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;
using System.IO;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell.Interop;

[assembly: Xunit.CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.VisualStudio.Package.Tests
{
    /// <summary>
    /// What the IDE hands the extension for a loaded C# project, answered by the test: the project node of the
    /// solution hierarchy, whose root gives the automation object of the project.
    /// </summary>
    internal static class IdeHost
    {
        public const string CSharpProjectKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";

        public static IVsHierarchy CreateProjectHierarchy( string projectFilePath, string name )
        {
            // Answers the automation project's name, path and kind getters; every other member
            // returns null.
            var dteProject = HostObject<EnvDTE.Project>.Create( call =>
            {
                switch ( call.MethodName )
                {
                    case "get_FileName":
                    case "get_FullName":
                        return projectFilePath;
                    case "get_Name":
                    case "get_UniqueName":
                        return name;
                    case "get_Kind":
                        return CSharpProjectKind;
                    default:
                        return null;
                }
            } );

            // GetProperty(item id, property id, out value) is answered only for the root item, by
            // writing the third slot; any other call or property gives E_NOTIMPL.
            return HostObject<IVsHierarchy>.Create( call =>
            {
                if ( call.MethodName == "GetProperty" && (uint) call.Args[0] == VSConstants.VSITEMID_ROOT )
                {
                    switch ( (int) call.Args[1] )
                    {
                        case (int) __VSHPROPID.VSHPROPID_ExtObject:
                            call.Out[2] = dteProject;
                            return VSConstants.S_OK;
                        case (int) __VSHPROPID.VSHPROPID_Name:
                            call.Out[2] = name;
                            return VSConstants.S_OK;
                    }
                }

                return VSConstants.E_NOTIMPL;
            } );
        }

        /// <summary>
        /// A project node that also stores build properties, the way the IDE's project systems do: evaluated values
        /// come from <paramref name="evaluatedValue"/> (property name, configuration name).
        /// </summary>
        public static IVsHierarchy CreateProjectHierarchyWithStorage( string projectFilePath, string name, Func<string, string, string> evaluatedValue )
        {
            // The wrapper answers GetPropertyValue itself. It forwards every other call by
            // reflection to the plain hierarchy, passing the Out array as arguments, so out values
            // written by the inner call come back as well.
            var hierarchy = CreateProjectHierarchy( projectFilePath, name );
            return HostObject<IVsHierarchy>.Create( call =>
            {
                if ( call.MethodName == "GetPropertyValue" )
                {
                    // The arguments are the property name and the configuration name, and the
                    // value goes to the fourth slot; a null value reports E_FAIL.
                    call.Out[3] = evaluatedValue( (string) call.Args[0], (string) call.Args[1] );
                    return call.Out[3] == null ? VSConstants.E_FAIL : VSConstants.S_OK;
                }

                return call.Method.Invoke( hierarchy, call.Out );
            }, typeof(IVsBuildPropertyStorage) );
        }

        /// <summary>A configuration of a project, as the IDE passes it to a property page.</summary>
        public static IVsCfg CreateConfiguration( string displayName, IVsHierarchy project )
        {
            // get_DisplayName writes its single out value, and GetProjectItem gives the project
            // and its root item id. The proxy can also be cast to IVsBrowseObject, which declares
            // GetProjectItem.
            return HostObject<IVsCfg>.Create( call =>
            {
                switch ( call.MethodName )
                {
                    case "get_DisplayName":
                        call.Out[0] = displayName;
                        return VSConstants.S_OK;
                    case "GetProjectItem":
                        call.Out[0] = project;
                        call.Out[1] = VSConstants.VSITEMID_ROOT;
                        return VSConstants.S_OK;
                    default:
                        return VSConstants.E_NOTIMPL;
                }
            }, typeof(IVsBrowseObject) );
        }

        /// <summary>The editor's buffer of a source text (the IDE's WPF text view cannot exist here).</summary>
        public static Microsoft.VisualStudio.Text.ITextBuffer CreateTextBuffer( string text )
        {
            // The snapshot answers only its Length, from the given text. The buffer returns that
            // snapshot and one property collection kept across calls, so properties stored on the
            // buffer persist.
            var snapshot = HostObject<Microsoft.VisualStudio.Text.ITextSnapshot>.Create( call => call.MethodName == "get_Length" ? text.Length : (object) null );
            var properties = new Microsoft.VisualStudio.Utilities.PropertyCollection();
            return HostObject<Microsoft.VisualStudio.Text.ITextBuffer>.Create( call => call.MethodName == "get_CurrentSnapshot" ? snapshot : call.MethodName == "get_Properties" ? properties : null );
        }

        /// <summary>A document open in the editor, on its buffer.</summary>
        public sealed class OpenDocument : Model.ProjectSystem.PsDocumentInfo
        {
            /// <summary>
            /// The adapters factory handed to the base returns the given buffer for
            /// GetDocumentBuffer; the other host objects are null.
            /// </summary>
            public OpenDocument( Microsoft.VisualStudio.Text.ITextBuffer buffer, Model.ProjectSystem.PsProjectInfo project, string fileName )
                : base( HostObject<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>.Create( call => call.MethodName == "GetDocumentBuffer" ? buffer : null ),
                        null, null, null, null, project, fileName, 1 )
            {
            }
        }

        /// <summary>The IDE's Roslyn workspace, on the default host services.</summary>
        public sealed class Workspace : VisualStudioWorkspace
        {
            public Workspace() : base( MefHostServices.DefaultHost )
            {
            }

            /// <summary>
            /// Navigation always fails, and no project maps to an IDE hierarchy.
            /// </summary>
            public override bool TryGoToDefinition( ISymbol symbol, Microsoft.CodeAnalysis.Project project, CancellationToken cancellationToken ) => false;

            public override IVsHierarchy GetHierarchy( ProjectId projectId ) => null;

            /// <summary>Loads a C# project of one source file, as the IDE loads the projects of the solution.</summary>
            public void AddProject( string projectFilePath, string sourceFilePath, string code )
            {
                var projectId = ProjectId.CreateNewId();
                // Each call adds a new solution with a single project named Shop that references
                // the core library. Its one document is loaded from the given text, under the
                // source file's name and path.
                this.OnSolutionAdded( SolutionInfo.Create( SolutionId.CreateNewId(), VersionStamp.Create(), projects: new[]
                {
                    ProjectInfo.Create( projectId, VersionStamp.Create(), "Shop", "Shop", LanguageNames.CSharp, projectFilePath,
                                        metadataReferences: new[] { MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) },
                                        documents: new[]
                                        {
                                            DocumentInfo.Create( DocumentId.CreateNewId( projectId ), Path.GetFileName( sourceFilePath ),
                                                                 loader: TextLoader.From( TextAndVersion.Create( SourceText.From( code ), VersionStamp.Create() ) ),
                                                                 filePath: sourceFilePath )
                                        } )
                } ) );
            }
        }
    }

    /// <summary>A call made on a <see cref="HostObject{T}"/>.</summary>
    internal sealed class HostCall
    {
        /// <summary>
        /// The interface method that was called, as reflection sees it.
        /// </summary>
        public System.Reflection.MethodInfo Method;
        public string MethodName;
        public object[] Args;
        /// <summary>
        /// Starts as a copy of Args. The answer writes out and ref values into it, and slots it
        /// leaves alone return the values that were passed in.
        /// </summary>
        public object[] Out;
    }

    /// <summary>An object of an IDE interface whose calls the test answers.</summary>
    internal sealed class HostObject<T> : RealProxy, IRemotingTypeInfo
    {
        /// <summary>
        /// Its value becomes the call's return value, so it has to be of the method's return type,
        /// such as an int HRESULT.
        /// </summary>
        private readonly Func<HostCall, object> answer;
        /// <summary>
        /// Extra interfaces the proxy reports it can be cast to.
        /// </summary>
        private readonly Type[] otherInterfaces;

        private HostObject( Func<HostCall, object> answer, Type[] otherInterfaces ) : base( typeof(T) )
        {
            this.answer = answer;
            this.otherInterfaces = otherInterfaces;
        }

        /// <summary>Creates the object; it also implements <paramref name="otherInterfaces"/>.</summary>
        public static T Create( Func<HostCall, object> answer, params Type[] otherInterfaces )
            => (T) new HostObject<T>( answer, otherInterfaces ).GetTransparentProxy();

        string IRemotingTypeInfo.TypeName { get; set; } = typeof(T).FullName;

        /// <summary>
        /// A cast succeeds to T, to any interface T derives from, and to any extra interface or its
        /// bases.
        /// </summary>
        bool IRemotingTypeInfo.CanCastTo( Type fromType, object o )
            => fromType.IsAssignableFrom( typeof(T) ) || Array.Exists( this.otherInterfaces, i => fromType.IsAssignableFrom( i ) );

        public override IMessage Invoke( IMessage msg )
        {
            var call = (IMethodCallMessage) msg;
            var args = call.Args;
            var hostCall = new HostCall { Method = (System.Reflection.MethodInfo) call.MethodBase, MethodName = call.MethodName, Args = args, Out = (object[]) args.Clone() };
            var result = this.answer( hostCall );
            // The answer's result and the whole Out array are returned as the call's return value
            // and out arguments.
            return new ReturnMessage( result, hostCall.Out, hostCall.Out.Length, call.LogicalCallContext, call );
        }
    }
}
