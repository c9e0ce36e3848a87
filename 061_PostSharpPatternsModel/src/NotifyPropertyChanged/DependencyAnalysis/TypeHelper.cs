/*
 * Extension methods that classify types. Intrinsic means primitive or string. Immutable covers the
 * simple type codes, enums, and value types in the System namespace.
 */
using System;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
  internal static class TypeHelper
  {
    public static bool IsIntrinsic( this Type type ) => type.IsPrimitive || type == typeof(string);

    public static bool IsImmutable( this Type type )
    {
      var typeCode = Type.GetTypeCode( type );

      // The range Boolean through String takes in Int32, Decimal, DateTime and String. Object,
      // DBNull and Empty fall outside it.
      if (typeCode >= TypeCode.Boolean && typeCode <= TypeCode.String)
      {
        return true;
      }

      if (type.IsEnum)
      {
        return true;
      }

      // This catches structs such as Guid or TimeSpan, whose type code is Object.
      if (type.IsValueType && type.Namespace == "System")
      {
        return true;
      }

      return false;
    }
  }
}
