/*
 * Answers quick-action filter questions against the Visual Studio DTE code model, for a context
 * that wraps a code element, its file code model and its project hierarchy. CreateContext builds
 * that context, and the explicit IsEligible casts it and defers to the inherited IsEligible, while
 * the protected overrides supply the per-rule and per-filter answers. Most Evaluate overloads
 * return false unless the context is a declaration, then cast the code element according to its
 * Kind and read one property. The base-type and custom-attribute checks recurse through base
 * types, and the multicast attribute check also asks the solution model for aspect references. In
 * several places, transient or COM failures from the code model become false, while cancellation
 * exceptions are left to propagate.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.HQ;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Package.Services 
{
  /// <summary>
  /// Exported for MEF composition, which also fills the imported model service field when the
  /// container creates this evaluator.
  /// </summary>
  [Export]
  internal class DteQuickActionContextEvaluator : QuickActionFilterEvaluator<DteQuickActionContext> , IQuickActionContextFilterEvaluator
  {
    /// <summary>
    /// Tested with a bitwise AND against a rule's AcceptableTargets when the context is not a
    /// declaration; a rule sharing no bit with this mask is rejected.
    /// </summary>
    private const int NonDeclarationTargetsMask = 0x4800;
    /// <summary>
    /// Tested the same way, but only for namespace declarations.
    /// </summary>
    private const int NamespaceTargetsMask = 0x4000;

    /// <summary>
    /// Lazy, so the model service is resolved only the first time the multicast attribute path
    /// reads Value.
    /// </summary>
    [Import]
    private Lazy<IModelService> modelService;


    /// <summary>
    /// Three cases decide eligibility: non-declaration contexts and namespaces only test the rule's
    /// target bits against a mask, while every other declaration must share a flag with the rule's
    /// targets and also pass the attribute comparison.
    /// </summary>
    protected override bool IsEligibleImpl( DteQuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken )
    {
      if ( context.ContextKind != QuickActionContextKind.Declaration )
      {
        if ( ( (int) rule.AcceptableTargets & NonDeclarationTargetsMask ) == 0 )
        {
          return false;
        }
      }
      else
      {
        if ( context.CodeElement.Kind == vsCMElement.vsCMElementNamespace )
        {
          if ( ( (int) rule.AcceptableTargets & NamespaceTargetsMask ) == 0 )
          {
            return false;
          }
        }
        else
        {
          // If DeclarationKind and AcceptableTargets have no flag in common, the AND is zero and
          // the rule is rejected; short-circuiting means CompareAttributes runs only when the
          // targets match.
          if ( ( context.DeclarationKind & rule.AcceptableTargets ) == 0 ||
               !MulticastAttributesComparer.CompareAttributes( rule.AcceptableAttributes, context.CodeElement ) )
          {
            return false;
          }
        }
      }

      return true;
    }


    protected override bool Evaluate(DteQuickActionContext context, BaseTypeFilter filter, CancellationToken cancellationToken)
    {
      if (context.ContextKind != QuickActionContextKind.Declaration)
      {
        return false;
      }


      // A type element is tested itself, and any other declaration, such as a method, is tested
      // through its declaring type, so a member matches when its enclosing type does; no declaring
      // type means false.
      var type = context.CodeElement as CodeType ?? context.CodeElement.GetDeclaringType();
      if (type != null)
      {
        cancellationToken.ThrowIfCancellationRequested();
        if (Matches(filter, type, cancellationToken))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Checks direct bases first, then implemented interfaces, and only when Inherited is set
    /// recurses into each base, comparing full names with filter.BaseTypes. Interfaces of a base
    /// type are reached because the recursive call repeats the interface step.
    /// </summary>
    bool Matches(BaseTypeFilter filter, CodeType codeType, CancellationToken cancellationToken)
    {
      // Only classes and structs are asked for ImplementedInterfaces; for any other type
      // implements stays null and the interface loop is skipped.
      CodeElements implements = (codeType as CodeClass)?.ImplementedInterfaces ??
                                (codeType as CodeStruct)?.ImplementedInterfaces;

      IEnumerator enumerator = codeType.Bases.GetEnumeratorSafe();
      while (enumerator.MoveNext())
      {
        cancellationToken.ThrowIfCancellationRequested();
        var type = enumerator.Current as CodeType;
        if (type != null && filter.BaseTypes.Contains(type.FullName))
        {
          return true;
        }
      }

      if (implements != null)
      {
        enumerator = implements.GetEnumeratorSafe();
        while (enumerator.MoveNext())
        {
          cancellationToken.ThrowIfCancellationRequested();
          var ccType = enumerator.Current as CodeType;
          if (ccType != null && filter.BaseTypes.Contains(ccType.FullName))
          {
            return true;
          }
        }
      }

      // Example: C derives from B, B from A, and the filter names A. C's bases yield B, which does
      // not match; the recursion into B then finds A among B's bases and returns true.
      if (filter.Inherited)
      {
        enumerator = codeType.Bases.GetEnumeratorSafe();
        while (enumerator.MoveNext())
        {
          cancellationToken.ThrowIfCancellationRequested();
          var type = enumerator.Current as CodeType;
          if (type != null && Matches(filter, type, cancellationToken))
          {
            return true;
          }
        }
      }

      return false;
    }

    protected override bool Evaluate( DteQuickActionContext context, CustomAttributeFilter filter, CancellationToken cancellationToken )
    {
      if ( context.ContextKind != QuickActionContextKind.Declaration )
      {
        return false;
      }

      // Types go to the CodeType overload, which can also walk base classes; every other element
      // goes straight to the element overload.
      var codeType = context.CodeElement as CodeType;
      return codeType != null
               ? this.CheckCustomAttributes( context, filter, codeType, cancellationToken )
               : this.CheckCustomAttributes( context, filter, context.CodeElement, cancellationToken );

    }

    protected override bool Evaluate(DteQuickActionContext context, FieldOrAutomaticPropertyFilter filter, CancellationToken cancellationToken)
    {
      // No ContextKind check here: variables always pass, properties pass only when the
      // automatic-property test is true, and every other kind fails. The cast is valid because
      // Kind was matched first.
      switch (context.CodeElement.Kind)
      {
          case vsCMElement.vsCMElementVariable:
            return true;
          case vsCMElement.vsCMElementProperty:
            var p2 = (CodeProperty2)context.CodeElement;
            return p2.IsAutomaticProperty();                                
          default:
            return false;

      }
    }

    protected override bool Evaluate(DteQuickActionContext context, HasSetterFilter filter, CancellationToken cancellationToken)
    {
      if (context.ContextKind != QuickActionContextKind.Declaration)
      {
        return false;
      }

      var kind = context.CodeElement.Kind;
      // Declarations that are not properties pass; a property passes only when it has a setter.
      return kind != vsCMElement.vsCMElementProperty || ((CodeProperty)context.CodeElement).Setter != null;
    }

    protected override bool Evaluate(DteQuickActionContext context, BoundaryMemberFilter filter, CancellationToken cancellationToken)
    {
      // Only functions qualify. Public, project, project-or-protected and assembly-or-family
      // access return true at once.
      var function = context.CodeElement as CodeFunction2;
      if (function == null)
      {
        return false;
      }

      switch (function.Access)
      {
        case vsCMAccess.vsCMAccessPublic:
        case vsCMAccess.vsCMAccessProject:
        case vsCMAccess.vsCMAccessProjectOrProtected:
        case vsCMAccess.vsCMAccessAssemblyOrFamily:
          return true;

      }

      // Any other access, for example private, still qualifies when the name contains a dot, such
      // as "IFoo.Bar".
      return function.Name.Contains(".");
    }

    protected override bool Evaluate( DteQuickActionContext context, IsOutParameterFilter filter, CancellationToken cancellationToken )
    {
      if ( context.ContextKind != QuickActionContextKind.Declaration || context.CodeElement.Kind != vsCMElement.vsCMElementParameter)
      {
        return false;
      }

      // The Kind test above guarantees this cast holds.
      var parameter = (CodeParameter) context.CodeElement;
      return parameter.IsOut();
    }

    protected override bool Evaluate( DteQuickActionContext context, IsRefParameterFilter filter, CancellationToken cancellationToken )
    {
      if (context.ContextKind != QuickActionContextKind.Declaration || context.CodeElement.Kind != vsCMElement.vsCMElementParameter)
      {
        return false;
      }

      var parameter = (CodeParameter)context.CodeElement;
      return parameter.IsRef();
    }



    protected override bool Evaluate(DteQuickActionContext context, StaticMemberFilter filter, CancellationToken cancellationToken)
    {
      if (context.ContextKind != QuickActionContextKind.Declaration)
      {
        return false;
      }
      // Each supported kind is cast to its own code model interface to read IsShared; parameters,
      // types and every other kind are never treated as static.
      switch (context.CodeElement.Kind)
      {
        case vsCMElement.vsCMElementFunction:
          return ((CodeFunction2)context.CodeElement).IsShared;
        case vsCMElement.vsCMElementEvent:
          return ((CodeEvent)context.CodeElement).IsShared;
        case vsCMElement.vsCMElementProperty:
          return ((CodeProperty2)context.CodeElement).IsShared;
        case vsCMElement.vsCMElementVariable:
          return ((CodeVariable2)context.CodeElement).IsShared;
        default:
          return false;
      }
    }

    protected override bool Evaluate(DteQuickActionContext context, LocationTypeFilter filter, CancellationToken cancellationToken)
    {
      if (context.ContextKind != QuickActionContextKind.Declaration)
      {
        return false;
      }

      try
      {
        // The full name of the element's type must appear in filter.Types; a
        // TransientCodeModelException counts as no match.
        var typeRef = (CodeTypeRef2)context.CodeElement.GetElementType();
        string typeName = typeRef.AsFullName;
        return filter.Types.Contains(typeName);
      }
      catch (TransientCodeModelException)
      {
        return false;
      }
    }
    
    protected override bool Evaluate(DteQuickActionContext context, ReferenceTypeLocationFilter filter, CancellationToken cancellationToken)
    {
      if (context.ContextKind != QuickActionContextKind.Declaration)
      {
        return false;
      }

      try
      {
        return context.CodeElement.GetElementType().IsReferenceType();
      }
      catch (TransientCodeModelException)
      {
        return false;
      }
    }

    protected override bool Evaluate(DteQuickActionContext context, VoidReturnTypeFilter filter, CancellationToken cancellationToken)
    {
      if (context.ContextKind != QuickActionContextKind.Declaration 
        || context.CodeElement.Kind != vsCMElement.vsCMElementFunction )
      {
        return false;
      }

      var function = (CodeFunction) context.CodeElement;

      // A property getter counts as void only when its parent is an event; constructors, setters
      // and destructors never count; other functions read their return type kind, and code model
      // failures give false.
      switch (function.FunctionKind)
      {
        case vsCMFunction.vsCMFunctionPropertyGet:
          return (function.Parent is CodeEvent);
        case vsCMFunction.vsCMFunctionConstructor:
        case vsCMFunction.vsCMFunctionPropertySet:
        case vsCMFunction.vsCMFunctionDestructor:
          return false;
        default:
          {
            bool isVoid;
            try
            {
              isVoid = function.FunctionKind == vsCMFunction.vsCMFunctionPropertySet
                       || function.GetTypeSafe().TypeKind == vsCMTypeRef.vsCMTypeRefVoid;
            }
            catch (TransientCodeModelException)
            {
              isVoid = false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {               
              isVoid = false;
            }

            return isVoid;
          }
      }

    }


    protected override bool Evaluate(DteQuickActionContext context, HasByRefParameter filter, CancellationToken cancellationToken)
    {
       if (context.ContextKind != QuickActionContextKind.Declaration || context.CodeElement.Kind != vsCMElement.vsCMElementFunction)
      {
        return false;
      }

      var function = (CodeFunction)context.CodeElement;


      // Constructors, accessors and destructors never count, whatever their parameters.
      switch (function.FunctionKind)
      {
        case vsCMFunction.vsCMFunctionConstructor:
        case vsCMFunction.vsCMFunctionPropertyGet:
        case vsCMFunction.vsCMFunctionPropertySet:
        case vsCMFunction.vsCMFunctionDestructor:
          return false;
      }

      try
      {
        // The first out or ref parameter ends the scan with true. The OperationCanceledException
        // from the token is not caught by either handler, so it reaches the caller.
        foreach (var parameter in function.Parameters.GetSafeEnumerable<CodeParameter>())
        {
          cancellationToken.ThrowIfCancellationRequested();
          if (parameter.IsOut() || parameter.IsRef())
          {
            return true;
          }
        }

        return false;
      }
      catch (TransientCodeModelException)
      {
        return false;
      }
      catch (System.Runtime.InteropServices.COMException)
      {
        return false;
      }
    }




    protected override bool Evaluate(DteQuickActionContext context, IsInterfaceFilter filter, CancellationToken cancellationToken)
    {
      // No ContextKind check; true only when the element itself is an interface.
      bool result = context.CodeElement is CodeInterface;
      return result;
    }

    protected override DteQuickActionContext GetDeclaringTypeContext(DteQuickActionContext context)
    {
      // Callers receive null instead of a context when the element has no declaring type.
      CodeType declaringType = context.CodeElement.GetDeclaringType();

      if (declaringType == null)
      {
        return null;
      }

      // Keeps the same hierarchy and file code model and swaps the element for its declaring type.
      return new DteQuickActionContext( context.Hierarchy, context.FileCodeModel, (CodeElement) declaringType );
    }



    /// <summary>
    /// Own attributes are checked first; with Inherited set, only classes walk their bases, and an
    /// InvalidOperationException while copying them gives false.
    /// </summary>
    private bool CheckCustomAttributes( DteQuickActionContext context, CustomAttributeFilter filter, CodeType codeType, CancellationToken cancellationToken )
    {
      if (this.CheckCustomAttributes(context, filter, (CodeElement) codeType, cancellationToken))
      {
        return true;
      }


      if (filter.Inherited)
      {
        var cls = codeType as CodeClass;
        if (cls == null)
          return false;

        IList<CodeElement> bases;
        try
        {
          bases = codeType.Bases.ToArray();
        }
        catch (InvalidOperationException)
        {
          return false;
        }


        foreach (var baseElement in bases)
        {
          var baseType = baseElement as CodeType;
          if (baseType == null)
          {
            // A base that is not a CodeType is resolved through CodeTypeRef.CodeType; bases that
            // resolve to nothing are skipped.
            var ccTypeRef = baseElement as CodeTypeRef;
            if (ccTypeRef != null)
            {
              baseType = ccTypeRef.CodeType;
            }
          }

          // The recursion goes through this CodeType overload again, so the whole base chain is
          // searched.
          if (baseType != null && this.CheckCustomAttributes( context, filter, baseType, cancellationToken ) )
          {
            return true;
          }


        }
      }

      return false;
    }

    private bool CheckCustomAttributes ( DteQuickActionContext context, CustomAttributeFilter filter, CodeElement codeElement, CancellationToken cancellationToken )
    {
      if (codeElement is CodeNamespace)
      {
        return false;
      }


      var attributes = codeElement.GetAttributes();
      foreach (CodeAttribute2 attribute in attributes )
      {
        cancellationToken.ThrowIfCancellationRequested();

        // Names are trimmed by NameUtils before lookup, so filter entries are compared in trimmed
        // form; the aspect-reference check below trims the same way.
        string attributeName = NameUtils.GetTrimmedAttributeName(attribute.Name);

        if (filter.CustomAttributes.Contains(attributeName ))
          return true;
      }
 

      // With Multicast set, attributes on the declaring type count too. Because type is a
      // CodeType, the recursive call picks the CodeType overload, so base classes of the declaring
      // type are searched when Inherited is also set.
      if ( filter.Multicast )
      {
        var type = codeElement.GetDeclaringType();
        // When a distinct declaring type exists its result is returned directly, so the
        // aspect-reference lookup below runs only for an element that is its own declaring type or
        // has none.
        if (type != null && type != codeElement)
        {
          // We need to check attributes of the parent type.
          return this.CheckCustomAttributes( context, filter, type, cancellationToken );
        }

        ProjectItem item = null;

        try
        {

          item = codeElement.ProjectItem;
        }
        catch ( System.Runtime.InteropServices.COMException )
        {
          // This can happen when we are in an interactive project.
          return false;
        }
        

        // Looks up aspect references on this element by its project's assembly name and its full
        // name; only AspectTargetInfo entries count, matched by the trimmed full name of the
        // aspect class declaration. A null list gives false.
        IList<IAspectReference> references = modelService.Value.Solution.FindAspectReferences(item.ContainingProject.GetAssemblyName(), codeElement.FullName);
        if (references != null)
        {
          if (references.OfType<AspectTargetInfo>()
            .Any(reference => filter.CustomAttributes.Contains(NameUtils.GetTrimmedAttributeName(reference.AspectClass.AspectClassDeclaration.FullName))))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Either accessor being automatic is enough for the property to count.
    /// </summary>
    private static bool IsAutomaticProperty(CodeProperty2 property)
    {
      return IsAutomaticAccessor(property.Getter) || IsAutomaticAccessor(property.Setter);
    }

    /// <summary>
    /// An accessor counts as automatic when its source text has no "{": "get;" is automatic, "get {
    /// return x; }" is not. A missing accessor is never automatic.
    /// </summary>
    private static bool IsAutomaticAccessor( CodeFunction function )
    {
      if ( function == null )
      {
        return false;
      }

      // The text length is EndPoint's absolute offset minus StartPoint's, read from an edit point
      // placed at the start.
      var accessor = function.StartPoint.CreateEditPoint().GetText( function.EndPoint.AbsoluteCharOffset - function.StartPoint.AbsoluteCharOffset );
      return !accessor.Contains( "{" );
    }

    public Task<QuickActionContext> CreateContext(IVsHierarchy hierarchy, FileCodeModel fileCodeModel, CodeElement codeElement, object buffer, CancellationToken cancellationToken)
    {
      // Builds the context synchronously and returns it as an already completed task.
      return Task.FromResult<QuickActionContext>(new DteQuickActionContext(hierarchy, fileCodeModel, codeElement));
    }

    /// <summary>
    /// Casts to DteQuickActionContext, so any other context type throws InvalidCastException;
    /// traces the rule before deferring to the inherited IsEligible.
    /// </summary>
    bool IQuickActionContextFilterEvaluator.IsEligible( QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken ) 
    {
      TraceUtility.TraceInformation("Determining eligibility of rule {0}...", rule );
      var typedContext = (DteQuickActionContext)context;
      return IsEligible(typedContext, rule, cancellationToken);
    }
  }  
}
