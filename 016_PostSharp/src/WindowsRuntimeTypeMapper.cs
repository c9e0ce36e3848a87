/*
 * Translates a full Windows Runtime type name into the assembly-qualified name of the .NET type
 * that projects it, using a fixed table. GetClrTypeName is the only entry point, and it returns
 * null for any name outside the table.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

/// <summary>
/// Holds no state apart from the read-only table, which is built when the class is initialized and
/// is only read afterwards.
/// </summary>
internal static class WindowsRuntimeTypeMapper
{
    /// <summary>
    /// Keys are full Windows Runtime names, with a backtick and arity for generic types, and values
    /// have the form "type name, assembly name". Many entries change both the name and the
    /// assembly: Windows.Foundation.Collections.IVector`1 becomes
    /// System.Collections.Generic.IList`1 in System.Runtime. Value types such as
    /// Windows.Foundation.Point keep their name and only move to System.Runtime.WindowsRuntime. The
    /// Media entries also change namespace, so Windows.UI.Xaml.Media.KeyTime becomes
    /// Windows.UI.Xaml.Media.Animation.KeyTime.
    /// </summary>
    private static readonly Dictionary<string, string> redirectedTypes =
        new Dictionary<string, string>
            {
                { "Windows.Foundation.IReference`1", "System.Nullable`1, System.Runtime" },
                { "Windows.Foundation.DateTime", "System.DateTimeOffset, System.Runtime" },
                { "Windows.Foundation.EventHandler`1", "System.EventHandler`1, System.Runtime" },
                {
                    "Windows.Foundation.EventRegistrationToken",
                    "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken, System.Runtime.InteropServices.WindowsRuntime"
                },
                { "Windows.Foundation.HResult", "System.Exception, System.Runtime" },
                { "Windows.Foundation.Point", "Windows.Foundation.Point, System.Runtime.WindowsRuntime" },
                { "Windows.Foundation.Rect", "Windows.Foundation.Rect, System.Runtime.WindowsRuntime" },
                { "Windows.Foundation.Size", "Windows.Foundation.Size, System.Runtime.WindowsRuntime" },
                { "Windows.Foundation.TimeSpan", "System.TimeSpan, System.Runtime" },
                { "Windows.Foundation.IClosable", "System.IDisposable, System.Runtime" },
                { "Windows.Foundation.Uri", "System.Uri, System.Runtime" },
                { "Windows.Foundation.Collections.IIterable`1", "System.Collections.Generic.IEnumerable`1, System.Runtime" },
                { "Windows.Foundation.Collections.IVector`1", "System.Collections.Generic.IList`1, System.Runtime" },
                { "Windows.Foundation.Collections.IVectorView`1", "System.Collections.Generic.IReadOnlyList`1, System.Runtime" },
                { "Windows.Foundation.Collections.IMap`2", "System.Collections.Generic.IDictionary`2, System.Runtime" },
                { "Windows.Foundation.Collections.IMapView`2", "System.Collections.Generic.IReadOnlyDictionary`2, System.Runtime" },
                { "Windows.Foundation.Collections.IKeyValuePair`2", "System.Collections.Generic.KeyValuePair`2, System.Runtime" },
                {
                    "Windows.Foundation.Metadata.AttributeUsageAttribute",
                    "System.AttributeUsageAttribute, System.Runtime"
                },
                { "Windows.Foundation.Metadata.AttributeTargets", "System.AttributeTargets, System.Runtime" },
                { "Windows.UI.Color", "Windows.UI.Color, System.Runtime.WindowsRuntime" },
                { "Windows.UI.Xaml.CornerRadius", "Windows.UI.Xaml.CornerRadius, System.Runtime.WindowsRuntime.UI.Xaml" },
                { "Windows.UI.Xaml.Duration", "Windows.UI.Xaml.Duration, System.Runtime.WindowsRuntime.UI.Xaml" },
                { "Windows.UI.Xaml.DurationType", "Windows.UI.Xaml.DurationType, System.Runtime.WindowsRuntime.UI.Xaml" },
                { "Windows.UI.Xaml.GridLength", "Windows.UI.Xaml.GridLength, System.Runtime.WindowsRuntime.UI.Xaml" },
                { "Windows.UI.Xaml.GridUnitType", "Windows.UI.Xaml.GridUnitType, System.Runtime.WindowsRuntime.UI.Xaml" },
                {
                    "Windows.UI.Xaml.Controls.Primitives.GeneratorPosition",
                    "Windows.UI.Xaml.Controls.Primitives.GeneratorPosition, System.Runtime.WindowsRuntime.UI.Xaml"
                },
                {
                    "Windows.UI.Xaml.Data.INotifyPropertyChanged",
                    "System.ComponentModel.INotifyPropertyChanged, System.ObjectModel"
                },
                {
                    "Windows.UI.Xaml.Data.PropertyChangedEventHandler",
                    "System.ComponentModel.PropertyChangedEventHandler, System.ObjectModel"
                },
                {
                    "Windows.UI.Xaml.Data.PropertyChangedEventArgs",
                    "System.ComponentModel.PropertyChangedEventArgs, System.ObjectModel"
                },
                { "Windows.UI.Xaml.Input.ICommand", "System.Windows.Input.ICommand, System.ObjectModel" },
                { "Windows.UI.Xaml.Interop.IBindableIterable", "System.Collections.IEnumerable, System.Runtime" },
                { "Windows.UI.Xaml.Interop.IBindableVector", "System.Collections.IList, System.Runtime" },
                {
                    "Windows.UI.Xaml.Interop.INotifyCollectionChanged",
                    "System.Collections.Specialized.INotifyCollectionChanged, System.ObjectModel"
                },
                {
                    "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventArgs",
                    "System.Collections.Specialized.NotifyCollectionChangedEventArgs, System.ObjectModel"
                },
                {
                    "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventHandler",
                    "System.Collections.Specialized.NotifyCollectionChangedEventHandler, System.ObjectModel"
                },
                {
                    "Windows.UI.Xaml.Interop.NotifyCollectionChangedAction",
                    "System.Collections.Specialized.NotifyCollectionChangedAction, System.ObjectModel"
                },
                { "Windows.UI.Xaml.Interop.TypeName", "System.Type, System.Runtime" },
                { "Windows.UI.Xaml.Media.KeyTime", "Windows.UI.Xaml.Media.Animation.KeyTime, System.Runtime.WindowsRuntime.UI.Xaml" },
                {
                    "Windows.UI.Xaml.Media.RepeatBehavior",
                    "Windows.UI.Xaml.Media.Animation.RepeatBehavior, System.Runtime.WindowsRuntime.UI.Xaml"
                },
                {
                    "Windows.UI.Xaml.Media.RepeatBehaviorType",
                    "Windows.UI.Xaml.Media.Animation.RepeatBehaviorType, System.Runtime.WindowsRuntime.UI.Xaml"
                },
                {
                    "Windows.UI.Xaml.Media.Media3D.Matrix3D",
                    "Windows.UI.Xaml.Media.Media3D.Matrix3D, System.Runtime.WindowsRuntime.UI.Xaml"
                },
            };

    /// <summary>
    /// Lookup uses the dictionary's default ordinal, case-sensitive comparison, so the key must
    /// match exactly, arity suffix included. "Windows.Foundation.Collections.IIterable`1" yields
    /// "System.Collections.Generic.IEnumerable`1, System.Runtime", while
    /// "Windows.Foundation.Collections.IIterable" yields null. A null argument makes TryGetValue
    /// throw ArgumentNullException.
    /// </summary>
    public static string GetClrTypeName( string fullTypeName )
    {
        string assemblyQualifiedName;
        if ( redirectedTypes.TryGetValue( fullTypeName, out assemblyQualifiedName ) )
        {
            // The value carries the assembly name after the comma, so the caller gets both the
            // type and the assembly that holds it.
            return assemblyQualifiedName;
        }
        else
        {
            // Returned for any name not in the table, such as Windows.Foundation.IAsyncAction, so
            // callers must check for null before using the result.
            return null;
        }
    }
}
