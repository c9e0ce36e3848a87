/*
 * Resolves the assemblies that a .NET Framework target can reference, for a platform object built
 * from a framework name and a processor architecture. When SDK reference directories are supplied,
 * the result comes only from scanning a directory list. That list holds those directories, their
 * Facades subfolders for targets 4.5 and later, and the WinMetadata folder if it exists. Without
 * SDK directories, the WinMetadata folder is scanned and the result is merged with assemblies
 * found by looking up a fixed list of full names in the global assembly cache. Runtime assemblies
 * go through the reference-assembly path rather than a separate lookup, and nothing is cached
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using PostSharp.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Platforms;

/// <summary>
/// Platform description for .NET Framework targets. Both boolean overrides return true
/// unconditionally, and assembly discovery combines the base class's directory scan with a global
/// assembly cache lookup.
/// </summary>
internal class NetFrameworkPlatformInfo : PlatformInfo
{
	/// <summary>
	/// Threshold compared against the target framework version to decide whether Facades subfolders
	/// are scanned. Version comparison treats an unset build number as lower, so 4.5 itself, 4.5.2
	/// and 4.6 are at or above it, while 4.0 is below.
	/// </summary>
	private readonly Version version45 = new Version(4, 5);

	/// <summary>
	/// Full display names probed one at a time in the global assembly cache, and only when no SDK
	/// reference directories are given. Each entry carries a name, a version and a public key token
	/// but no culture, and is wrapped as a Fusion-context name before lookup. Names missing from
	/// the cache are skipped rather than reported, so the list may hold entries that a given
	/// machine lacks. Array order sets the order of cache results before they are merged with the
	/// directory scan. A new entry must follow the same comma-separated format to be parsed by the
	/// wrapper.
	/// </summary>
	private static readonly string[] gacAssemblyFullNames = new string[]
	{
		"Accessibility, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"CustomMarshalers, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"ISymWrapper, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.CSharp, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.JScript, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.VisualBasic.Compatibility.Data, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.VisualBasic.Compatibility, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.VisualBasic, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.VisualC, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.VisualC.STLCLR, Version=2.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"mscorlib, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"PresentationBuildTasks, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"PresentationCore, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"PresentationFramework, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"ReachFramework, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"sysglobl, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Activities.Core.Presentation, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Activities, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Activities.DurableInstancing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Activities.Presentation, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.AddIn.Contract, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.AddIn, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.ComponentModel.Composition, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.ComponentModel.DataAnnotations, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Configuration, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Configuration.Install, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Core, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.DataSetExtensions, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.Entity.Design, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.Entity, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.Linq, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.OracleClient, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.Services.Client, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.Services.Design, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.Services, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Data.SqlXml, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Deployment, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Design, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Device, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.DirectoryServices.AccountManagement, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.DirectoryServices, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.DirectoryServices.Protocols, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Drawing.Design, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Drawing, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.EnterpriseServices, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IdentityModel, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.IdentityModel.Selectors, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.IO.Log, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Management, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Management.Instrumentation, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Messaging, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Numerics, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Printing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Runtime.Caching, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.DurableInstancing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Runtime.Remoting, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Runtime.Serialization, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Runtime.Serialization.Formatters.Soap, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ServiceModel.Activation, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ServiceModel.Activities, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ServiceModel.Channels, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ServiceModel.Discovery, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ServiceModel, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.ServiceModel.Routing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ServiceModel.Web, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ServiceProcess, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Speech, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Transactions, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Web.Abstractions, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.ApplicationServices, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.DataVisualization.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.DataVisualization, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Web.DynamicData.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.DynamicData, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.Entity.Design, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Web.Entity, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Web.Extensions.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.Extensions, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.Mobile, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Web.RegularExpressions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Web.Routing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Web.Services, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Windows.Forms.DataVisualization.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Windows.Forms.DataVisualization, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Windows.Forms, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Windows.Input.Manipulations, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Windows.Presentation, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Workflow.Activities, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Workflow.ComponentModel, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Workflow.Runtime, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.WorkflowServices, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Xaml, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Xml, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Xml.Linq, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"UIAutomationClient, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"UIAutomationClientsideProviders, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"UIAutomationProvider, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"UIAutomationTypes, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"WindowsBase, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"WindowsFormsIntegration, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"XamlBuildTask, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.Collections.Concurrent, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Collections, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ComponentModel.Annotations, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ComponentModel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ComponentModel.EventBasedAsync, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.Contracts, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.Debug, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.Tools, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.Tracing, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Dynamic.Runtime, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Globalization, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Linq, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Linq.Expressions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Linq.Parallel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Linq.Queryable, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.NetworkInformation, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Requests, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ObjectModel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection.Emit, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection.Emit.ILGeneration, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection.Emit.Lightweight, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Resources.ResourceManager, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.InteropServices, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.InteropServices.WindowsRuntime, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Numerics, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Serialization.Json, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Serialization.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Serialization.Xml, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Principal, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ServiceModel.Duplex, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ServiceModel.Http, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ServiceModel.NetTcp, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ServiceModel.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ServiceModel.Security, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Text.Encoding, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Text.Encoding.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Text.RegularExpressions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Threading, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Threading.Tasks, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Threading.Tasks.Parallel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Xml.ReaderWriter, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Xml.XDocument, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Xml.XmlSerializer, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.Activities.Build, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
		"System.ComponentModel.Composition.Registration, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.IdentityModel.Services, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.IO.Compression, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.IO.Compression.FileSystem, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Net.Http, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Http.WebRequest, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Reflection.Context, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Windows.Controls.Ribbon, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Windows, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Xml.Serialization, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.Threading.Timer, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.WebHeaderCollection, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Handles, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Dynamic, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Numerics.Vectors, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"Microsoft.Win32.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"netstandard, Version=2.0.0.0, PublicKeyToken=cc7b13ffcd2ddd51",
		"System.AppContext, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Collections.NonGeneric, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Collections.Specialized, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ComponentModel.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ComponentModel.TypeConverter, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Console, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Data.Common, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.FileVersionInfo, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.Process, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.StackTrace, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.TextWriterTraceListener, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Diagnostics.TraceSource, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Drawing.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Globalization.Calendars, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Globalization.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.Compression.ZipFile, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
		"System.IO.FileSystem, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.FileSystem.DriveInfo, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.FileSystem.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.FileSystem.Watcher, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.IsolatedStorage, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.MemoryMappedFiles, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.Pipes, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.IO.UnmanagedMemoryStream, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Http.Rtc, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.NameResolution, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Ping, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Security, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.Sockets, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.WebSockets.Client, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Net.WebSockets, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Resources.Reader, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Resources.Writer, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.CompilerServices.VisualC, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.InteropServices.RuntimeInformation, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Runtime.Serialization.Formatters, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Claims, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Cryptography.Algorithms, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Cryptography.Csp, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Cryptography.Encoding, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Cryptography.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.Cryptography.X509Certificates, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Security.SecureString, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Threading.Overlapped, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Threading.Thread, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Threading.ThreadPool, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.ValueTuple, Version=4.0.0.0, PublicKeyToken=cc7b13ffcd2ddd51",
		"System.Xml.XmlDocument, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Xml.XPath, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
		"System.Xml.XPath.XDocument, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a"
	};

	/// <summary>
	/// Both capabilities are fixed to true for every .NET Framework target, whatever the framework
	/// version or processor architecture.
	/// </summary>
	public override bool SupportsSerialization => true;

	public override bool LoadAppConfigBindingRedirections => true;

	/// <summary>
	/// Adds no state of its own: the factory, framework name and architecture go to the base class.
	/// FrameworkName is read back later when deciding whether to add Facades directories.
	/// </summary>
	internal NetFrameworkPlatformInfo(PlatformInfoFactory factory, FrameworkName frameworkName, AssemblyProcessorArchitecture processorArchitecture)
		: base(factory, frameworkName, processorArchitecture)
	{
	}

	/// <summary>
	/// Builds the list of directories to scan, then picks between two sources depending on whether
	/// SDK reference directories were supplied. A null sdkReferenceDirectories falls back to the
	/// global assembly cache. An empty list is not null, so it takes the SDK branch and yields only
	/// what the WinMetadata scan finds, with no cache lookup. The platformContext parameter is not
	/// used here.
	/// </summary>
	private protected override IEnumerable<FrameworkProjectReference> GetReferenceAssemblies(IPlatformContext platformContext, IReadOnlyList<string>? sdkReferenceDirectories)
	{
		// The directories are ordered WinMetadata first, then the SDK directories, then their
		// Facades subfolders, and the list is handed to the scan in that order.
		List<string> directories = new List<string>();
		// The expanded path is added only if Directory.Exists finds it, so a machine without this
		// folder contributes nothing from it and the method carries on.
		string directory = Environment.ExpandEnvironmentVariables("%WINDOWS%\\System32\\WinMetadata");
		if (Directory.Exists(directory))
		{
			directories.Add(directory);
		}
		if (sdkReferenceDirectories != null)
		{
			directories.AddRange(sdkReferenceDirectories);
			// For a 4.6 target with SDK directories A and B, the scan list becomes WinMetadata (if
			// present), A, B, A\Facades, B\Facades. For a 4.0 target the two Facades entries are
			// left out.
			if (base.FrameworkName.Version >= version45)
			{
				// Path.Combine appends Facades to each SDK directory, so ref\v4.6 yields
				// ref\v4.6\Facades. These paths are added without checking that they exist, unlike
				// the WinMetadata folder.
				directories.AddRange(from d in sdkReferenceDirectories
					select Path.Combine(d, "Facades"));
			}
			// With SDK directories present, the global assembly cache is not consulted at all, so
			// the result depends entirely on what the listed directories contain.
			return GetAssembliesInDirectories(directories);
		}
		// Union removes duplicates using the default equality of FrameworkProjectReference, and
		// yields directory-scan results before cache results. Union and the cache iterator are
		// both deferred, so the cache lookups run only when the caller enumerates the returned
		// sequence.
		return GetAssembliesInDirectories(directories).Union(GetGacAssemblies());
	}

	/// <summary>
	/// Delegates to the one-argument GetReferenceAssemblies overload, so no separate runtime
	/// assembly set is built for this platform. The platformContext is passed through unchanged.
	/// </summary>
	internal override IEnumerable<FrameworkProjectReference> GetRuntimeAssemblies(IPlatformContext platformContext)
	{
		return GetReferenceAssemblies(platformContext);
	}

	/// <summary>
	/// Iterator that probes the cache for each name in gacAssemblyFullNames, in array order.
	/// Because it uses yield return, nothing is looked up until the sequence is enumerated, and
	/// each new enumeration repeats every lookup.
	/// </summary>
	private IEnumerable<FrameworkProjectReference> GetGacAssemblies()
	{
		string[] array = gacAssemblyFullNames;
		foreach (string assemblyName in array)
		{
			// The cache service is requested with mandatory set to true and fetched again on every
			// iteration. A null path means the name was not found in the cache, and that entry is
			// skipped without error.
			string path = SystemServiceLocator.GetService<IAssemblyCacheService>(mandatory: true).FindAssemblyInCache(AssemblyNameWrapper.GetWrapper(assemblyName, BindingContext.Fusion));
			if (path != null)
			{
				// The identity is read from the file found on disk, in the file-system binding
				// context, rather than built from the list entry. The yielded reference therefore
				// describes the assembly actually installed.
				IAssemblyIdentity identity = AssemblyIdentityReader.GetAssemblyBindingIdentity(path, BindingContext.FileSystem, null);
				yield return new FrameworkProjectReference(identity, this);
			}
		}
	}
}
