/*
 * Implements go-to-declaration by searching a language's Visual Studio object library for a
 * class-view name built from a declaration, then opening the source of the matching entry.
 * IsGoToDeclarationAvailable answers from project assembly names alone. GoToDeclarationAsync runs
 * GetCodePosition, which does the following in order: resolve the language adapter and its
 * library, build the search text, query the library with GetList2, filter the results by exact
 * full name, and navigate through a CodeLocationInfo wrapping the matching entry. The services
 * come from the constructor and are reused by every call, and both Task-returning methods finish
 * synchronously before returning.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using SVsServiceProvider = Microsoft.VisualStudio.Shell.SVsServiceProvider;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Exported through MEF as the IGoToDeclarationService implementation; the three reference
    /// fields are assigned only in the constructor.
    /// </summary>
    [Export(typeof(IGoToDeclarationService))]
    [Immutable]
    internal class Vs11CodeLocationService : IGoToDeclarationService
    {
        /// <summary>
        /// Used to look up the IVsLibrary2 whose GUID the language adapter supplies.
        /// </summary>
        [Reference] private readonly IVsObjectManager2 objectManager;
        /// <summary>
        /// Used to enumerate the solution's project hierarchies when deciding availability.
        /// </summary>
        [Reference] private readonly IVsSolution solution;
        [Reference] private readonly ILanguageAdapterFactory languageAdapterFactory;
        

        [ImportingConstructor]
        protected Vs11CodeLocationService(SVsServiceProvider serviceProvider, ILanguageAdapterFactory languageAdapterFactory)
        {
            this.languageAdapterFactory = languageAdapterFactory;
            // Both shell services are fetched once here and held for the life of the service.
            this.objectManager = (IVsObjectManager2) ServiceProviderHelper.GetServiceChecked(serviceProvider,
                                                                                             typeof (
                                                                                                 SVsObjectManager));
            this.solution = (IVsSolution) ServiceProviderHelper.GetServiceChecked(serviceProvider, typeof (SVsSolution));
        }

        /// <summary>
        /// Wraps one entry of an object list, identified by its index. FileName and Range load the
        /// source position lazily on first access and cache it. NavigateTo works directly from the
        /// list and index, without loading the position.
        /// </summary>
        [ThreadAffine]
        private class CodeLocationInfo
        {
            [Reference] private readonly IVsObjectList2 objectList;
            private readonly string symbolName;
            /// <summary>
            /// Position of the entry inside objectList, passed to both GetSourceContext and
            /// GoToSource.
            /// </summary>
            private readonly uint index;
            /// <summary>
            /// Non-null only after a successful load, so it doubles as the loaded flag; after a
            /// failed load it stays null and the next access retries.
            /// </summary>
            private string fileName;
            [Reference] private TextBufferRange range;

            public CodeLocationInfo(IVsObjectList2 objectList, string symbolName, uint index)
            {
                this.objectList = objectList;
                this.symbolName = symbolName;
                this.index = index;
            }

            /// <summary>
            /// GetSourceContext writes a pointer to a native zero-terminated character string into
            /// the local pointer whose address is passed as an IntPtr; unsafe code is needed to
            /// take that address and read the string.
            /// </summary>
            private unsafe void LoadPosition()
            {
                if (fileName != null)
                {
                    // Already loaded.
                    return;
                }

                if (this.objectList == null)
                {
                    TraceUtility.TraceWarning("Cannot get filename of symbol '{0}': IVsObjectList2 is null.", symbolName);
                    return;
                }

                uint line;
                char* ptchFilename = null;
                int result = this.objectList.GetSourceContext(this.index, new IntPtr(&ptchFilename), out line);

                // A nonzero HRESULT or a null pointer leaves fileName and range unset, so the
                // properties return null and the default range.
                if (result != 0 || ptchFilename == null)
                {
                    TraceUtility.TraceWarning(
                        "Cannot navigate to symbol '{0}' IVsObjectList2.GetSourceContext returned {1}.", symbolName,
                        result);
                    return;
                }

                // Copies the native characters into a managed string before the native buffer may
                // be freed just below.
                this.fileName = new String(ptchFilename);

                // The caller owns the returned string only when the list implements
                // IVsCoTaskMemFreeMyStrings; otherwise the list keeps the memory and it must not
                // be freed here.
                if (this.objectList is IVsCoTaskMemFreeMyStrings)
                {
                    Marshal.FreeCoTaskMem(new IntPtr(ptchFilename));
                }

                // The range is built from the reported line alone, with the two other arguments
                // zero.
                this.range = new TextBufferRange((int) line, 0, 0);
            }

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
            /// Asks the list to open the definition of this entry. It returns false and traces on a
            /// null list or on any HRESULT other than zero, so success codes such as S_FALSE count
            /// as failure too.
            /// </summary>
            public bool NavigateTo()
            {
                if (this.objectList == null)
                {
                    TraceUtility.TraceWarning("Cannot navigate to symbol '{0}': IVsObjectList2 is null.", symbolName);
                    return false;
                }

                int result = this.objectList.GoToSource(this.index, VSOBJGOTOSRCTYPE.GS_DEFINITION);
                if (result != 0)
                {
                    TraceUtility.TraceWarning("Can not navigate to symbol '{0}' IVsObjectList2.GoToSource returned {1}.",
                                              symbolName, result);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Availability never queries the object library. It is true only when some project's
        /// assembly name equals the declaration's assembly full name.
        /// </summary>
        public bool IsGoToDeclarationAvailable(DeclarationInfo declaration)
        {
            // If there is no declaration, return false.
            if (declaration == null)
            {
                return false;
            }

            // This method doesn't work for project-level declaration because they have no name (ICodeLocation.Name is null).
            // This confuses GetList2 and causes it to return too many references.
            if (declaration.Kind == DeclarationKind.Project || declaration.Kind == DeclarationKind.Solution)
            {
                return false;
            }

            // Go through every element in the solution and if it is a project in the same assembly as the current declaration,
            // then return true.
            IEnumerable<IVsHierarchy> hierarchies;
            try
            {
                // A COMException while enumerating projects makes the feature report unavailable
                // rather than propagate.
                hierarchies = DteHelpers.GetAllProjects(this.solution);
            }
            catch (COMException)
            {
                return false;
            }

            foreach (IVsHierarchy hierarchy in hierarchies)
            {
                // Hierarchies that do not map to a DTE project are skipped.
                Project project = hierarchy.ToDteProject();
                if (project != null)
                {
                    // Unsupported projects yield null here, so they never match a non-null full
                    // name.
                    string projectAssemblyName = GetAssemblyName(project);
                    if (projectAssemblyName == declaration.Assembly.FullName)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public Task<bool> IsGoToDeclarationAvailableAsync(DeclarationInfo declaration,
                                                          CancellationToken cancellationToken)
        {
            // Computed synchronously on the calling thread; the cancellation token is not
            // observed.
            return Task.FromResult(IsGoToDeclarationAvailable(declaration));
        }

        private static string GetAssemblyName([Required] Project project)
        {
            if (!project.IsProjectSupported())
            {
                return null;
            }

            return project.GetAssemblyName();
        }

        public Task<bool> GoToDeclarationAsync(DeclarationInfo declaration, CancellationToken cancellationToken)
        {
            // Reports the feature use, then runs the search with error tracing on; the returned
            // task is already complete.
            MetricsUtilities.ReportFeatureUsage("GoToDeclaration");

            return Task.FromResult(this.GetCodePosition(declaration, true));
        }


        /// <summary>
        /// Returns true only when a matching entry was found and GoToSource succeeded. With
        /// traceErrors true, a failing FindLibrary goes to ExceptionHandler.ThrowOnFailure and
        /// misses trigger warnings. With it false, a failing FindLibrary quietly returns false.
        /// </summary>
        private bool GetCodePosition(DeclarationInfo declaration, bool traceErrors)
        {
            // The adapter chosen for this declaration supplies the library GUID, case sensitivity
            // and class-view name formatting; with no adapter the search cannot start.
            ILanguageAdapter currentAdapter = this.languageAdapterFactory.GetLanguageAdapter(declaration);
            if (currentAdapter == null)
            {
                return false;
            }

            Guid libraryGuid = currentAdapter.LibraryGuid;
            IVsLibrary2 library;
            if (traceErrors)
            {
                ExceptionHandler.ThrowOnFailure(this.objectManager.FindLibrary(ref libraryGuid, out library),
                                               "IVsObjectManager2.FindLibrary failed.");
            }
            else
            {
                if (this.objectManager.FindLibrary(ref libraryGuid, out library) != VSConstants.S_OK)
                {
                    return false;
                }
            }

            if (declaration == null)
            {
                return false;
            }

            DeclarationInfo withSignatureDelaration = declaration;
            bool isPartialMatchingRequested = false;

            // Parameters have no class-view entry of their own, so the search targets their method
            // instead; for parameter x of Foo.Bar(int x) the search is for Foo.Bar.
            if (withSignatureDelaration.Kind == DeclarationKind.Parameter)
            {
                withSignatureDelaration =
                    ((ParameterDeclarationInfo) withSignatureDelaration).ParentMethod;
            }

            MemberDeclarationInfo memberDeclaration = withSignatureDelaration as MemberDeclarationInfo;
            if (memberDeclaration != null)
            {
                // Accessors are likewise replaced by the property or event member that owns them.
                if (memberDeclaration.Kind == DeclarationKind.Accessor)
                {
                    withSignatureDelaration = ((AccessorDeclarationInfo) memberDeclaration).ParentMember;
                }

                // Substring search is used for constructors, destructors and member names
                // containing '.' or '<', such as an explicit implementation named IFoo.Bar or a
                // generic Bar<T>; every other name uses prefix search.
                isPartialMatchingRequested =
                    withSignatureDelaration.Kind == DeclarationKind.Constructor ||
                    withSignatureDelaration.Kind == DeclarationKind.Destructor ||
                    ((MemberDeclarationInfo) withSignatureDelaration).MemberName.IndexOfAny(new[] {'.', '<'}) >= 0;
            }


            // The name without parameters is the one every found entry is compared against for an
            // exact match.
            string withSignatureName = currentAdapter.GetClassViewName(
                withSignatureDelaration,
                ClassViewNameOptions.TemplateParameters |
                ClassViewNameOptions.NamespaceName |
                ClassViewNameOptions.TypeName |
                ClassViewNameOptions.MemberName |
                ClassViewNameOptions.NamespaceSyntax);

            string name = withSignatureName;

            // For parametrized members the search text adds the parameter list and forces
            // substring search, while the exact comparison below still uses withSignatureName.
            if (withSignatureDelaration is ParametrizedMemberDeclaration)
            {
                name = currentAdapter.GetClassViewName(
                    withSignatureDelaration,
                    ClassViewNameOptions.TemplateParameters |
                    ClassViewNameOptions.NamespaceName |
                    ClassViewNameOptions.TypeName |
                    ClassViewNameOptions.MemberName |
                    ClassViewNameOptions.Parameters |
                    ClassViewNameOptions.NamespaceSyntax);
                isPartialMatchingRequested = true;
            }


            // One criterion: the search text, the search type chosen above, and grfOptions set to
            // 1 for case-sensitive languages and 0 otherwise.
            VSOBSEARCHCRITERIA2[] searchCriteria = {
                                                       new VSOBSEARCHCRITERIA2
                                                           {
                                                               eSrchType =
                                                                   isPartialMatchingRequested
                                                                       ? VSOBSEARCHTYPE.SO_SUBSTRING
                                                                       : VSOBSEARCHTYPE.SO_PRESTRING,
                                                               grfOptions = currentAdapter.IsCaseSensitive ? 1u : 0u,
                                                               szName = name
                                                           }
                                                   };

            IVsObjectList2 foundObjects;
            // Member declarations are searched in the members list; all other declarations are
            // searched in the classes list.
            _LIB_LISTTYPE listType = withSignatureDelaration is MemberDeclarationInfo
                                         ? _LIB_LISTTYPE.LLT_MEMBERS
                                         : _LIB_LISTTYPE.LLT_CLASSES;

             TraceUtility.TraceInformation("Looking for: {0} (partial={1}, listType={2})", name, isPartialMatchingRequested, listType);
            TraceUtility.TraceInformation("Matching : {0}", withSignatureName);


            // The HRESULT of GetList2 is not checked; a failed lookup is detected only through a
            // null foundObjects.
            library.GetList2((uint) listType,
                             (uint) _LIB_LISTFLAGS.LLF_DONTUSEINITIALCAPITALSNIPPET,
                             searchCriteria, out foundObjects);

            if (foundObjects == null)
            {
                if (traceErrors)
                {
                    TraceUtility.TraceWarning("Cannot find declaration '{0}' in IVsLibrary2.", declaration);
                }
                return false;
            }

            uint count;
            // If GetItemCount fails, count keeps its default of zero and the loop does not run.
            foundObjects.GetItemCount(out count);

            TraceUtility.TraceInformation("{0} object(s) found.", count );

            // Scans the entries in order and returns on the first exact full-name match; entries
            // whose FULLNAME property cannot be read are skipped.
            for (uint i = 0; i < count; i++)
            {
                object nameObject;
                int getPropertyResult = foundObjects.GetProperty(i,
                                                                 (int)_VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_FULLNAME, out nameObject);
                if (getPropertyResult == VSConstants.S_OK)
                {
                    string foundName = nameObject as string;


                    TraceUtility.TraceInformation("Found: {0}", foundName );


                    _LIB_LISTTYPE type;
                    // Each category is read with a fallback default; access feeds the
                    // static-constructor check below.
                    GetCategoryField(foundObjects, i, LIB_CATEGORY.LC_LISTTYPE, out type, _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS);

                    _LIBCAT_MEMBERTYPE memberType;
                    GetCategoryField(foundObjects, i, LIB_CATEGORY.LC_MEMBERTYPE, out memberType,
                                     _LIBCAT_MEMBERTYPE.LCMT_TYPEDEF);

                    _LIBCAT_MEMBERACCESS access;
                    GetCategoryField(foundObjects, i, LIB_CATEGORY.LC_MEMBERACCESS, out access,
                                     _LIBCAT_MEMBERACCESS.LCMA_PUBLIC);

                    _LIBCAT_MODIFIERTYPE modifierType;
                    GetCategoryField(foundObjects, i, LIB_CATEGORY.LC_MODIFIER, out modifierType,
                                     _LIBCAT_MODIFIERTYPE.LCMDT_NONVIRTUAL);

                    _LIBCAT_VISIBILITY visibility;
                    GetCategoryField(foundObjects, i, LIB_CATEGORY.LC_VISIBILITY, out visibility,
                                     _LIBCAT_VISIBILITY.LCV_VISIBLE);
                 
                    // When looking for a static constructor, non-private entries are skipped
                    // because they share the same signature with a normal constructor:
                    if (withSignatureDelaration.Kind == DeclarationKind.Constructor &&
                        ((ConstructorDeclarationInfo) withSignatureDelaration).IsStatic &&
                        (access & _LIBCAT_MEMBERACCESS.LCMA_PRIVATE) == 0)
                    {
                        continue;
                    }  
                    // Compare each found entry in IVsLibrary2 that are returned.
                    if (foundName == withSignatureName )
                    {
                        // The entry is identified by the list and its index i, so navigation opens
                        // exactly this match; the position itself is never loaded on this path.
                        CodeLocationInfo locationInfo = new CodeLocationInfo(foundObjects, foundName, i);


                        return locationInfo.NavigateTo();
                    }
                }
            }

            // Reached when entries were returned but none matched exactly, or every candidate was
            // skipped as a non-private constructor.
            if (traceErrors)
            {
                TraceUtility.TraceWarning(
                    "Declaration '{0}' found in IVsLibrary2, but no found item matches the declaration.", declaration);
            }
            return false;
        }

        /// <summary>
        /// Converts the raw uint category value into the enum T through Enum.ToObject, and falls
        /// back to defaultValue when GetCategoryField2 does not return S_OK. For example, a missing
        /// LC_MEMBERACCESS becomes LCMA_PUBLIC, which the static-constructor check treats as
        /// non-private and skips.
        /// </summary>
        private static void GetCategoryField<T>(IVsObjectList2 list, uint index, LIB_CATEGORY type, out T value,
                                                T defaultValue)
        {
            uint val;
            if (list.GetCategoryField2(index, (int) (type), out val) == VSConstants.S_OK)
            {
                value = (T) Enum.ToObject(typeof (T), val);
            }
            else
            {
                value = defaultValue;
            }
        }
    }
}
