using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace PostSharp.VisualStudio.Resources
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[DebuggerNonUserCode]
	internal class Vs2012DarkTheme
	{
		internal Vs2012DarkTheme()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (Vs2012DarkTheme.resourceMan == null)
				{
					Vs2012DarkTheme.resourceMan = new ResourceManager("PostSharp.VisualStudio.Resources.Vs2012DarkTheme", typeof(Vs2012DarkTheme).Assembly);
				}
				return Vs2012DarkTheme.resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return Vs2012DarkTheme.resourceCulture;
			}
			set
			{
				Vs2012DarkTheme.resourceCulture = value;
			}
		}

		internal static Bitmap Assembly
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Assembly", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Class
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Class", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap CSharpProject
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("CSharpProject", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Enum
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Enum", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Event
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Event", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Field
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Field", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Interface
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Interface", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Method
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Method", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Module
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Module", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Namespace
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Namespace", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Operator
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Operator", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Parameter
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Parameter", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Property
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Property", Vs2012DarkTheme.resourceCulture);
			}
		}

		internal static Bitmap Struct
		{
			get
			{
				return (Bitmap)Vs2012DarkTheme.ResourceManager.GetObject("Struct", Vs2012DarkTheme.resourceCulture);
			}
		}

		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;
	}
}
