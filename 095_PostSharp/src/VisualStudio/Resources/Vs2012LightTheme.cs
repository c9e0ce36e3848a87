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
	internal class Vs2012LightTheme
	{
		internal Vs2012LightTheme()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (Vs2012LightTheme.resourceMan == null)
				{
					Vs2012LightTheme.resourceMan = new ResourceManager("PostSharp.VisualStudio.Resources.Vs2012LightTheme", typeof(Vs2012LightTheme).Assembly);
				}
				return Vs2012LightTheme.resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return Vs2012LightTheme.resourceCulture;
			}
			set
			{
				Vs2012LightTheme.resourceCulture = value;
			}
		}

		internal static Bitmap Assembly
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Assembly", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Class
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Class", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap CSharpProject
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("CSharpProject", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Enum
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Enum", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Event
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Event", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Field
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Field", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Interface
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Interface", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Method
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Method", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Module
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Module", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Namespace
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Namespace", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Operator
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Operator", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Parameter
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Parameter", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Property
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Property", Vs2012LightTheme.resourceCulture);
			}
		}

		internal static Bitmap Struct
		{
			get
			{
				return (Bitmap)Vs2012LightTheme.ResourceManager.GetObject("Struct", Vs2012LightTheme.resourceCulture);
			}
		}

		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;
	}
}
