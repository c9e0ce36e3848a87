using PostSharp.Extensibility;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis;
using PostSharp.Reflection;
using System;
using System.Reflection;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Marks a method or a class as having no side effect. Makes sure that all parameters are immutable.
    /// In the case of classes, makes sure that all methods are immutable. 
    /// The attribute cannot be applied to interfaces because whether an interface method has side effect depends on its implementation.
    /// In the case of interface methods, use the attribute on each implementation of this method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly, AllowMultiple = true )]
    [MulticastAttributeUsage( MulticastTargets.Method,
      AllowMultiple = false, PersistMetaData = true )]
    public sealed class PureAttribute : MulticastAttribute, IValidableAnnotation
    {
        public bool CompileTimeValidate( object target )
        {
            MethodBase method = (MethodBase) target;
            if ( !InpcMemberAnalysis.HasOnlyImmutableOrObjectParameters( method ) )
            {
                Common.ModelMessageSource.Instance.Write( method, SeverityType.Error, "DOM004", ReflectionApiWrapper.FullName( method ) );
                return false;
            }

            return true;
        }
    }
}
