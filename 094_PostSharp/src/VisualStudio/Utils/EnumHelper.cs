/*
 * Turns a numeric enum value into source-like text by using reflection to map each non-obsolete
 * static field's constant to its name. Flags enums are split into single set bits, and each bit is
 * looked up separately and joined with " | ". Other enums look up the whole value. With
 * renderTypeName, each name is prefixed with the enum type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Utils
{
    internal static class EnumHelper
    {

        
        public static string FormatValue( long value, Type enumType, bool renderTypeName = true )
        {
            List<string> valueNames = new List<string>();

            // When several fields share a value, the last one enumerated wins.
            Dictionary<long, string> dictionary = new Dictionary<long, string>();
            foreach ( var field in enumType.GetFields() )
            {
                // The static check skips the instance value__ field that enums carry, and obsolete
                // members are left out.
                if ( field.IsStatic && field.GetCustomAttributes( typeof( ObsoleteAttribute ), false ).Length == 0  )
                {
                    dictionary[Convert.ToInt64( field.GetRawConstantValue() )] = field.Name;
                }
            }

            if ( enumType.IsDefined( typeof( FlagsAttribute ), false ) )
            {
                // Zero has no set bits, so it is looked up directly as the zero-valued member.
                if ( value == 0 )
                {
                    return dictionary[0];
                }

                for (int i = 0; i < 64; i++)
                {
                    // For example, value 5 yields masks 1 and 4, giving "T.A | T.C" with the low
                    // bit first. Combined multi-bit members are never used.
                    long bitmask = value & (1L << i);
                    if (bitmask != 0)
                    {
                        if (renderTypeName)
                        {
                            valueNames.Add(enumType.Name + "." + dictionary[bitmask]);
                        }
                        else
                        {
                            valueNames.Add(dictionary[bitmask]);
                        }
                    }
                }
                    
                return string.Join( " | ", valueNames );
            }
            else
            {
                // A non-flags value is looked up only as an exact declared member.
                if (renderTypeName)
                {
                    return enumType.Name + "." + dictionary[value];
                }
                else
                {
                    return dictionary[value];
                }
            }
        }
    }
}
