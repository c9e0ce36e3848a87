/*
 * Finds the text range for a Visual Studio code-model element by dispatching on its kind to one of
 * several specialised locators. The constructor builds most locators around one shared parser.
 * Function elements are split again by function kind, and anything unrecognised goes to a default
 * locator.
 */
using System.ComponentModel.Composition;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using IServiceProvider = System.IServiceProvider;

namespace PostSharp.VisualStudio.Services.Language
{
  /// <inheritdoc />
  [Immutable]
  internal class CodeLocator : ICodeLocator
  {
    public CodeLocator( BaseCodeParser parser )
    {
      this.methodCodeLocator = new MethodCodeLocator( parser );
      this.operatorCodeLocator = new OperatorCodeLocator( parser );
      this.propertyCodeLocator = new PropertyCodeLocator( parser );
      this.accessorCodeLocator = new AccessorCodeLocator( parser );
      // The default locator takes no parser; it is given vsCMPartNavigate as the part of the
      // element to locate.
      this.defaultCodeLocator = new DefaultCodeLocator( vsCMPart.vsCMPartNavigate );
      this.eventCodeLocator = new EventCodeLocator( parser );
    }

    /// <inheritdoc />
    public TextBufferRange GetCodeLocation( CodeElement codeElement )
    {
      switch ( codeElement.Kind )
      {
        case vsCMElement.vsCMElementFunction:
          // The cast holds because the Kind case guarantees a function element.
          var codeFunction = (CodeFunction) codeElement;

          // A function kind whose integer value is 1024 goes to the operator locator, and this
          // test runs before the accessor test.
          if ( (int) codeFunction.FunctionKind == 1024 )
          {
            return this.operatorCodeLocator.GetCodeLocation( codeElement );
          }

          // Only property get and set accessors reach the accessor locator; every other function
          // kind, constructors included, falls through to the method locator.
          if ( codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertyGet ||
               codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertySet )
          {
            return this.accessorCodeLocator.GetCodeLocation( codeElement );
          }

          return this.methodCodeLocator.GetCodeLocation( codeElement );

        case vsCMElement.vsCMElementProperty:
          return this.propertyCodeLocator.GetCodeLocation( codeElement );

        case vsCMElement.vsCMElementEvent:
          return this.eventCodeLocator.GetCodeLocation( codeElement );

        case vsCMElement.vsCMElementImportStmt:
          return this.importCodeLocator.GetCodeLocation( codeElement );

        // Any other kind, such as classes or namespaces, is handled by the default locator.
        default:
          return this.defaultCodeLocator.GetCodeLocation( codeElement );
      }
    }

#pragma warning disable SA1600 // Elements should be documented

    [Child]
    private MethodCodeLocator methodCodeLocator { get; set; }

    [Child]
    private OperatorCodeLocator operatorCodeLocator { get; set; }

    [Child]
    private PropertyCodeLocator propertyCodeLocator { get; set; }

    [Child]
    private EventCodeLocator eventCodeLocator { get; set; }

    [Child]
    private AccessorCodeLocator accessorCodeLocator { get; set; }

    [Child]
    private DefaultCodeLocator defaultCodeLocator { get; set; }

    /// <summary>
    /// Unlike the other locators, this one is created at declaration and takes no parser.
    /// </summary>
    [Child]
    private ImportCodeLocator importCodeLocator { get; set; } = new ImportCodeLocator();

#pragma warning restore SA1600 // Elements should be documented
  }
}
