/*
 * Implements go-to-declaration in Visual Studio by searching a language's object-manager symbol
 * library for a declaration and opening the entry that matches it. IsGoToDeclarationAvailable
 * accepts a declaration only when it is not an event or field and its assembly full name equals
 * the assembly name of a supported project in the open solution. GoToDeclarationAsync records
 * feature usage, then runs GetCodePosition synchronously. GetCodePosition finds the adapter's
 * library, rewrites the declaration into something the library lists, builds search criteria, and
 * scans the results for an exact name match. The nested CodeLocationInfo wraps one result entry
 * and navigates to it; its file and line are read lazily and cached.
 */
using System;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.HQ;
using PostSharp.HQ.Ceip;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Package.Services
{
  [Export(typeof (IGoToDeclarationService))]
  [Immutable]
  internal class Vs11CodeLocationService : IGoToDeclarationService
  {
    /// <summary>
    /// Resolved once in the constructor through GetServiceChecked and never reassigned.
    /// </summary>
    [Reference] private readonly IVsObjectManager2 objectManager;
    [Reference] private readonly IVsSolution solution;
    [Reference] private readonly ILanguageAdapterFactory languageAdapterFactory;

    [ImportingConstructor]
    public Vs11CodeLocationService(SVsServiceProvider serviceProvider, ILanguageAdapterFactory languageAdapterFactory)
    {
      this.languageAdapterFactory = languageAdapterFactory;
      this.objectManager = (IVsObjectManager2) ServiceProviderHelper.GetServiceChecked(serviceProvider, typeof (SVsObjectManager));
      this.solution = (IVsSolution) ServiceProviderHelper.GetServiceChecked(serviceProvider, typeof (SVsSolution));
    }

    public bool IsGoToDeclarationAvailable(DeclarationInfo declaration)
    {
      // A null declaration, an event or a field is reported unavailable before any project is
      // enumerated.
      if (declaration == null || declaration.Kind == DeclarationKind.Event || declaration.Kind == DeclarationKind.Field)
        return false;

      // In the TS2012 case we have to check whether the assembly belongs to one of the projects of the solution.
      System.Collections.Generic.IEnumerable<IVsHierarchy> allProjects;
      try
      {
        // A COMException while enumerating projects counts as unavailable rather than being
        // propagated.
        allProjects = solution.GetAllProjects();
      }
      catch (COMException)
      {
        return false;
      }

      foreach (var hierarchy in allProjects)
      {
        // Hierarchies with no DTE project behind them are skipped.
        EnvDTE.Project project = hierarchy.ToDteProject();
        
        if (project == null)
          continue;

        string asmName = GetAssemblyName(project);

        // Returns on the first matching project; an unsupported project yields a null name from
        // GetAssemblyName.
        if (asmName == declaration.Assembly.FullName)
          return true;
      }

      return false;

    }

    public Task<bool> IsGoToDeclarationAvailableAsync(DeclarationInfo declaration, CancellationToken cancellationToken)
    {
      // Returns an already completed task, so the check runs on the caller's thread and the
      // cancellation token is never consulted.
      return Task.FromResult(this.IsGoToDeclarationAvailable(declaration));
    }


    private static string GetAssemblyName([Required] EnvDTE.Project project)
    {
      if (project.IsProjectSupported())
        return project.GetAssemblyName();

      return null;
    }


    public Task<bool> GoToDeclarationAsync(DeclarationInfo declaration, CancellationToken cancellationToken)
    {
      MetricsUtilities.ReportFeatureUsage("GoToDeclaration");
      // Passing true makes a FindLibrary failure throw and makes lookup misses write trace
      // warnings.
      return Task.FromResult(this.GetCodePosition(declaration, true));
    }

    /// <summary>
    /// Returns true only when Visual Studio reports a successful navigation. traceErrors chooses
    /// between throwing or tracing and silently returning false.
    /// </summary>
    private bool GetCodePosition(DeclarationInfo declaration, bool traceErrors)
    {
      IVsLibrary2 library;
      // A null adapter means the declaration's language has no class-view support here.
      var languageAdapter = languageAdapterFactory.GetLanguageAdapter(declaration);

      if (languageAdapter == null)
        return false;

      var libraryGuid = languageAdapter.LibraryGuid;

      // With traceErrors a failing HRESULT goes through ExceptionHandler.ThrowOnFailure; otherwise
      // any nonzero HRESULT returns false.
      if (traceErrors)
        ExceptionHandler.ThrowOnFailure(this.objectManager.FindLibrary(ref libraryGuid, out library),
          "IVsObjectManager2.FindLibrary failed.");
      else if (this.objectManager.FindLibrary(ref libraryGuid, out library) != 0)
        return false;

      if (declaration == null)
        return false;

      var d = declaration;

      bool partialMatch = false;
      // A parameter is located by searching for its parent method instead.
      if (d.Kind == DeclarationKind.Parameter)
      {
        d = ((ParameterDeclarationInfo) d).ParentMethod;
      }

      var memberDeclaration = d as MemberDeclarationInfo;


      if (memberDeclaration != null)
      {
        if (memberDeclaration.Kind == DeclarationKind.Accessor)
        {
          // An accessor is located through the member that owns it.
          d = ((AccessorDeclarationInfo) memberDeclaration).ParentMember;
        }

        // These cases need a substring search. For example, a MemberName of "IDisposable.Dispose"
        // has '.' at index 11, so IndexOfAny returns 11, which is at least 0, and partialMatch
        // becomes true.
        if (d.Kind == DeclarationKind.Constructor
            || d.Kind == DeclarationKind.Destructor
            || ((MemberDeclarationInfo) d).MemberName.IndexOfAny(new[] {'.', '<'}) >= 0)
        {
          partialMatch = true;
        }
      }

      // This name is what each result is finally compared against. The search string starts out as
      // the same value.
      var fullyQualifiedName = languageAdapter.GetClassViewName(d, ClassViewNameOptions.AllTypes);
      var partiallyQualifiedName = fullyQualifiedName;

      if (d is ParametrizedMemberDeclaration)
      {
        // For parametrized members the search uses the name with parameters and widens to
        // substring matching. The final equality check still uses the AllTypes name.
        partiallyQualifiedName = languageAdapter.GetClassViewName(d, ClassViewNameOptions.AllTypesWithParameters);
        partialMatch = true;
      }

      VSOBSEARCHCRITERIA2[] searchCriteriaArray = new VSOBSEARCHCRITERIA2[1];
      // SO_PRESTRING alone is a prefix search; adding SO_SUBSTRING also admits names containing
      // the search string.
      searchCriteriaArray[0].eSrchType = partialMatch
        ? VSOBSEARCHTYPE.SO_PRESTRING | VSOBSEARCHTYPE.SO_SUBSTRING
        : VSOBSEARCHTYPE.SO_PRESTRING;
      // Set to 1 when the adapter's language is case-sensitive, otherwise 0.
      searchCriteriaArray[0].grfOptions = (uint) (languageAdapter.IsCaseSensitive ? 1 : 0);
      searchCriteriaArray[0].szName = partiallyQualifiedName;

      IVsObjectList2 objectList2;
      // Members are searched in the member list and types in the class list.
      var listType = d is MemberDeclarationInfo ? _LIB_LISTTYPE.LLT_MEMBERS : _LIB_LISTTYPE.LLT_CLASSES;
      TraceUtility.TraceInformation("Looking for: {0} (partial={1}, listType={2})", partiallyQualifiedName, partialMatch,
        listType);
      TraceUtility.TraceInformation("Matching : {0}", fullyQualifiedName);
      // Only a null list is treated as a failed lookup here.
      library.GetList2((uint) listType, 8U, searchCriteriaArray, out objectList2);
      if (objectList2 == null)
      {
        if (traceErrors)
        {
          TraceUtility.TraceWarning("Cannot find declaration '{0}' in IVsLibrary2.", declaration);
        }

        return false;
      }

      uint itemsCount;
      objectList2.GetItemCount(out itemsCount);

      TraceUtility.TraceInformation("{0} object(s) found.", itemsCount);

      // Entries are scanned in the order the library returns them. The first entry that passes the
      // filter and matches ends the search, whether or not navigation succeeds.
      for (uint index = 0; index < itemsCount; ++index)
      {
        object itemName;

        // Entries whose name property cannot be read are skipped.
        if (objectList2.GetProperty(index, 6, out itemName) == 0)
        {
          var qualifiedName = itemName as string;

          TraceUtility.TraceInformation("Found: {0}", qualifiedName);

          _LIB_LISTTYPE lib_listtype;

          // Each category falls back to its given default when it cannot be read. Only
          // memberAccess feeds the filter below.
          GetCategoryField(objectList2, index, LIB_CATEGORY.LC_LISTTYPE, out lib_listtype, _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS);

          _LIBCAT_MEMBERTYPE memberType;

          GetCategoryField(objectList2, index, LIB_CATEGORY.LC_MEMBERTYPE, out memberType, _LIBCAT_MEMBERTYPE.LCMT_TYPEDEF);

          _LIBCAT_MEMBERACCESS memberAccess;

          GetCategoryField(objectList2, index, LIB_CATEGORY.LC_MEMBERACCESS, out memberAccess,
            _LIBCAT_MEMBERACCESS.LCMA_PUBLIC);

          _LIBCAT_MODIFIERTYPE modifierType;

          GetCategoryField(objectList2, index, LIB_CATEGORY.LC_MODIFIER, out modifierType,
            _LIBCAT_MODIFIERTYPE.LCMDT_NONVIRTUAL);

          _LIBCAT_VISIBILITY visibility;

          GetCategoryField(objectList2, index, LIB_CATEGORY.LC_VISIBILITY, out visibility,
            _LIBCAT_VISIBILITY.LCV_VISIBLE);


          // Exclude instance constructor from the match if we are looking for a static one.
          if (d.Kind != DeclarationKind.Constructor ||
              !((ConstructorDeclarationInfo) d).IsStatic ||
              (memberAccess & _LIBCAT_MEMBERACCESS.LCMA_PRIVATE) != 0)
          {
            // This is an exact string comparison, so the prefix or substring search only widens
            // the candidate set.
            if (qualifiedName == fullyQualifiedName)
            {
              CodeLocationInfo result = new CodeLocationInfo(objectList2, qualifiedName, index);
              return result.NavigateTo();
            }
          }
        }
      }

      // Reached when the list is empty or no entry passed both checks.
      if (traceErrors)
        TraceUtility.TraceWarning(
          "Declaration '{0}' found in IVsLibrary2, but no found item matches the declaration.", declaration);

      return false;
    }

    /// <summary>
    /// Converts the raw category value to the enum T with Enum.ToObject. Any nonzero HRESULT yields
    /// defaultValue instead.
    /// </summary>
    private static void GetCategoryField<T>(IVsObjectList2 list, uint index, LIB_CATEGORY type, out T value, T defaultValue)
    {
      uint lpType;

      if (list.GetCategoryField2(index, (int) type, out lpType) == 0)
        value = (T) Enum.ToObject(typeof (T), lpType);

      else
        value = defaultValue;
    }

    /// <summary>
    /// Holds a result list and an entry index so that the location can be resolved or opened later.
    /// </summary>
    [ThreadAffine]
    private class CodeLocationInfo
    {
      [Reference]
      private readonly IVsObjectList2 objectList;
      private readonly string symbolName;
      private readonly uint index;

      /// <summary>
      /// Also serves as the loaded flag. It stays null after a failed load, so the next access
      /// retries.
      /// </summary>
      private string fileName;

      [Reference]
      private TextBufferRange range;

      public CodeLocationInfo(IVsObjectList2 objectList, string symbolName, uint index)
      {
        this.objectList = objectList;
        this.symbolName = symbolName;
        this.index = index;
      }

      /// <summary>
      /// GetSourceContext writes a native string pointer into fileNamePtr and returns the line
      /// through line. The text is copied into a managed string before any freeing.
      /// </summary>
      private unsafe void LoadPosition()
      {
        if (this.fileName != null)
          return;

        if (this.objectList == null)
        {
          TraceUtility.TraceWarning("Cannot get filename of symbol '{0}': IVsObjectList2 is null.", this.symbolName);
          return;
        }

        uint line;
        char* fileNamePtr = null;
        var hresult = this.objectList.GetSourceContext(this.index, (IntPtr) (void*) &fileNamePtr, out line);
        if (hresult != VSConstants.S_OK || fileNamePtr == null)
        {
          TraceUtility.TraceWarning("Cannot navigate to symbol '{0}' IVsObjectList2.GetSourceContext returned {1}.",
            this.symbolName, hresult);
          return;
        }

        this.fileName = new string(fileNamePtr);

        // The native string is freed only when the list implements IVsCoTaskMemFreeMyStrings;
        // otherwise the list keeps ownership of it.
        var memoryManager = this.objectList as IVsCoTaskMemFreeMyStrings;
        if (memoryManager != null)
        {
          Marshal.FreeCoTaskMem((IntPtr) (void*) fileNamePtr);
        }

        // Built from the reported line alone, with zero for the other two arguments.
        this.range = new TextBufferRange((int) line, 0, 0);
      }

      /// <summary>
      /// Reading either property triggers the lazy load. Both properties return null if loading
      /// failed.
      /// </summary>
      public string FileName
      {
        get
        {
          this.LoadPosition();
          return this.fileName;
        }
      }

      public TextBufferRange Range
      {
        get
        {
          this.LoadPosition();
          return this.range;
        }
      }


      /// <summary>
      /// Navigates without LoadPosition: the list opens the definition for the stored index, and
      /// only S_OK counts as success.
      /// </summary>
      public bool NavigateTo()
      {
        if (this.objectList == null)
        {
          TraceUtility.TraceWarning("Cannot navigate to symbol '{0}': IVsObjectList2 is null.", this.symbolName);
          return false;
        }

        var hresult = this.objectList.GoToSource(this.index, VSOBJGOTOSRCTYPE.GS_DEFINITION);
        if (hresult != VSConstants.S_OK)
        {
          TraceUtility.TraceWarning("Can not navigate to symbol '{0}' IVsObjectList2.GoToSource returned {1}.", this.symbolName,
            hresult);
          return false;
        }

        return true;
      }
    }
  }
}
