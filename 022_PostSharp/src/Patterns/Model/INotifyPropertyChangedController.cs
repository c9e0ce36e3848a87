/*
 * Gives access to the property-change notifications of an instance through paired changing and
 * changed members. Store and Raise variants take a property name. Child variants take a property
 * path plus a flag about the path's tail becoming not instrumented.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Equipment of <see cref="NotifyPropertyChangedAttribute"/>.
    /// </summary>
    [ExplicitCrossPackageInternal]
    internal interface INotifyPropertyChangedController
    {
        /// <summary>
        /// Gets the instance of the current object.
        /// </summary>
        INotifyPropertyChanged Instance { get; }
        

        void StorePropertyChanging(string propertyName);

        void RaisePropertyChanging(string propertyName);

        void RaiseChildPropertyChanging( PropertyPath propertyPath, bool tailChangingToNotInstrumented );

        void StorePropertyChanged(string propertyName);

        void RaisePropertyChanged(string propertyName);

        void RaiseChildPropertyChanged( PropertyPath propertyPath, bool tailChangedToNotInstrumented );
    }
}
