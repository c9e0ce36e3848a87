/*
 * Finds where a PostSharp model declaration is defined in the open solution by searching the
 * Visual Studio object library for the declaration's language. IsCodePositionAvailable only checks
 * whether some project in the DTE solution produces the declaration's assembly. GetCodePosition
 * picks a language adapter and turns the declaration into class-view names. It then queries the
 * library and wraps the first exact match in CodeLocationInfo, which keeps the result list and
 * item index so it can read the file and line lazily or navigate to them later. The object manager
 * and DTE come from the service provider at construction; MEF injects the adapter factory.
 */
using PostSharp.HQ;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Code;
using System;
using System.ComponentModel.Composition;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE80;

namespace PostSharp.VisualStudio.Services.Language
{
    [Export( typeof( ICodeLocationService ) )]
    class VsCodeLocationService : ICodeLocationService
    {
        /// <summary>
        /// Object manager used to find a language's library by its GUID; obtained once in the
        /// constructor.
        /// </summary>
        readonly IVsObjectManager2 objectManager;
        readonly DTE2 dte;

        /// <summary>
        /// MEF sets this field after the constructor has run; it is used only in GetCodePosition.
        /// </summary>
        [Import]
        ILanguageAdapterFactory languageAdapterFactory;

        /// <summary>
        /// MEF creates the service through this constructor; both services are requested with
        /// ServiceProviderHelper.GetServiceChecked and cast to the interfaces the rest of the class
        /// calls.
        /// </summary>
        [ImportingConstructor]
        public VsCodeLocationService( SVsServiceProvider serviceProvider )
        {
            objectManager = (IVsObjectManager2)ServiceProviderHelper.GetServiceChecked( serviceProvider, typeof( SVsObjectManager ) );
            dte = (DTE2)ServiceProviderHelper.GetServiceChecked( serviceProvider, typeof( SDTE ) );
        }


