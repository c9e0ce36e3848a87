/*
 * Declares the COM interop types for the Windows Background Intelligent Transfer Service. A
 * creatable manager class creates, enumerates and looks up transfer jobs. The service calls a
 * callback interface when a job changes, and an error interface reports why a transfer failed.
 * Enums carry the numeric codes passed to and from native code. No method has a managed body, so
 * every call is marshalled straight to the native service, and each enum value must equal its
 * native constant because it crosses the boundary as a plain integer.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace PostSharp.UI.Ceip.Bits
{
	/// <summary>
	/// Implemented by a managed object that the service calls on job events; the Guid must match
	/// the native interface or QueryInterface fails.
	/// </summary>
	[ComImport()]
	[Guid("97EA99C7-0186-4AD4-8DF9-C5B4E0ED6B22")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IBackgroundCopyCallback
	{
		/// <summary>
		/// With InterfaceIsIUnknown, methods bind to vtable slots in declaration order, so
		/// reordering or inserting members breaks native dispatch.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		void JobTransferred([In][MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void JobError([In][MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob, [In][MarshalAs(UnmanagedType.Interface)] IBackgroundCopyError pError);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void JobModification([In][MarshalAs(UnmanagedType.Interface)] IBackgroundCopyJob pJob, [In] uint dwReserved);
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	/// <summary>
	/// Because of ComImport and the Guid, using new on this class creates the native object through
	/// COM activation rather than running a managed constructor.
	/// </summary>
	[ComImport()]
	[Guid("4991D34B-80A1-4291-83B6-3328366B9097")]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ClassInterface(ClassInterfaceType.None)]
	public sealed class BackgroundCopyManagerClass : BackgroundCopyManager, IBackgroundCopyManager
	{
		/// <summary>
		/// Without PreserveSig, a failing HRESULT is thrown as an exception, and the job id and job
		/// come back only through the out parameters.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern void CreateJob([In][MarshalAs(UnmanagedType.LPWStr)] string displayName, [In][ComAliasName("BackgroundCopyManager.BG_JOB_TYPE")] BG_JOB_TYPE type, [ComAliasName("BackgroundCopyManager.GUID")] out GUID pJobId, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);

		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern void EnumJobs([In] EnumJobFlags dwFlags, [MarshalAs(UnmanagedType.Interface)] out IEnumBackgroundCopyJobs ppenum);

		/// <summary>
		/// The marshaller copies the native description string into a managed string and frees the
		/// native buffer.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern void GetErrorDescription([In][MarshalAs(UnmanagedType.Error)] int hResult, [In] uint languageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);

		/// <summary>
		/// Passed by ref so native code receives a pointer to the identifier, as the native
		/// signature expects.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		public extern void GetJob([In][ComAliasName("BackgroundCopyManager.GUID")] ref GUID jobID, [MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyJob ppJob);
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("19C613A0-FCB8-4F28-81AE-897C3D078F81")]
	public interface IBackgroundCopyError
	{
		/// <summary>
		/// The context tells which side of the transfer failed, and the code is the raw HRESULT.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetError([ComAliasName("BackgroundCopyManager.BG_ERROR_CONTEXT")] out BG_ERROR_CONTEXT pContext, [MarshalAs(UnmanagedType.Error)] out int pCode);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetFile([MarshalAs(UnmanagedType.Interface)] out IBackgroundCopyFile pVal);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetErrorDescription([In] uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pErrorDescription);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetErrorContextDescription([In] uint LanguageId, [MarshalAs(UnmanagedType.LPWStr)] out string pContextDescription);
		[MethodImpl(MethodImplOptions.InternalCall)]
		void GetProtocol([MarshalAs(UnmanagedType.LPWStr)] out string pProtocol);
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	/// <summary>
	/// Values are fixed to the native constants, not left to declaration order.
	/// </summary>
	public enum BG_JOB_TYPE
	{
		BG_JOB_TYPE_DOWNLOAD = 0,
		
		BG_JOB_TYPE_UPLOAD = 1,
		
		BG_JOB_TYPE_UPLOAD_REPLY = 2,
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	public enum BG_JOB_PROXY_USAGE
	{
		BG_JOB_PROXY_USAGE_PRECONFIG = 0,
		
		BG_JOB_PROXY_USAGE_NO_PROXY = 1,
		
		BG_JOB_PROXY_USAGE_OVERRIDE = 2,
		
		BG_JOB_PROXY_USAGE_AUTODETECT = 3,
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	public enum BG_JOB_PRIORITY
	{
		BG_JOB_PRIORITY_FOREGROUND = 0,
		
		BG_JOB_PRIORITY_HIGH = 1,
		
		BG_JOB_PRIORITY_NORMAL = 2,
		
		BG_JOB_PRIORITY_LOW = 3,
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	/// <summary>
	/// Values are exchanged as integers with the service, so they must not be renumbered.
	/// </summary>
	public enum BG_JOB_STATE
	{
		BG_JOB_STATE_QUEUED = 0,
		
		BG_JOB_STATE_CONNECTING = 1,
		
		BG_JOB_STATE_TRANSFERRING = 2,
		
		BG_JOB_STATE_SUSPENDED = 3,
		
		BG_JOB_STATE_ERROR = 4,
		
		BG_JOB_STATE_TRANSIENT_ERROR = 5,
		
		BG_JOB_STATE_TRANSFERRED = 6,
		
		BG_JOB_STATE_ACKNOWLEDGED = 7,
		
		BG_JOB_STATE_CANCELLED = 8,
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	public enum BG_ERROR_CONTEXT
	{
		BG_ERROR_CONTEXT_NONE = 0,
		
		BG_ERROR_CONTEXT_UNKNOWN = 1,
		
		BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER = 2,
		
		BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION = 3,
		
		BG_ERROR_CONTEXT_LOCAL_FILE = 4,
		
		BG_ERROR_CONTEXT_REMOTE_FILE = 5,
		
		BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6,
		
		BG_ERROR_CONTEXT_REMOTE_APPLICATION = 7,
	}
}

namespace PostSharp.UI.Ceip.Bits
{
	/// <summary>
	/// The uint base type matches the native flags parameter, so values pass unchanged.
	/// </summary>
	public enum EnumJobFlags : uint
	{
		None = 0u,
		
		AllUsers = 1u,
	}
}
