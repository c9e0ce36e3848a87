using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model.Common;
using PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis;

namespace PostSharp.Patterns.Model
{
  /// <summary>
  /// Custom-attribute that annotate methods supporting the <em>idempotent invokation pattern.</em> Implementing this patterns 
  /// allows the method to be invoked twice without side-effect.
  /// </summary>
  [MulticastAttributeUsage(MulticastTargets.Method, PersistMetaData = true)]
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Method)]
  public sealed class IdempotentAttribute : MulticastAttribute, IValidableAnnotation
  {
    public bool CompileTimeValidate ( object target )
    {
      MethodBase method = (MethodBase) target;
      
      if ( ! InpcMemberAnalysis.HasOnlyIntrinsicOrObjectParameters( method ) )
      {
        ModelMessageSource.Instance.Write( method, SeverityType.Error, "DOM004", PostSharp.Reflection.ReflectionApiWrapper.FullName ( method ) );
        return false;
      }

      return true;
    }
  }  
}
