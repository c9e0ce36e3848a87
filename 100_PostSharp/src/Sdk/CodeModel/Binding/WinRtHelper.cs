/*
 * Decides whether two named types refer to the same type across Windows Runtime metadata and its
 * .NET projection. AreTypeEqual runs a one-way check in both directions. Each direction accepts a
 * match through the WinRT-to-managed name converter, through a fixed table of .NET types and their
 * Windows.Foundation counterparts, through identical names in two WinRT assemblies, or through a
 * "Windows." type from the System.Runtime.WindowsRuntime assemblies compared with one from a WinRT
 * assembly. IsWinRt identifies WinRT assemblies by name and a fixed version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using PostSharp.Platform;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Binding
{


    internal static class WinRtHelper
    {
        [OutsideCodeCoverage("Preprocessor condition")]
        private static readonly Version winrtVersion = new Version(255, 255, 255, 255);

        [OutsideCodeCoverage("Preprocessor condition")]
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes")]
        private static readonly Dictionary<string, string> dotNetToWinRTMap = new Dictionary<string, string>
                                                                              {
                                                                                  {"System.DateTimeOffset", "Windows.Foundation.DateTime"},
                                                                                  {"System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken", "Windows.Foundation.EventRegistrationToken"},
                                                                                  {"System.Exception", "Windows.Foundation.HResult"},
                                                                                  {"System.TimeSpan", "Windows.Foundation.TimeSpan"},
                                                                              };

        /// <summary>
        /// The one-way check only maps type2's name onto type1, so both orders are tried; e.g.
        /// System.TimeSpan against Windows.Foundation.TimeSpan matches whichever side is passed
        /// first.
        /// </summary>
        public static bool AreTypeEqual(INamedType type1, INamedType type2)
        {
            return AreTypeEqualImpl(type1, type2) || AreTypeEqualImpl(type2, type1);
        }

        private static bool AreTypeEqualImpl(INamedType type1, INamedType type2)
        {
            var winRtTypeName = WinRtTypeNameConverter.GetManagedTypeName(type2.Name);

            if (winRtTypeName != null)
            {
                // Only the text before the first comma is compared, dropping any assembly part of
                // the converted name.
                string[] parts = winRtTypeName.Split(',');
                string assemblyQualifiedTypeName = parts[0].Trim();

                if (FastStringComparer.Equals(assemblyQualifiedTypeName, type1.Name))
                {
                    return true;
                }
            }

            string value;
            if (dotNetToWinRTMap.TryGetValue(type2.Name, out value))
            {
                if (FastStringComparer.Equals(value, type1.Name))
                {
                    return true;
                }
            }

            // Name equality here is ordinal, so casing must match exactly.
            if (IsWinRt(type1.DeclaringAssembly) &&
                IsWinRt(type2.DeclaringAssembly) &&
                string.Equals(type1.Name, type2.Name, StringComparison.Ordinal))
            {
                return true;
            }

            if (string.Equals(type1.DeclaringAssembly.Name, "System.Runtime.WindowsRuntime", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type1.DeclaringAssembly.Name, "System.Runtime.WindowsRuntime.UI.Xaml", StringComparison.OrdinalIgnoreCase))
            {
                if (type1.Name.StartsWith("Windows.", StringComparison.Ordinal) && IsWinRt(type2.DeclaringAssembly))
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// True only when the name is "Windows" or starts with "Windows." (ignoring case) and the
        /// version equals winrtVersion exactly; a null version fails.
        /// </summary>
        public static bool IsWinRt(this IAssembly assembly)
        {
            if (!assembly.Name.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(assembly.Name, "Windows", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (assembly.Version == null || assembly.Version != winrtVersion )
            {
                return false;
            }

            return true;
        }

    }
}
