/*
 * Holds one compatibility level in a static property that the whole process can read and set.
 */
using PostSharp.Extensibility;

namespace PostSharp.Sdk {
	[System.Reflection.Obfuscation(Exclude = true)]
	internal static class ApplicationSettings
	{
        [System.Reflection.Obfuscation(Exclude = true)]
		internal static CompatibilityLevel CompatibilityLevel { get; set; }

	}
}
