/*
 * Reads a Visual Studio project's TargetFrameworkMoniker property and maps it to TargetFramework
 * flags. ParseMoniker splits the moniker into identifier, version and optional profile, then
 * chooses by identifier. .NET Framework versions match by prefix, Silverlight versions match
 * exactly, and portable libraries match by profile name, where a profile yields the OR of several
 * framework flags. Any identifier, version or profile not listed gives Unknown, which the
 * framework filter then compares like any other value.
 */
using System;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    internal static class FrameworkVersionUtils
    {
        public static TargetFramework GetTargetFramework( Project project )
        {
            // The property value is cast to string, so the project must expose
            // TargetFrameworkMoniker as a string.
            return ParseMoniker( (string) project.Properties.Item( "TargetFrameworkMoniker" ).Value );
        }

        private static TargetFramework ParseMoniker( string moniker )
        {
            // For example ".NETFramework,Version=v4.0,Profile=Client" splits into three parts,
            // giving identifier ".NETFramework", version "v4.0" and profile "Client", which
            // returns Net40Client.
            string[] parts = moniker.Split( ',' );
            string identifier = parts[0];
            // Takes the text after the first '=', so the moniker needs at least an identifier part
            // and a Version part.
            string version = parts[1].Split( '=' )[1];
            // A two-part moniker has no profile, so profile stays null.
            string profile = parts.Length > 2 ? parts[2].Split( '=' )[1] : null;

            switch ( identifier )
            {
                case ".NETFramework":
                    // Prefix tests ignore case and any trailing digits, so "v4.5.1" still returns
                    // Net45.
                    if ( version.StartsWith( "v2.0", StringComparison.OrdinalIgnoreCase ) )
                        return TargetFramework.Net20;
                    if ( version.StartsWith( "v3.0", StringComparison.OrdinalIgnoreCase ) )
                        return TargetFramework.Net30;
                    if ( version.StartsWith( "v3.5", StringComparison.OrdinalIgnoreCase ) )
                        return profile == null ? TargetFramework.Net35 : TargetFramework.Net35Client;
                    if ( version.StartsWith( "v4.0", StringComparison.OrdinalIgnoreCase ) )
                        return profile == null ? TargetFramework.Net40 : TargetFramework.Net40Client;
                    if ( version.StartsWith( "v4.5", StringComparison.OrdinalIgnoreCase ) )
                        return TargetFramework.Net45;
                    return TargetFramework.Unknown;

                case "Silverlight":
                    // Unlike the .NET Framework branch, versions here must match exactly and
                    // case-sensitively.
                    switch ( version )
                    {
                        case "v3.0":
                            // A WindowsPhone profile on Silverlight v3.0 maps to WP7 rather than
                            // SL30.
                            return profile == "WindowsPhone" ? TargetFramework.WP7 : TargetFramework.SL30;
                        case "v4.0":
                            // On v4.0 the WindowsPhone71 profile gives WP71; any other profile
                            // falls through to SL40.
                            if ( profile == "WindowsPhone" )
                                return TargetFramework.WP7;
                            if ( profile == "WindowsPhone71" )
                                return TargetFramework.WP71;
                            return TargetFramework.SL40;
                        case "v5.0":
                            return TargetFramework.SL50;
                        default:
                            return TargetFramework.Unknown;
                    }

                case "WindowsPhone":
                    return TargetFramework.WP8;

                case "Xbox":
                    return TargetFramework.Xbox;

                case ".NETCore":
                    return TargetFramework.Core;

                case ".NETPortable":
                    // A portable moniker with no profile switches on null and lands in default,
                    // returning Unknown.
                    switch ( profile )
                    {
                        // Profiles listed together yield the same value; each result ORs several
                        // framework flags into one value, which the filter must find wholly inside
                        // a single configured set.
                        case "Profile1":
                        case "Profile131":
                            return TargetFramework.PostSharpPortable;
                        case "Profile2":
                        case "Profile95":
                            return TargetFramework.Net40 | TargetFramework.WP7 | TargetFramework.PatternsPortable;
                        case "Profile3":
                        case "Profile18":
                            return TargetFramework.Net40 | TargetFramework.SL40;
                        case "Profile4":
                            return TargetFramework.WP7 | TargetFramework.PatternsPortable;
                        case "Profile5":
                        case "Profile6":
                            return TargetFramework.Net40 | TargetFramework.Core;
                        case "Profile14":
                        case "Profile19":
                            return TargetFramework.Net40 | TargetFramework.SL50;
                        case "Profile23":
                            return TargetFramework.Net45 | TargetFramework.SL40;
                        case "Profile24":
                            return TargetFramework.Net45 | TargetFramework.SL50;
                        case "Profile36":
                        case "Profile41":
                            return TargetFramework.Net40 | TargetFramework.SL40 | TargetFramework.Core;
                        case "Profile37":
                        case "Profile42":
                            return TargetFramework.Net40 | TargetFramework.SL50 | TargetFramework.Core;
                        case "Profile46":
                            return TargetFramework.Net45 | TargetFramework.SL40 | TargetFramework.Core;
                        case "Profile47":
                            return TargetFramework.Net45 | TargetFramework.SL50 | TargetFramework.Core;
                        case "Profile88":
                        case "Profile96":
                            return TargetFramework.Net40 | TargetFramework.WP71 | TargetFramework.PatternsPortable;
                        case "Profile104":
                            return TargetFramework.WP71 | TargetFramework.PatternsPortable;
                        case "Profile136":
                        case "Profile147":
                            return TargetFramework.Net40 | TargetFramework.SL50 | TargetFramework.Core | TargetFramework.WP8;
                        case "Profile143":
                            return TargetFramework.Net40 | TargetFramework.PatternsPortable;
                        case "Profile154":
                            return TargetFramework.PatternsPortable;
                        case "Profile158":
                            return TargetFramework.Net45 | TargetFramework.SL50 | TargetFramework.Core | TargetFramework.WP8;
                        case "Profile7":
                            return TargetFramework.Net45 | TargetFramework.Core;
                        case "Profile49":
                            return TargetFramework.Net45 | TargetFramework.WP8;
                        case "Profile78":
                            return TargetFramework.Net45 | TargetFramework.Core | TargetFramework.WP8;
                        // Profiles not listed here, including listed names in other casing, return
                        // Unknown.
                        default:
                            return TargetFramework.Unknown;
                    }

                default:
                    // Any other identifier returns Unknown.
                    return TargetFramework.Unknown;
            }
        }
    }
}
