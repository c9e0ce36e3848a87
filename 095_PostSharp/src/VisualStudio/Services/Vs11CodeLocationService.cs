/*
 * Decides whether a code-model declaration can be navigated to and, on request, opens its
 * definition through Visual Studio's object library. The availability check looks for a project in
 * the solution whose assembly name equals the declaration's assembly full name. Navigation first
 * swaps parameters and accessors for their parent member. It then builds a class-view name through
 * the language adapter and asks that language's IVsLibrary2 for a filtered list of classes or
 * members. It scans the list for an item whose full name matches exactly and hands that item's
 * index to CodeLocationInfo, whose GoToSource call performs the jump. Both async methods compute
 * their answer synchronously and return an already-completed task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using EnvDTE;
using VSLangProj;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Services
{
    [Immutable]
    [Export(typeof(IGoToDeclarationService))]
    internal partial class Vs11CodeLocationService : IGoToDeclarationService
    {
        [ThreadAffine]
        private partial class CodeLocationInfo
        {
            /// <summary>
            /// The list that produced the item; index only identifies an element within this
            /// particular list, so the two must stay paired.
            /// </summary>
            [Reference]
            private readonly IVsObjectList2 objectList;
            /// <summary>
            /// Used only in trace messages.
            /// </summary>
            private readonly string symbolName;
            /// <summary>
            /// Zero-based position of the matched item in objectList, as found by the scan in
            /// GetCodePosition.
            /// </summary>
            private readonly uint index;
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
            /// FileName and Range both call LoadPosition before returning their backing field, so
            /// their values depend on that call having filled fileName and range.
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
            /// Only a zero HRESULT (S_OK) counts as success; any other code, including S_FALSE, is
            /// logged and reported as false rather than thrown.
            /// </summary>
            public bool NavigateTo()
            {
                if (this.objectList == null)
                {
                    TraceUtility.TraceWarning("Cannot navigate to symbol '{0}': IVsObjectList2 is null.", this.symbolName);
                    return false;
                }

                int hresult = this.objectList.GoToSource(this.index, VSOBJGOTOSRCTYPE.GS_DEFINITION);
                if (hresult != 0)
                {
                    TraceUtility.TraceWarning("Can not navigate to symbol '{0}' IVsObjectList2.GoToSource returned {1}.", this.symbolName, hresult);
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// The services below are resolved once at construction and reused for every query, so the
        /// instance holds no per-call state.
        /// </summary>
        [Reference]
        private readonly IVsObjectManager2 objectManager;

        [Reference]
        private readonly IVsSolution solution;

        [Reference]
        private readonly ILanguageAdapterFactory languageAdapterFactory;

        [ImportingConstructor]
        protected Vs11CodeLocationService(SVsServiceProvider serviceProvider, ILanguageAdapterFactory languageAdapterFactory)
        {
            this.languageAdapterFactory = languageAdapterFactory;
            this.objectManager = (IVsObjectManager2)serviceProvider.GetServiceChecked(typeof(SVsObjectManager));
            this.solution = (IVsSolution)serviceProvider.GetServiceChecked(typeof(SVsSolution));
        }

        /// <summary>
        /// Returns false for null, namespace and assembly declarations, and when the solution
        /// cannot enumerate its projects; otherwise true as soon as one project's assembly name
        /// equals declaration.Assembly.FullName.
        /// </summary>
        public bool IsGoToDeclarationAvailable(DeclarationInfo declaration)
        {
            if (declaration == null)
                return false;

            if (declaration.Kind == DeclarationKind.Namespace || declaration.Kind == DeclarationKind.Assembly)
                return false;

            IEnumerable<IVsHierarchy> projects;
            
            try
            {
                projects = this.solution.GetAllProjects();
            }
            catch (COMException)
            {
                // A COMException while listing projects is treated as "not available" instead of
                // propagating to the caller.
                return false;
            }

            foreach (IVsHierarchy vsHierarchy in projects)
            {
                Project project = vsHierarchy.ToDteProject();

                // It might happen that the project is being deleted, so we don't have
                // a project to work with.
                if (project == null)
                    continue;

                // GetAssemblyName returns null for unsupported projects, so those never equal a
                // non-null assembly full name and are effectively skipped.
                if (GetAssemblyName(project) == declaration.Assembly.FullName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// No asynchronous work happens; the result is computed on the calling thread.
        /// </summary>
        public Task<bool> IsGoToDeclarationAvailableAsync(DeclarationInfo declaration, CancellationToken cancellationToken)
        {
            return Task.FromResult(this.IsGoToDeclarationAvailable(declaration));
        }

        private static string GetAssemblyName( [Required] Project project )
        {
            // We don't want to display the project name, but the actual assembly name
            if (!project.IsProjectSupported())
                return null;
            
            return project.GetAssemblyName();
        }

        /// <summary>
        /// Passes traceErrors = true, so FindLibrary's result goes through
        /// ExceptionHandler.ThrowOnFailure and a missing match is logged as a warning.
        /// </summary>
        public Task<bool> GoToDeclarationAsync(DeclarationInfo declaration, CancellationToken cancellationToken)
        {
            MetricsUtilities.ReportFeatureUsage("GoToDeclaration");
            return Task.FromResult(this.GetCodePosition(declaration, true));
        }

        /// <summary>
        /// traceErrors selects between the interactive path (FindLibrary failures go to
        /// ThrowOnFailure and misses are logged) and a quiet path that just returns false.
        /// </summary>
        private bool GetCodePosition(DeclarationInfo declaration, bool traceErrors)
        {
            ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter(declaration);
            if (languageAdapter == null)
            {
                return false;
            }

            // The adapter's library GUID selects the language-specific object library, for example
            // the library of the language that declared the symbol.
            Guid languageGuid = languageAdapter.LibraryGuid;

            IVsLibrary2 vsLibrary2;

            if (traceErrors)
            {
                // With traceErrors set, FindLibrary's HRESULT goes to ThrowOnFailure with a
                // message instead of producing a false return.
                ExceptionHandler.ThrowOnFailure(this.objectManager.FindLibrary(ref languageGuid, out vsLibrary2),
                    "IVsObjectManager2.FindLibrary failed.");
            }
            else
            {
                // Quiet path: any non-zero HRESULT from FindLibrary ends the lookup with false.
                if (this.objectManager.FindLibrary(ref languageGuid, out vsLibrary2) != 0)
                {
                    return false;
                }   
            }

            if (declaration == null)
                return false;

            DeclarationInfo symbol = declaration;

            // If the declaration is a parameter, we actually search ParentMethod, not the parameter itself.
            bool matchParameters = false;

            // Parameters have no entry of their own in the member list, so the search targets the
            // method that owns the parameter.
            if (symbol.Kind == DeclarationKind.Parameter)
            {
                symbol = ((PostSharp.VisualStudio.Model.Code.ParameterDeclarationInfo)(symbol)).ParentMethod;
            }

            // If the declaration is an accessor, we actually search ParentMember, not the accessor itself.
            MemberDeclarationInfo memberSymbol = symbol as MemberDeclarationInfo;
            if (memberSymbol != null)
            {
                if (memberSymbol.Kind == DeclarationKind.Accessor)
                {
                    // Accessors are looked up through their property or event, which is what
                    // appears in the member list.
                    symbol = ((PostSharp.VisualStudio.Model.Code.AccessorDeclarationInfo)(memberSymbol)).ParentMember;
                }

                // Overloadable members need their parameter list to be told apart. For example,
                // MemberName "Get<T>" gives IndexOfAny = 3, which is at least 0, so
                // matchParameters becomes true.
                matchParameters = symbol.Kind == DeclarationKind.Constructor || symbol.Kind == DeclarationKind.Operator ||
                                     ((MemberDeclarationInfo) (symbol)).MemberName.IndexOfAny(new[] {'.', '<'}) >= 0;
            }
            

            // Generate the symbol name.
            string symbolClassViewName = languageAdapter.GetClassViewName(symbol, ClassViewNameOptions.ClassViewMatchMode);

            // By default the search string equals the exact-match name, so non-parametrized
            // symbols are searched and compared with the same text.
            string partialSymbolName = symbolClassViewName;

            // If the symbol has parameters, we remove them, because the IVsLibrary2 
            // is supposed to make a partial search with case sensitivity depending on
            // SearchCriteria.grfOptions.
            if (symbol is ParametrizedMemberDeclaration)
            {
                // Search mode produces a shorter name used only to query the library;
                // symbolClassViewName is still used for the final exact comparison.
                partialSymbolName = languageAdapter.GetClassViewName(symbol, ClassViewNameOptions.ClassViewSearchMode);
                matchParameters = true;
            }

            VSOBSEARCHCRITERIA2[] searchCriteria = new[]
                                                       {
                                                           new VSOBSEARCHCRITERIA2()
                                                               {
                                                                   // A substring search is needed when the query omits
                                                                   // the parameter list, because the stored full names
                                                                   // include it; an entire-word search suffices
                                                                   // otherwise.
                                                                   eSrchType =
                                                                       matchParameters
                                                                           ? VSOBSEARCHTYPE.SO_SUBSTRING
                                                                           : VSOBSEARCHTYPE.SO_ENTIREWORD,
                                                                   grfOptions =
                                                                       (uint)
                                                                       (languageAdapter.IsCaseSensitive
                                                                            ? _VSOBSEARCHOPTIONS.VSOBSO_CASESENSITIVE
                                                                            : _VSOBSEARCHOPTIONS.VSOBSO_NONE),
                                                                   szName = partialSymbolName
                                                               }
                                                       };
            
            _LIB_LISTTYPE listType;
            
            // Members are searched in the members list; every other symbol (types) is searched in
            // the classes list.
            if (symbol is MemberDeclarationInfo)
                listType = _LIB_LISTTYPE.LLT_MEMBERS;
            else
                listType = _LIB_LISTTYPE.LLT_CLASSES;

            TraceUtility.TraceInformation("Looking for: {0} (partial={1}, listType={2})", partialSymbolName, matchParameters, listType);
            TraceUtility.TraceInformation("Matching : {0}", symbolClassViewName);

            // Find all classes/fields/methods containing 'ClassName'
            IVsObjectList2 objectList;
            // The HRESULT is not checked; a null objectList below is what signals that nothing was
            // returned.
            vsLibrary2.GetList2((uint)listType,
                                (uint)_VSOBJLISTOPTIONS.VSOBJLISTOPTIONS_FILTERRESTRICTED,
                                searchCriteria,
                                out objectList);

            if (objectList == null)
            {
                if (traceErrors)
                {
                    TraceUtility.TraceWarning("Cannot find declaration '{0}' in IVsLibrary2.", declaration);
                }

                return false;
            }

            // Items are visited in list order, and the first exact match ends the loop.
            uint count;
            objectList.GetItemCount(out count);
            TraceUtility.TraceInformation("{0} object(s) found.", count);

            for (uint i = 0; i < count; i++)
            {
                // Read the full name of the item
                object o;
                // Items whose full name cannot be read are skipped without logging.
                if (objectList.GetProperty(i, (int) _VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_FULLNAME, out o) == 0)
                {
                    string s = o as string;
                    TraceUtility.TraceInformation("Found: {0}", s);

                    _LIB_LISTTYPE resultListType;
                    GetCategoryField(objectList, i, LIB_CATEGORY.LC_LISTTYPE, out resultListType, _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS /* default used only for logging */);

                    _LIBCAT_MEMBERTYPE memberType;
                    GetCategoryField(objectList, i, LIB_CATEGORY.LC_MEMBERTYPE, out memberType, _LIBCAT_MEMBERTYPE.LCMT_EVENT /* default used only for logging */);

                    _LIBCAT_MEMBERACCESS access;
                    // access also feeds the static-constructor filter. If the field cannot be read
                    // it defaults to LCMA_PUBLIC, which lacks the private bit, so such an item is
                    // excluded when a static constructor is sought.
                    GetCategoryField(objectList, i, LIB_CATEGORY.LC_MEMBERACCESS, out access, _LIBCAT_MEMBERACCESS.LCMA_PUBLIC /* default used only for logging */);

                    _LIBCAT_MODIFIERTYPE modifier;
                    GetCategoryField(objectList, i, LIB_CATEGORY.LC_MODIFIER, out modifier, _LIBCAT_MODIFIERTYPE.LCMDT_NONVIRTUAL /* default used only for logging */);

                    _LIBCAT_VISIBILITY visibility;
                    GetCategoryField(objectList, i, LIB_CATEGORY.LC_VISIBILITY, out visibility, _LIBCAT_VISIBILITY.LCV_VISIBLE /* default used only for logging */);

                    // When looking for a static constructor, only private items can match.
                    if (symbol.Kind == DeclarationKind.Constructor && ((ConstructorDeclarationInfo)(symbol)).IsStatic
                            && ((access & _LIBCAT_MEMBERACCESS.LCMA_PRIVATE) == 0))
                    {
                        // For a static constructor, only items whose access includes LCMA_PRIVATE
                        // go on to the name comparison. For example, LCMA_PUBLIC & LCMA_PRIVATE ==
                        // 0, so a public item is skipped.
                        continue;
                    }

                    // Ordinal string equality is used regardless of the adapter's case
                    // sensitivity. The first match's navigation result is returned directly, so
                    // later items are not tried even if GoToSource fails.
                    if (s == symbolClassViewName)
                    {
                        CodeLocationInfo location = new CodeLocationInfo(objectList, s, i);
                        return location.NavigateTo();
                    }
                }
            }

            // Reached when the list was non-empty or empty but no item's full name equalled
            // symbolClassViewName.
            if (traceErrors)
            {
                TraceUtility.TraceWarning(
                    "Declaration '{0}' found in IVsLibrary2, but no found item matches the declaration.", declaration);
            }

            return false;
        }

        /// <summary>
        /// Converts the raw uint category value to the enum type T with Enum.ToObject, falling back
        /// to defaultValue when GetCategoryField2 returns a non-zero HRESULT; T must be an enum or
        /// Enum.ToObject throws ArgumentException.
        /// </summary>
        private static void GetCategoryField<T>(IVsObjectList2 list, uint index, LIB_CATEGORY type, out T value,
                                                T defaultValue)
        {
            uint rawValue;
            if (list.GetCategoryField2(index, (int)type, out rawValue) == 0)
            {
                value = (T)Enum.ToObject(typeof(T), rawValue);
            }
            else
            {
                value = defaultValue;    
            }
        }
    }
}