        /// <summary>
        /// Returns true when any project in the current solution has an AssemblyName property
        /// string equal to the declaration's assembly full name. A null declaration, a namespace or
        /// an assembly gets false without a search, and a COMException while reading the project
        /// list also gives false.
        /// </summary>
        public bool IsCodePositionAvailable( DeclarationInfo declaration )
        {
            if ( declaration == null || declaration.Kind == DeclarationKind.Namespace || declaration.Kind == DeclarationKind.Assembly)
                return false;

            EnvDTE.Projects projects;

            try
            {
                projects = dte.Solution.Projects;
            }
            catch ( COMException )
            {
                return false;
            }

            // A project whose assembly name cannot be read yields null, so it does not match a
            // non-null full name.
            foreach ( EnvDTE.Project proj in projects )
            {
                var assemblyName = GetAssemblyName( proj );

                if ( assemblyName == declaration.Assembly.FullName )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the project's AssemblyName property as a string. Returns null when the project has
        /// no property collection, Item returns null, the value is not a string, or reading throws
        /// ArgumentException or NullReferenceException.
        /// </summary>
        private static string GetAssemblyName( [Required] EnvDTE.Project project )
        {
            try
            {
                EnvDTE.Property assemblyNameProp = project.Properties == null ? null : project.Properties.Item( "AssemblyName" );

                if ( assemblyNameProp == null )
                {
                    return null;
                }

                return assemblyNameProp.Value as string;
            }
            catch ( ArgumentException )
            {
                return null;
            }
            catch ( NullReferenceException )
            {
                return null;
            }
        }

        /// <summary>
        /// Public entry point that always uses reporting mode: a FindLibrary failure goes to
        /// ExceptionHandler.ThrowOnFailure, and misses are traced as warnings.
        /// </summary>
        public ICodePosition GetCodePosition( DeclarationInfo declaration )
        {
            return this.GetCodePosition( declaration, true );
        }

        /// <summary>
        /// Searches the adapter's object library and returns a CodeLocationInfo for the first
        /// result whose full name equals the adapter's match-mode class-view name, or null
        /// otherwise. With traceErrors false, a FindLibrary result other than S_OK returns null and
        /// no warnings are written.
        /// </summary>
        private ICodePosition GetCodePosition( DeclarationInfo declaration, bool traceErrors )
        {
            ILanguageAdapter languageAdapter = this.languageAdapterFactory.GetLanguageAdapter( declaration );

            // Without an adapter there is no library GUID to search.
            if ( languageAdapter == null )
                return null;

            IVsLibrary2 library;
            Guid guidLibrary = languageAdapter.LibraryGuid;
            if ( traceErrors )
                ExceptionHandler.ThrowOnFailure( this.objectManager.FindLibrary( ref guidLibrary, out library ), "IVsObjectManager2.FindLibrary failed." );
            else
            {
                if ( this.objectManager.FindLibrary( ref guidLibrary, out library ) != VSConstants.S_OK )
                    return null;
            }

            if ( declaration == null )
                return null;

            // The search target is widened: a parameter is replaced by its parent method and an
            // accessor by its parent member, and every later step uses that target.
            DeclarationInfo navigationDeclaration = declaration;
            bool partial = false;

            if ( navigationDeclaration.Kind == DeclarationKind.Parameter )
            {
                navigationDeclaration = ( (ParameterDeclarationInfo)navigationDeclaration ).ParentMethod;
            }

            MemberDeclarationInfo memberDeclaraion = navigationDeclaration as MemberDeclarationInfo;

            if ( memberDeclaraion != null )
            {
                if ( memberDeclaraion.Kind == DeclarationKind.Accessor )
                    navigationDeclaration = (DeclarationInfo)( (AccessorDeclarationInfo)memberDeclaraion ).ParentMember;

                // Partial mode is chosen for constructors, operators and member names containing
                // '.' or '<'. Example: for IFoo.Bar, IndexOfAny returns 4, which is >= 0, so
                // partial is true; for Bar it returns -1 and partial stays false unless another
                // rule sets it.
                partial = navigationDeclaration.Kind == DeclarationKind.Constructor || navigationDeclaration.Kind == DeclarationKind.Operator ||
                    ( (MemberDeclarationInfo)navigationDeclaration ).MemberName.IndexOfAny( new char[] { '.', '<' } ) >= 0;

            }

            // Found items must equal the match-mode name exactly, while the search-mode name is
            // what the library receives. The two differ only for parametrized members, which also
            // force a partial search.
            string symbolNameMatchMode = languageAdapter.GetClassViewName( navigationDeclaration, ClassViewNameOptions.ClassViewMatchMode );
            string symbolNameSearchMode = symbolNameMatchMode;

            if ( navigationDeclaration is ParametrizedMemberDeclaration )
            {
                symbolNameSearchMode = languageAdapter.GetClassViewName( navigationDeclaration, ClassViewNameOptions.ClassViewSearchMode );
                partial = true;
            }

            VSOBSEARCHCRITERIA2[] searchCriteria = new VSOBSEARCHCRITERIA2[1];
            // Partial searches add SO_PRESTRING to SO_SUBSTRING; case sensitivity follows the
            // adapter and is passed as 1 or 0 in grfOptions.
            searchCriteria[0].eSrchType = partial ? VSOBSEARCHTYPE.SO_SUBSTRING | VSOBSEARCHTYPE.SO_PRESTRING : VSOBSEARCHTYPE.SO_SUBSTRING;
            searchCriteria[0].grfOptions = (uint)( languageAdapter.IsCaseSensitive ? 1 : 0 );
            searchCriteria[0].szName = symbolNameSearchMode;

            IVsObjectList2 results;
            // Members are looked up in the member list and any other declaration in the class
            // list.
            _LIB_LISTTYPE searchTypes = (_LIB_LISTTYPE) ( navigationDeclaration is MemberDeclarationInfo ? _LIB_LISTTYPE.LLT_MEMBERS : _LIB_LISTTYPE.LLT_CLASSES );

            TraceUtility.TraceInformation( "Looking for: {0} (partial={1}, listType={2})", symbolNameSearchMode, partial, searchTypes );
            TraceUtility.TraceInformation( "Matching : {0}", symbolNameMatchMode );

            library.GetList2( (uint)searchTypes, 8u, searchCriteria, out results );

            // A null result list is treated as not found.
            if ( results == null )
            {
                if ( traceErrors )
                {
                    TraceUtility.TraceWarning( "Cannot find declaration '{0}' in IVsLibrary2.", declaration );
                }

                return null;
            }

            uint count;
            results.GetItemCount( out count );

            TraceUtility.TraceInformation( "{0} object(s) found.", count );

            // Items are scanned in library order and the first one passing both tests is returned,
            // so when several share a full name the earliest wins.
            for ( uint iItem = 0; iItem < count; ++iItem )
            {
                object oName;

                if ( results.GetProperty( iItem, (int)_VSOBJLISTELEMPROPID.VSOBJLISTELEMPROPID_FULLNAME, out oName ) == 0 )
                {
                    string str = oName as string;

                    TraceUtility.TraceInformation( "Found: {0}", str );

                    _LIB_LISTTYPE foundType;
                    // Each category read falls back to the given default when the list cannot
                    // supply it.
                    GetCategoryField( results, iItem, LIB_CATEGORY.LC_LISTTYPE, out foundType, _LIB_LISTTYPE.LLT_PHYSICALCONTAINERS );

                    _LIBCAT_MEMBERTYPE foundMemberType;
                    GetCategoryField( results, iItem, LIB_CATEGORY.LC_MEMBERTYPE, out foundMemberType, _LIBCAT_MEMBERTYPE.LCMT_TYPEDEF );

                    _LIBCAT_MEMBERACCESS memberAccess;
                    GetCategoryField( results, iItem, LIB_CATEGORY.LC_MEMBERACCESS, out memberAccess, _LIBCAT_MEMBERACCESS.LCMA_PUBLIC );

                    _LIBCAT_MODIFIERTYPE modifierType;
                    GetCategoryField( results, iItem, LIB_CATEGORY.LC_MODIFIER, out modifierType, _LIBCAT_MODIFIERTYPE.LCMDT_NONVIRTUAL );

                    _LIBCAT_VISIBILITY visibility;
                    GetCategoryField( results, iItem, LIB_CATEGORY.LC_VISIBILITY, out visibility, _LIBCAT_VISIBILITY.LCV_VISIBLE );

                    // A static constructor accepts only items whose access category has the
                    // LCMA_PRIVATE bit. Because access falls back to LCMA_PUBLIC when unreadable,
                    // such items are rejected. Every other declaration skips this test.
                    if ( navigationDeclaration.Kind != DeclarationKind.Constructor || !( (ConstructorDeclarationInfo)navigationDeclaration ).IsStatic || ( memberAccess & _LIBCAT_MEMBERACCESS.LCMA_PRIVATE ) != 0 )
                    {
                        // Plain string equality, which is ordinal and case-sensitive whatever the
                        // adapter's IsCaseSensitive says.
                        if ( str == symbolNameMatchMode )
                        {
                            return new CodeLocationInfo( results, str, iItem );
                        }
                    }
                }
            }

            if ( traceErrors )
            {
                TraceUtility.TraceWarning( "Declaration '{0}' found in IVsLibrary2, but no found item matches the declaration.", declaration );
            }

            return null;
        }


        /// <summary>
        /// Reads one category value of a list item and converts the raw uint to enum T with
        /// Enum.ToObject; any HRESULT other than S_OK yields defaultValue instead.
        /// </summary>
        private static void GetCategoryField<T>( IVsObjectList2 list, uint index, LIB_CATEGORY type, out T value, T defaultValue )
        {
            uint category;
            if ( list.GetCategoryField2( index, (int)type, out category ) == VSConstants.S_OK )
                value = (T)Enum.ToObject( typeof( T ), category );
            else
                value = defaultValue;
        }

        /// <summary>
        /// Lazily resolved position of one item in a search result list; it keeps the list so that
        /// the file, line and navigation can be fetched later from the same index.
        /// </summary>
        class CodeLocationInfo : ICodePosition
        {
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
            /// Fills fileName and range on first use. A non-null fileName marks success, so a
            /// failed attempt leaves it null and the next property read tries again.
            /// </summary>
            unsafe void LoadPosition()
            {
                if ( this.fileName != null )
                    return;

                if ( this.objectList == null )
                {
                    TraceUtility.TraceWarning( "Cannot get filename of symbol '{0}': IVsObjectList2 is null.", symbolName );
                }
                else
                {
                    uint lineNumber;
                    char* pszFilename = null;

                    // The list writes a native string pointer into pszFilename, whose address is
                    // passed, and returns the line number.
                    int hr = objectList.GetSourceContext( index, (IntPtr)( &pszFilename ), out lineNumber );

                    if ( hr != VSConstants.S_OK || pszFilename == null )
                    {
                        TraceUtility.TraceWarning( "Cannot navigate to symbol '{0}' IVsObjectList2.GetSourceContext returned {1}.", symbolName, hr );
                        return;
                    }

                    // The characters are copied into a managed string before the native buffer may
                    // be freed below.
                    this.fileName = new string( pszFilename );

                    // The buffer is released with FreeCoTaskMem only when the list implements
                    // IVsCoTaskMemFreeMyStrings, which marks returned strings as owned by the
                    // caller.
                    IVsCoTaskMemFreeMyStrings hasCoTaskMemFreeMyStrings = this.objectList as IVsCoTaskMemFreeMyStrings;

                    if ( hasCoTaskMemFreeMyStrings != null )
                    {
                        Marshal.FreeCoTaskMem( (IntPtr)pszFilename );
                    }

                    // The checked cast throws OverflowException if the line number exceeds
                    // int.MaxValue; the range is built from the line and two zeros.
                    this.range = new TextBufferRange( checked( (int) lineNumber ), 0, 0 );
                }
            }
            /// <summary>
            /// FileName and Range both trigger the lazy load, so either can be read first.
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
            /// Asks the list to open the definition of the stored item; returns false and writes a
            /// warning when there is no list or GoToSource returns anything but S_OK.
            /// </summary>
            public bool NavigateTo()
            {
                if ( this.objectList == null )
                {
                    TraceUtility.TraceWarning( "Cannot navigate to symbol '{0}': IVsObjectList2 is null.", this.symbolName );
                    return false;
                }

                int hr = this.objectList.GoToSource( this.index, VSOBJGOTOSRCTYPE.GS_DEFINITION );

                if ( hr != Microsoft.VisualStudio.VSConstants.S_OK )
                {
                    TraceUtility.TraceWarning( "Can not navigate to symbol '{0}' IVsObjectList2.GoToSource returned {1}.", this.symbolName, hr );
                    return false;
                }

                return true;
            }

        }


    }

}
