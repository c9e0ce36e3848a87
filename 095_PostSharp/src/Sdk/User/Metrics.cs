/*
 * Collects named metric values for three shared event-kind instances and appends each instance's
 * values as one semicolon-separated line to a log file. Initialize marks an instance enabled and
 * adds environment values plus the instance's counter fields. Clear and ClearAll disable the
 * instances and empty them. Flush without a file name writes to the first of eight queue files
 * that can be opened, then calls UploadMetrics, which starts a command-line upload no more than
 * once every seven days. Each Metric subclass formats its value with XmlConvert and merges
 * MetricAttribute operands through Apply.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using PostSharp.Collections;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Serialization;
using PostSharp.Sdk.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Security;

namespace PostSharp.Sdk.User
{
	[Obfuscation(Exclude = true)]
	internal partial class Metrics
	{
		/// <summary>
		/// Keyed by metric name, so adding a second metric with an existing name throws; calling
		/// Initialize again without Clear fails this way.
		/// </summary>
		private readonly MetricCollection items = new MetricCollection();

		/// <summary>
		/// Set by Initialize and reset by Clear; nothing in this class reads it before writing.
		/// </summary>
		public bool Enabled { get; private set; }
		
		[Obfuscation(Exclude = true)]
		public MetricCollection Items
		{
			[Obfuscation(Exclude = true)]
			get { return this.items; }
		}

		/// <summary>
		/// These counters appear in output only after Initialize adds them to items; callers update
		/// their values in place.
		/// </summary>
		internal readonly MetricString NativeFrameworkMoniker = new MetricString( "Net.NativePlatform.Moniker" );
		internal readonly MetricString TargetFrameworkMoniker = new MetricString( "Net.TargetPlatform.Moniker" );
		internal readonly MetricInt32 TypeDefCount = new MetricInt32("Input.Types");
		internal readonly MetricInt32 MethodDefCount = new MetricInt32("Input.Methods");
		internal readonly MetricInt32 LinesOfCodeCount = new MetricInt32("Input.Lines");
		internal readonly MetricInt32 PostSharpLinesOfCodeCount = new MetricInt32("Input.PostSharpLines");
		internal readonly MetricInt32 AssemblyRefCount = new MetricInt32("Input.AssemblyRefs");
		internal readonly MetricInt32 AspectWeaverCount = new MetricInt32("Aspects.AspectTypes");
		internal readonly MetricInt32 AspectInstanceCount = new MetricInt32("Aspects.Aspects");
		internal readonly MetricString TargetFrameworkKey = new MetricString("Net.TargetPlatform.Key");
		internal readonly MetricString TargetFrameworkVersion = new MetricString("Net.TargetPlatform.Version");
		internal readonly MetricInt32 LinesOfCodeAvoided = new MetricInt32("LinesOfCodeAvoided");
		internal readonly MetricInt32 EnhancedTypeCount = new MetricInt32("EnhancedTypeCount");
		public readonly MetricInt32 ExceptionsPerSessionCount = new MetricInt32("Exceptions.PerSessionCount");

		public readonly MetricSet UsedFeatures = new MetricSet("UsedFeatures");
		public readonly MetricSet ErrorCodes = new MetricSet("ErrorCodes");
		public readonly MetricString ReportedLicenseType = new MetricString("ReportedLicenseType");

		/// <summary>
		/// One shared instance per event kind; ClearAll resets all three.
		/// </summary>
		public static readonly Metrics CompilerUsage = new Metrics(MetricsEventKind.CompilerUsage);
		public static readonly Metrics VisualStudioUsage = new Metrics(MetricsEventKind.VisualStudioUsage);
		public static readonly Metrics LicenseRegistration = new Metrics(MetricsEventKind.LicenseRegistration);

		private Metrics( MetricsEventKind eventKind )
		{
			// Added first so the event kind leads every written line.
			this.items.Add( new MetricString( "MetricsEventKind", eventKind.ToString() ) );
		}

		[Obfuscation( Exclude = true )]
		public void Initialize()
		{
			this.Enabled = true;
			Process currentProcess = Process.GetCurrentProcess();

			var os = SystemServiceLocator.GetService<IOperatingSystemVersionService>(true);
			
			this.items.Add( new MetricInt32( "Processor.Count", Environment.ProcessorCount ) );
			// The machine-level variable gives the OS architecture, while the process-level one
			// below gives the process's own, so a 32-bit process on a 64-bit Windows machine
			// reports different values.
			this.items.Add( new MetricString( "Processor.Architecture", Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine ) ) );
			this.items.Add( new MetricString( "OS.Platform", os.Identifier ) );
			this.items.Add( new MetricString("OS.Version", os.Version.ToString() ) );
			this.items.Add( new MetricString( "Net.Architecture", Environment.GetEnvironmentVariable( "PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Process ) ) );
			this.items.Add( new MetricString( "Net.Version", Environment.Version.ToString() ) );
			this.items.Add( new MetricString( "Application.Build", ApplicationInfo.Build ) );
			this.items.Add( new MetricString( "Application.Version", ApplicationInfo.Version.ToString() ) );
			this.items.Add( new MetricString( "Application.ProcessName", currentProcess.ProcessName ) );
			this.items.Add( new MetricBool( "Application.IsUnattended", ProcessUtilities.IsCurrentProcessUnattended ) );
#pragma warning disable CS0618
			this.items.Add( new MetricDateTime( "Time", UserSettings.GetCurrentDateTime() ) );
#pragma warning restore CS0618

			// Any failure, including a registry value that does not cast to int, is swallowed and
			// Processor.Frequency is left out.
			try
			{
				this.items.Add( new MetricInt32( "Processor.Frequency", (int) UserSettings.GetRegistryValue( true, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", 0 ) ) );
			}
			catch
			{
			}

			// The field objects themselves are added, so later changes to their values show up
			// when the collection is written.
			this.items.Add( this.UsedFeatures );
			this.items.Add( this.ErrorCodes );
			this.items.Add( this.TypeDefCount );
			this.items.Add( this.MethodDefCount );
			this.items.Add( this.AssemblyRefCount );
			this.items.Add( this.AspectWeaverCount );
			this.items.Add( this.AspectInstanceCount );
			this.items.Add( this.LinesOfCodeCount );
			this.items.Add( this.PostSharpLinesOfCodeCount );
			this.items.Add( this.TargetFrameworkKey );
			this.items.Add( this.TargetFrameworkVersion );
			this.items.Add( this.NativeFrameworkMoniker );
			this.items.Add( this.TargetFrameworkMoniker );
			this.items.Add( this.LinesOfCodeAvoided );
			this.items.Add( this.EnhancedTypeCount );
			this.items.Add( this.ReportedLicenseType );
			this.items.Add( this.ExceptionsPerSessionCount );
		}

		/// <summary>
		/// Removes every item, including the event kind added by the constructor.
		/// </summary>
		private void Clear()
		{
			this.Enabled = false;
			this.items.Clear();
		}


		[Obfuscation( Exclude = true )]
		public static void ClearAll()
		{
			Metrics.CompilerUsage.Clear();
			Metrics.VisualStudioUsage.Clear();
			Metrics.LicenseRegistration.Clear();
		}

		/// <summary>
		/// Appends all current metrics to a file.
		/// </summary>
		public void
			Flush( bool canUpload, string fileName = null )
		{
			// If there is no file name, we write metrics in the first broadcast file that can be written.
			if ( fileName == null )
			{
				// Swallows failures from creating the directory or uploading, so flushing never
				// throws in this branch.
				try
				{
					CreateUploadDirectory();

					// Opening with FileShare.None throws while another writer holds the file, so
					// the next index is tried; if Usage-0.log is busy, Usage-1.log is used, and
					// after eight failures nothing is written.
					for ( int i = 0; i < 8; i++ )
					{
						try
						{
							fileName = Path.Combine( UserSettings.UploadQueueDirectory, "Usage-" + i + ".log" );
							// With a non-null name, this call takes the append branch below.
							this.Flush( canUpload, fileName );
						}
						catch
						{
							continue;
						}
						// Runs only after a successful write; break stops at the first file that
						// worked.
						UploadMetrics();

						break;
					}
				}
				catch
				{
				}
			}
			else
			{
				// FileMode.Append creates the file if it is missing and writes at its end, and
				// FileShare.None keeps other writers out during the write.
				using ( Stream stream = new FileStream( fileName, FileMode.Append, FileAccess.Write, FileShare.None ) )
				using ( StreamWriter writer = new StreamWriter( stream, Encoding.UTF8 ) )
				{
					// The trailing newline makes each flush one record, for example
					// "MetricsEventKind=CompilerUsage;Processor.Count=8".
					this.items.Write( writer );
					writer.Write( Environment.NewLine );
				}
			}
		}

		public static void CreateUploadDirectory()
		{
			if ( !Directory.Exists( UserSettings.UploadQueueDirectory ) )
			{
				Directory.CreateDirectory( UserSettings.UploadQueueDirectory );
			}
		}

		/// <summary>
		/// Returns early when the last upload is not in the future and at most seven days old; for
		/// example, an upload three days ago skips, while a LastUploadTime later than now lets the
		/// upload run.
		/// </summary>
		public static void UploadMetrics()
		{
			// We try to upload only once per week.

#pragma warning disable CS0618
			if ( UserSettings.LastUploadTime <= UserSettings.GetCurrentDateTime() && UserSettings.LastUploadTime.AddDays( 7 ) >= UserSettings.GetCurrentDateTime() )
#pragma warning restore CS0618
			{
				return;
			}

#pragma warning disable CS0618
			// The upload time is recorded only when the program start returns a non-null result,
			// so a failed start is retried on the next call.
			if ( UserSettings.StartCliProgram( "/upload", false, false, true ) != null )
#pragma warning restore CS0618
 {
#pragma warning disable CS0618
				UserSettings.LastUploadTime = UserSettings.GetCurrentDateTime();
#pragma warning restore CS0618
			}
		}

	}

	/// <summary>
	/// Abstract class for members of the <see cref="MetricCollection"/> collection.
	/// </summary>
	[Serializable]
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public abstract class Metric
	{
		/// <summary>
		/// Serves as the key in MetricCollection and as the left side of "name=value" in output.
		/// </summary>
		public string Name { get; private set; }

		protected Metric(string name)
		{
			this.Name = name;
		}

		/// <summary>
		/// The default writes ToString(); MetricSet overrides it to list its members.
		/// </summary>
		public virtual void WriteValue(TextWriter textWriter)
		{
			textWriter.Write(this.ToString());
		}

		/// <summary>
		/// Applies a given <see cref="MetricAttribute"/> to the current metric.
		/// </summary>
		/// <param name="attribute"></param>
		public abstract bool Apply(MetricAttribute attribute);
	}

	[Serializable]
	[Obfuscation(Exclude = true)]
	public sealed class MetricBool : Metric
	{
		public MetricBool(string name) : base(name) { }

		public MetricBool(string name, bool value)
			: base(name)
		{
			this.Value = value;
		}

		public bool Value { get; set; }

		public override string ToString()
		{
			return XmlConvert.ToString(this.Value);
		}

		/// <summary>
		/// A null operand or one Convert cannot turn into a bool returns false and leaves Value
		/// unchanged; otherwise the value is ORed in, so once true it stays true.
		/// </summary>
		public override bool Apply(MetricAttribute attribute)
		{
			if (attribute.Operand == null)
				return false;

			bool attributeValue;

			try
			{
				attributeValue = Convert.ToBoolean(attribute.Operand);
			}
			catch
			{
				return false;
			}

			// We "OR" the values, i.e. the value of the metric is true
			// if it was true at least once.

			this.Value |= attributeValue;
			return true;
		}
	}

	/// <summary>
	/// Strongly-typed collection of <see cref="Metric"/> objects.
	/// </summary>
	[Serializable]
	[Obfuscation(Exclude = true, ApplyToMembers = true)]
	public sealed class MetricCollection : KeyedCollection<string, Metric>
	{
		protected override string GetKeyForItem(Metric item)
		{
			return item.Name;
		}

		/// <summary>
		/// Separators go only between items, giving "A=1;B=x" with no trailing ';'; values are not
		/// escaped.
		/// </summary>
		public void Write(TextWriter writer)
		{
			bool first = true;
			foreach (Metric metric in this)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					writer.Write(';');
				}

				writer.Write(metric.Name);
				writer.Write('=');
				metric.WriteValue(writer);
			}
		}
	}

	[Serializable]
	[Obfuscation(Exclude = true)]
	public class MetricDateTime : Metric
	{
		public MetricDateTime(string name) : base(name) { }

		public MetricDateTime(string name, DateTime value)
			: base(name)
		{
			this.Value = value;
		}

		public DateTime Value { get; set; }

		public override string ToString()
		{
			// RoundtripKind keeps the DateTime kind, so a UTC value ends with "Z" and a local one
			// with its offset.
			return XmlConvert.ToString(this.Value, XmlDateTimeSerializationMode.RoundtripKind);
		}

		public override bool Apply(MetricAttribute attribute)
		{
			// Date metrics cannot be merged from attributes; callers must not pass them to Apply.
			throw new NotSupportedException();
		}

	}

	[Serializable]
	[Obfuscation(Exclude = true)]
	public sealed class MetricDouble : Metric
	{
		public MetricDouble(string name) : base(name) { }

		public MetricDouble(string name, double value)
			: base(name)
		{
			this.Value = value;
		}

		public double Value { get; set; }

		public void Increment(double increment)
		{
			this.Value += increment;
		}

		public override string ToString()
		{
			return XmlConvert.ToString(this.Value);
		}

		/// <summary>
		/// Accumulates instead of replacing: a value of 1.5 with operand 2 becomes 3.5. Null or
		/// unconvertible operands return false.
		/// </summary>
		public override bool Apply(MetricAttribute attribute)
		{
			if (attribute.Operand == null)
				return false;

			double attributeValue;
			try
			{
				attributeValue = Convert.ToDouble(attribute.Operand);
			}
			catch
			{
				return false;
			}

			this.Increment(attributeValue);
			return true;
		}

	}

	[Serializable]
	[Obfuscation(Exclude = true)]
	public sealed class MetricInt32 : Metric
	{
		public MetricInt32(string name) : base(name) { }

		public MetricInt32(string name, int value)
			: base(name)
		{
			this.Value = value;
		}

		public int Value { get; set; }

		public void Increment(int increment)
		{
			this.Value += increment;
		}

		public override string ToString()
		{
			return XmlConvert.ToString(this.Value);
		}

		/// <summary>
		/// Adds the operand to the running total; an operand that does not fit an int makes Convert
		/// throw, which returns false.
		/// </summary>
		public override bool Apply(MetricAttribute attribute)
		{
			if (attribute.Operand == null)
				return false;

			int attributeValue;
			try
			{
				attributeValue = Convert.ToInt32(attribute.Operand);
			}
			catch
			{
				return false;
			}

			this.Increment(attributeValue);
			return true;
		}
	}

	[Serializable]
	[Obfuscation(Exclude = true)]
	public sealed class MetricSet : Metric
	{
		/// <summary>
		/// AddIfAbsent keeps each string once, so the set records which distinct features or codes
		/// occurred.
		/// </summary>
		private readonly Set<string> set = new Set<string>();

		public MetricSet(string name) : base(name) { }

		/// <summary>
		/// Gets the wrapped set.
		/// </summary>
		public Set<string> Set
		{
			get { return this.set; }
		}

		/// <summary>
		/// Writes members separated by commas, such as "A,B"; an empty set writes nothing, leaving
		/// "UsedFeatures=" in the output.
		/// </summary>
		public override void WriteValue(TextWriter textWriter)
		{
			bool first = true;
			foreach (string value in this.set)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					textWriter.Write(',');
				}
				textWriter.Write(value);
			}
		}

		public override string ToString()
		{
			StringWriter writer = new StringWriter();

			this.WriteValue(writer);

			return writer.ToString();
		}

		/// <summary>
		/// Only string operands are accepted; adding a string already present still returns true.
		/// </summary>
		public override bool Apply(MetricAttribute attribute)
		{
			string str = attribute.Operand as string;

			if (str == null)
			{
				return false;
			}

			this.set.AddIfAbsent(str);
			return true;
		}
	}

	[Serializable]
	[Obfuscation(Exclude = true)]
	public sealed class MetricString : Metric
	{
		public MetricString(string name) : base(name) { }

		public MetricString(string name, string value) : base(name)
		{
			this.Value = value;
		}

		public string Value { get; set; }

		/// <summary>
		/// A null Value writes nothing after '=', because TextWriter.Write ignores a null string.
		/// </summary>
		public override string ToString()
		{
			return this.Value;
		}

		/// <summary>
		/// String metrics are set directly through Value, not merged from attributes.
		/// </summary>
		public override bool Apply(MetricAttribute attribute)
		{
			throw new NotSupportedException();
		}
	}
}
