/*
 * Renders a numeric value as enum member text, splitting flags enums into one name per set bit
 * joined by " | ", and optionally prefixing each name with the enum type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace  PostSharp.VisualStudio.Utils
{
    internal static class EnumHelper
    {
        // renderTypeName true will render ThreadingErrorsEnum.xxx, false will render xxx
        public static string FormatValue( long value, Type enumType, bool renderTypeName = true )
        {
            List<string>
                ret = new List<string>();

            // Maps each value of the non-obsolete static fields to one name; when several fields
            // share a value, the last one in GetFields order wins.
            var values = enumType.GetFields()
                                .Where( info => info.IsStatic )
                                .Where( info => info.GetCustomAttributes( typeof( ObsoleteAttribute ), false ).Length == 0 )
                                .GroupBy( info => Convert.ToInt64( info.GetRawConstantValue() ) )
                                .ToDictionary( group => group.Key, group => group.Last().Name );

            // check if flags enum
            if ( enumType.IsDefined( typeof( FlagsAttribute ), false ) )
            {

                // Zero returns the bare name of the zero-valued member, without the type name even
                // when renderTypeName is true.
                if ( value == 0 )
                {
                    // to handle zero values
                    return values[0];
                }
                else
                {
                    for ( int i = 0; i < 64; i++ )
                    {
                        // Isolates bit i; each set bit must match a named member or the lookup
                        // throws KeyNotFoundException.
                        long bitValue = value & ( (long) 1 << i );
                        if ( bitValue != 0 )
                        {
                            if ( renderTypeName )
                                ret.Add( enumType.Name + "." + values[bitValue] );
                            else
                                ret.Add( values[bitValue] );
                        }

                    }

                    // For enum T with A=1 and C=4, value 5 gives "T.A | T.C".
                    return string.Join( " | ", ret );
                }
            }
            else
                if ( renderTypeName )
                    return enumType.Name + "." + values[value];
                else
                    return values[value];
        }
    }
}
