/*
 * Unwraps an object to the instance behind its dynamic interface: null stays null, an
 * IDynamicInterface yields its Object, and anything else is returned unchanged.
 */
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model
{
    internal static class DynamicInterfaceExtension
    {
        public static object GetObject( this object obj )
        {
            if ( obj == null )
                return null;

            var dynamicInterface = obj as IDynamicInterface;
            if ( dynamicInterface != null )
                return dynamicInterface.Object;
            else
                return obj;
        }
    }
}
