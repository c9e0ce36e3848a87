/*
 * Turns a numeric value into enum member names through reflection. Each non-obsolete static
 * field's raw constant is mapped to its name. Flags enums are split into one name per set bit and
 * joined with " | ". Other enums look up the whole value. A type-name prefix is added unless
 * renderTypeName is false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.VisualStudio.Utils
{
    internal static class EnumHelper
    {
        public static string FormatValue(long value, Type enumType, bool renderTypeName = true)
        {
            List<string> simpleValues = new List<string>();

            Dictionary<long, string> enumConstants = new Dictionary<long, string>();

            // The static check leaves out the instance field that holds an enum's underlying
            // value.
            foreach (var field in enumType.GetFields())
            {
                // Obsolete members are skipped; of members sharing one value, the last one names it.
                if (field.IsStatic)
                {
                    if (field.GetCustomAttributes(typeof(ObsoleteAttribute), false).Length == 0)
                        enumConstants[Convert.ToInt64(field.GetRawConstantValue())] = field.Name;
                }
            }

            if (enumType.IsDefined(typeof(FlagsAttribute), false))
            {
                if (value == 0)
                {
                    // If no member has value 0, the dictionary indexer throws
                    // KeyNotFoundException.
                    return enumConstants[0];
                }

                // Each set bit is looked up alone, so value 5 gives keys 1 and 4. Each single bit
                // that is set must have its own member, or the lookup throws.
                for (int i = 0; i < 64; i++)
                {
                    long flagToCheck = value & (1L << i);
                    if (flagToCheck != 0)
                    {
                        if (renderTypeName)
                            simpleValues.Add(enumType.Name + "." + enumConstants[flagToCheck]);
                        else
                            simpleValues.Add(enumConstants[flagToCheck]);
                    }
                }

                return string.Join(" | ", simpleValues);
            }
            
            // Values with no matching member throw here as well.
            if (renderTypeName)
                return enumType.Name + "." + enumConstants[value];
            
            return enumConstants[value];
        }
    }
}
