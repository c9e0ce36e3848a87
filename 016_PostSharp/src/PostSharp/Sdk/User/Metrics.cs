/*
 * Holds process-wide metrics: named metric fields that other code can record into, and one keyed
 * collection that Initialize fills with machine, runtime and application facts and with those same
 * fields. Enabled stays false until Initialize runs, so callers can check it before recording
 * anything. Call Initialize only once, because a second call adds names that are already present
 * and the keyed collection rejects them with an exception.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace PostSharp.Sdk.User
{
    [Obfuscation(Exclude = true)]
    static class Metrics
    {
        /// <summary>
        /// Exposed through Items and empty until Initialize runs.
        /// </summary>
        private static readonly MetricCollection items = new MetricCollection();
        /// <summary>
        /// Created here with only a name. These fields join the collection only when Initialize
        /// adds them, so they appear in the written output only after that call.
        /// </summary>
        internal static readonly MetricString NativeFrameworkMoniker = new MetricString("Net.NativePlatform.Moniker");
        internal static readonly MetricString TargetFrameworkMoniker = new MetricString("Net.TargetPlatform.Moniker");

        internal static readonly MetricInt32 TypeDefCount = new MetricInt32("Input.Types");
        internal static readonly MetricInt32 MethodDefCount = new MetricInt32("Input.Methods");
        internal static readonly MetricInt32 LinesOfCodeCount = new MetricInt32("Input.Lines");
        internal static readonly MetricInt32 PostSharpLinesOfCodeCount = new MetricInt32("Input.PostSharpLines");
        internal static readonly MetricInt32 AssemblyRefCount = new MetricInt32("Input.AssemblyRefs");

        internal static readonly MetricInt32 AspectWeaverCount = new MetricInt32("Aspects.AspectTypes");
        internal static readonly MetricInt32 AspectInstanceCount = new MetricInt32("Aspects.Aspects");

        internal static readonly MetricString TargetFrameworkKey = new MetricString("Net.TargetPlatform.Key");
        internal static readonly MetricString TargetFrameworkVersion = new MetricString("Net.TargetPlatform.Version");
        internal static readonly MetricInt32 LinesOfCodeAvoided = new MetricInt32("LinesOfCodeAvoided");

        /// <summary>
        /// UsedFeatures and ErrorCodes are public, so outside code can record feature names and
        /// error codes, and the MetricSet keeps each distinct string once.
        /// </summary>
        public static readonly MetricSet UsedFeatures = new MetricSet("UsedFeatures");

        public static readonly MetricSet ErrorCodes = new MetricSet("ErrorCodes");

        /// <summary>
        /// Only Initialize sets this, and it is false before that.
        /// </summary>
        public static bool Enabled { get; private set; }

        [Obfuscation(Exclude = true)]
        public static MetricCollection Items
        {
            [Obfuscation(Exclude = true)]
            get { return items; }
        }

        [Obfuscation(Exclude = true)]
        public static void Initialize()
        {
            Enabled = true;
            Process currentProcess = Process.GetCurrentProcess();

            items.Add(new MetricInt32("Processor.Count", Environment.ProcessorCount));
            // The machine-level variable gives the hardware architecture. Net.Architecture below
            // reads the process-level variable instead, and the two can differ, for example x86
            // for a 32-bit process on 64-bit Windows.
            items.Add(new MetricString("Processor.Architecture",
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine)));
            items.Add(new MetricString("OS.Platform", Environment.OSVersion.Platform.ToString()));
            items.Add(new MetricString("OS.Version", Environment.OSVersion.Version.ToString()));
            items.Add(new MetricString("Net.Architecture",
                Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Process)));
            items.Add(new MetricString("Net.Version", Environment.Version.ToString()));
            items.Add(new MetricString("Application.Build", ApplicationInfo.Build));
            items.Add(new MetricString("Application.Version", ApplicationInfo.Version.ToString()));
            items.Add(new MetricString("Application.ProcessName", currentProcess.ProcessName));
            items.Add(new MetricBool("Application.IsUnattended", ProcessUtilities.IsCurrentProcessUnattended));

            // The time comes from UserSettings rather than straight from the system clock.
            items.Add(new MetricDateTime("Time", UserSettings.GetCurrentDateTime()));

            // Registry.GetValue returns the default 0 when the value is missing, but it returns
            // null when the key is absent, and the int cast then throws. Any failure here just
            // leaves Processor.Frequency out of the collection.
            try
            {
                items.Add(new MetricInt32("Processor.Frequency",
                    (int)Registry.GetValue(
                        @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz",
                        0)));
            }
            catch
            {
            }

            // The shared static metrics are stored as references, so any values recorded on them
            // later show up through Items.
            items.Add(UsedFeatures);
            items.Add(ErrorCodes);

            items.Add(TypeDefCount);
            items.Add(MethodDefCount);
            items.Add(AssemblyRefCount);
            items.Add(AspectWeaverCount);
            items.Add(AspectInstanceCount);
            items.Add(LinesOfCodeCount);
            items.Add(PostSharpLinesOfCodeCount);

            items.Add( TargetFrameworkKey );
            items.Add( TargetFrameworkVersion );
            items.Add( NativeFrameworkMoniker );
            items.Add( TargetFrameworkMoniker );
            items.Add( LinesOfCodeAvoided );
        }
    }
}
