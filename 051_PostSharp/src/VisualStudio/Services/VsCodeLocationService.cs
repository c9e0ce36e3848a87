/*
 * Finds a declaration in the Visual Studio object-browser library for its language and wraps the
 * matching list entry as a code position that can load its location or navigate to it.
 * GetCodePosition maps parameters to their method and accessors to their owning member. It asks
 * the language adapter for class-view names and a library GUID, then queries that library with one
 * search criterion. It walks the returned list and returns the first entry whose name equals the
 * match-mode name. The object manager is fetched on the first call and cached in a field.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Solution;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
#pragma warning disable 1591
namespace PostSharp.VisualStudio.Services
{
    partial class VsCodeLocationService : ICodeLocationService
    {
        /// <summary>
        /// Service provider kept so the object manager can be resolved later, on demand.
        /// </summary>
        readonly IServiceProvider site;
        /// <summary>
        /// Null until the first GetCodePosition call, which is why this field is not readonly.
        /// </summary>
        IVsObjectManager2 objectManager;
        readonly ILanguageAdapterFactory languageAdapterFactory;

        public VsCodeLocationService( IServiceProvider site )
        {
            this.site = site;
            // Filled once here; GetCodePosition calls it without a null check.
            site.GetService(out this.languageAdapterFactory);
        }

        public ICodePosition GetCodePosition( DeclarationInfo declaration )
        {            
            // Resolved on the first call and reused afterwards.
            this.objectManager = this.objectManager ??
                                 (IVsObjectManager2) site.GetServiceChecked( typeof ( SVsObjectManager ) );
            
            ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter(declaration);
            // Without an adapter for the declaration there is no library GUID or class-view name,
            // so the search stops before any library is opened.
            if (languageAdapter == null)
                return null;

            Guid libraryGuid = languageAdapter.LibraryGuid;
            IVsLibrary2 library;
            // A failing HRESULT from FindLibrary goes to ThrowOnFailure with this message, so the
            // code below always has a library.
            ExceptionHandler.ThrowOnFailure(this.objectManager.FindLibrary(ref libraryGuid, out library), "IVsObjectManager2.FindLibrary failed.");

            if (declaration == null)
                return null;

            DeclarationInfo searchSymbol = declaration;

            bool isParametrizedMember = false;

            // Parameters are searched through their parent method.
            if (searchSymbol.Kind == DeclarationKind.Parameter)
                searchSymbol = ((ParameterDeclarationInfo) searchSymbol).ParentMethod;
            
            MemberDeclarationInfo memberWithPossiblyDottedName = searchSymbol as MemberDeclarationInfo;
            if (memberWithPossiblyDottedName != null)
            {
                // Accessors are searched through the member that owns them.
                if (memberWithPossiblyDottedName.Kind == DeclarationKind.Accessor)
                    searchSymbol = ((AccessorDeclarationInfo)memberWithPossiblyDottedName).ParentMember;
    
                // Constructors, operators and names containing '.' or '<' switch the search to
                // prefix matching; for example "IFoo.Bar" has a '.' at index 4, so it is treated
                // as parametrized.
                isParametrizedMember = searchSymbol.Kind == DeclarationKind.Constructor ||
                                       searchSymbol.Kind == DeclarationKind.Operator ||
                                       ((MemberDeclarationInfo) searchSymbol).MemberName.IndexOfAny(new char[] {'.', '<'}) >= 0;
            }
            

          


    
            // member are looked up by its long name and type is looked up by the name only
            string searchName = languageAdapter.GetClassViewName(searchSymbol, ClassViewNameOptions.ClassViewMatchMode);

            // By default the search name and the name compared at the end are the same. For
            // ParametrizedMemberDeclaration the search uses the search-mode name and prefix
            // matching, but the result is still compared against the match-mode searchName.
            string exactMatchName = searchName;
            if ( searchSymbol is ParametrizedMemberDeclaration )
            {
                exactMatchName = languageAdapter.GetClassViewName(searchSymbol, ClassViewNameOptions.ClassViewSearchMode);
                isParametrizedMember = true;
            }

            VSOBSEARCHCRITERIA2[] criteria = new[]
                                                 {
                                                     new VSOBSEARCHCRITERIA2
                                                         {
                                                             // Prefix search returns candidate entries, and the
                                                             // exact name check in the loop then selects one of
                                                             // them.
                                                             eSrchType =
                                                                 isParametrizedMember
                                                                     ? VSOBSEARCHTYPE.SO_PRESTRING
                                                                     : VSOBSEARCHTYPE.SO_ENTIREWORD,
                                                             grfOptions = languageAdapter.IsCaseSensitive ? (uint)_VSOBSEARCHOPTIONS.VSOBSO_CASESENSITIVE : 0,
                                                             szName = exactMatchName
                                                         }
                                                 };

            // Members are searched in the member list and everything else in the class list.
            _LIB_LISTTYPE listtype = searchSymbol is MemberDeclarationInfo
                                         ? _LIB_LISTTYPE.LLT_MEMBERS
                                         : _LIB_LISTTYPE.LLT_CLASSES;
            IVsObjectList2 objectList;
            library.GetList2( (uint)listtype, 8, criteria, out objectList );

            // A null list means there is nothing to match, so no position is returned.
            if (objectList == null)
                return null;

            uint findCount;

            objectList.GetItemCount(out findCount);

            for ( uint i = 0; i < findCount; i++ )
            {
                object objName;
                // Entries whose property cannot be read are skipped instead of ending the search.
                if ( objectList.GetProperty( i, 6, out objName ) != 0 )
                    continue;

                string name = objName as string;

                _LIB_LISTTYPE categoryType;
                // Each category read falls back to the given default when the list does not report
                // that category for the entry.
                GetCategoryField(objectList, i, LIB_CATEGORY.LC_LISTTYPE, out categoryType, _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS );

                _LIBCAT_MEMBERTYPE categoryMember;
                GetCategoryField( objectList, i, LIB_CATEGORY.LC_MEMBERTYPE, out categoryMember, _LIBCAT_MEMBERTYPE.LCMT_TYPEDEF);

                _LIBCAT_MEMBERACCESS categoryAccess;
                GetCategoryField( objectList, i, LIB_CATEGORY.LC_MEMBERACCESS, out categoryAccess, _LIBCAT_MEMBERACCESS.LCMA_PUBLIC);

                _LIBCAT_MODIFIERTYPE categoryModifier;
                GetCategoryField( objectList, i, LIB_CATEGORY.LC_MODIFIER, out categoryModifier, _LIBCAT_MODIFIERTYPE.LCMDT_NONVIRTUAL);

                _LIBCAT_VISIBILITY categoryVisibility;
                GetCategoryField( objectList, i, LIB_CATEGORY.LC_VISIBILITY, out categoryVisibility, _LIBCAT_VISIBILITY.LCV_VISIBLE);

                
                // For a static constructor, only entries whose access flags include the private
                // bit are kept.
                if (searchSymbol.Kind == DeclarationKind.Constructor)
                    if ( ( (ConstructorDeclarationInfo) searchSymbol ).IsStatic ) 
                        if ( ( categoryAccess & _LIBCAT_MEMBERACCESS.LCMA_PRIVATE ) == 0 )                   
                            continue;

                // The first entry whose name equals searchName exactly, with ordinal comparison,
                // wins; the position keeps the list and the index instead of copying its location.
                if (name == searchName)
                    return new CodeLocationInfo( objectList, name, i );

            }

            // No entry matched.
            return null;

        }

        /// <summary>
        /// Converts the raw category value into the enum T when GetCategoryField2 returns exactly
        /// S_OK; any other result, including S_FALSE, yields defaultValue.
        /// </summary>
        private static void GetCategoryField<T>( IVsObjectList2 list, uint index, LIB_CATEGORY type, out T value, T defaultValue )
        {
            uint temp;
            if (list.GetCategoryField2(index, (int) type, out temp) == VSConstants.S_OK)
                value = (T) Enum.ToObject( typeof ( T ), temp );
            else
                value = defaultValue;
        }


        partial class CodeLocationInfo : ICodePosition
        {
            /// <summary>
            /// The list and the index identify the entry; fileName and range are read by the
            /// properties after LoadPosition.
            /// </summary>
            readonly IVsObjectList2 objectList;
            readonly string symbolName;
            readonly uint index;


            string fileName;
            TextBufferRange range;


            public CodeLocationInfo( IVsObjectList2 objectList, string symbolName, uint index )
            {
                this.objectList = objectList;
                this.symbolName = symbolName;
                this.index = index;
            }

            /// <summary>
            /// Calls LoadPosition on every read before it returns the cached field.
            /// </summary>
            public string FileName
            {
                get
                {
                    LoadPosition();
                    return this.fileName;
                }
            }

            public TextBufferRange Range
            {
                get
                {
                    LoadPosition();
                    return this.range;
                }
            }

            /// <summary>
            /// Returns true only when GoToSource reports S_OK for this entry's definition; a null
            /// list gives false.
            /// </summary>
            public bool NavigateTo()
            {
                if (this.objectList == null)
                    return false;

                int hr = this.objectList.GoToSource( index, VSOBJGOTOSRCTYPE.GS_DEFINITION );
                
                if (hr != VSConstants.S_OK)
                {
                    return false;
                }
                
                return true;
            }
        }
    }
}
