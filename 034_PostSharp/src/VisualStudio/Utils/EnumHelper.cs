/*
 * Formats a numeric value as the name of a member of the given enum type, optionally prefixed with
 * the type name. For a flags enum it names each set bit and joins them with " | ".
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.VisualStudio.Utils
{
    static class EnumHelper
    {
        public static string FormatValue( long value, Type enumType, bool renderTypeName = true )
        {
            List<string> parts = new List<string>();
            Dictionary<long, string> names = new Dictionary<long, string>();

            foreach ( FieldInfo field in enumType.GetFields() )
            {
                if ( field.IsStatic && field.GetCustomAttributes( typeof(ObsoleteAttribute), false ).Length == 0 )
                {
                    // Maps each non-obsolete constant's value to its name; when two members share
                    // a value, the later field's name wins.
                    names[Convert.ToInt64( field.GetRawConstantValue() )] = field.Name;
                }
            }

            if ( enumType.IsDefined( typeof(FlagsAttribute), false ) )
            {
                if ( value == 0 )
                {
                    return names[0];
                }

                // Bits are scanned from low to high and each one is looked up alone: 5 with
                // members A=1 and C=4 gives "T.A | T.C". A bit without its own member throws
                // KeyNotFoundException.
                for ( int bit = 0; bit < 64; bit++ )
                {
                    long flag = value & (1L << bit);
                    if ( flag != 0 )
                    {
                        if ( renderTypeName )
                        {
                            parts.Add( enumType.Name + "." + names[flag] );
                        }
                        else
                        {
                            parts.Add( names[flag] );
                        }
                    }
                }

                return string.Join( " | ", parts );
            }

            if ( renderTypeName )
            {
                return enumType.Name + "." + names[value];
            }

            return names[value];
        }
    }
}
