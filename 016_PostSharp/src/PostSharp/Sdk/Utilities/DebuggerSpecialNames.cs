/*
 * Builds debugger-visible special names for compiler-generated declarations and variables in two
 * formats. One is a "<name>code__suffix" form; the other is a form starting with "__PS_", chosen
 * by a formatV2 flag that both public entry points pass as false. Declaration names map a kind to
 * a one-character code through a static table. GetNameBase strips an existing wrapper so that a
 * name already in special form can serve as the display part. Variable names embed the kind's
 * integer value and keep a literal "{0}" placeholder, which a later string.Format fills in.
 */
namespace PostSharp.Sdk.Utilities
{
    using System.Collections.Generic;

    public static class DebuggerSpecialNames
    {
      /// <summary>
      /// Maps each declaration kind to the single character placed after the display name; a kind
      /// absent from this table makes the indexer throw KeyNotFoundException.
      /// </summary>
      private static readonly Dictionary<DebuggerSpecialDeclarationKind, char> suffixes = new Dictionary<DebuggerSpecialDeclarationKind, char>
      {
        [DebuggerSpecialDeclarationKind.IteratorState] = '1',
        [DebuggerSpecialDeclarationKind.CurrentIteratorValue] = '2',
        [DebuggerSpecialDeclarationKind.IteratorParameter] = '3',
        [DebuggerSpecialDeclarationKind.HoistedThis] = '4',
        [DebuggerSpecialDeclarationKind.HoistedLocal] = '5',
        [DebuggerSpecialDeclarationKind.HoistedLocalOuterScope] = '6',
        [DebuggerSpecialDeclarationKind.HoistedWrapperValue] = '7',
        [DebuggerSpecialDeclarationKind.ClosureClassInstance] = '8',
        [DebuggerSpecialDeclarationKind.CachedDelegateInstance] = '9',
        [DebuggerSpecialDeclarationKind.IteratorInstance] = 'a',
        [DebuggerSpecialDeclarationKind.AnonymousMethod] = 'b',
        [DebuggerSpecialDeclarationKind.AnonymousMethodClosureClass] = 'c',
        [DebuggerSpecialDeclarationKind.IteratorClass] = 'd',
        [DebuggerSpecialDeclarationKind.FixedBufferStruct] = 'e',
        [DebuggerSpecialDeclarationKind.AnonymousType] = 'f',
        [DebuggerSpecialDeclarationKind.InitializerLocal] = 'g',
        [DebuggerSpecialDeclarationKind.QueryExpressionTemporary] = 'h',
        [DebuggerSpecialDeclarationKind.AnonymousTypeField] = 'i',
        [DebuggerSpecialDeclarationKind.AnonymousTypeTypeParameter] = 'j',
        [DebuggerSpecialDeclarationKind.AutomaticPropertyBackingField] = 'k',
        [DebuggerSpecialDeclarationKind.IteratorThreadId] = 'l',
        [DebuggerSpecialDeclarationKind.IteratorFinally] = 'm',
        [DebuggerSpecialDeclarationKind.FabricatedMethod] = 'n',
        [DebuggerSpecialDeclarationKind.DynamicContainerClass] = 'o',
        [DebuggerSpecialDeclarationKind.DynamicCallSite] = 'p',
        [DebuggerSpecialDeclarationKind.DynamicDelegate] = 'q',
        [DebuggerSpecialDeclarationKind.ComRefCallLocal] = 'r',
        [DebuggerSpecialDeclarationKind.LockTakenLocal] = 's',
        [DebuggerSpecialDeclarationKind.Other] = 'z'
      };

        /// <summary>
        /// With suffix "x", displayName "Foo" and kind Other this yields "&lt;Foo&gt;z__x", since
        /// the first format part is empty and Other maps to 'z'.
        /// </summary>
        public static string GetDeclarationSpecialName( string suffix, string displayName = null, DebuggerSpecialDeclarationKind kind = DebuggerSpecialDeclarationKind.Other ) => GetDeclarationSpecialName( suffix, displayName, kind, formatV2: false );


        /// <summary>
        /// Returns a name that is used to derive debugger visible special names for compiler generated variables, synthesized types, and members.
        /// </summary>
        /// <param name="suffix">Custom suffix to be embedded in synthesized name.</param>
        /// <param name="displayName">Display name to be embedded in the synthesizes name.</param>
        /// <param name="kind">Declaration kind to be embedded in the synthesizes name.</param>
        private static string GetDeclarationSpecialName(string suffix, string displayName = null, DebuggerSpecialDeclarationKind kind = DebuggerSpecialDeclarationKind.Other, bool formatV2 = false )
        {
            if ( formatV2 )
            {
                // The same inputs give "__PS_Foo__z_x": the display base, two underscores, the
                // kind code, then the suffix after a single underscore.
                return string.Format( "__PS_{0}__{1}{2}", displayName.GetNameBase( true ), suffixes[kind], suffix == null ? "" : "_" + suffix );
            }

            // A null displayName makes GetNameBase return null, which string.Format writes as
            // empty, so a CachedDelegateInstance with no suffix becomes "CS$<>9".
            return string.Format( 
            "{0}<{1}>{2}{3}",
            kind == DebuggerSpecialDeclarationKind.CachedDelegateInstance ? "CS$" : "", 
            displayName.GetNameBase( false ), 
            suffixes[kind], 
            suffix == null ? "" : "__" + suffix );
        }

        /// <summary>
        /// Reduces a name to its display part, so names built here can be fed back in without
        /// nesting wrappers.
        /// </summary>
        private static string GetNameBase(this string value, bool removePrefix)
        {
          if (value == null)
          {
            return null;
          }
          else if ( removePrefix && value.StartsWith( "__PS_" ) )
          {
            // For "__PS_Foo__z_x" the last "__" is at index 8, so this keeps the 3 characters from
            // index 5, giving "Foo".
            value = value.Substring( startIndex: 5, length: value.LastIndexOf( "__" ) - 5 );
          }

          int openIndex = value.IndexOf( '<' );
          if ( openIndex < 0 )
          {
            return value;
          }

          // Takes the text between the first '<' and the first '>': "<Foo>z__x" gives "Foo".
          return value.Substring( openIndex + 1, value.IndexOf( '>' ) - openIndex - 1 );
        }

        // Turns "<Foo>..." into "_foo".
        internal static string GetBackingFieldName( string name )
        {
            // With "<Name>k__BackingField", openIndex is 0 and closeIndex is 5, so the result is
            // "_" plus 'n' plus "ame", giving "_name".
            int openIndex = name.IndexOf( '<' );
            if ( openIndex < 0 )
            {
              return null;
            }

            int closeIndex = name.IndexOf( '>', openIndex + 1 );
            // A missing '>' gives -1, and "<>" has nothing between the brackets; this check
            // catches both and returns null.
            if ( closeIndex <= openIndex + 1 )
            {
              return null;
            }

            return "_" + char.ToLowerInvariant( name[openIndex + 1] ) + name.Substring( openIndex + 2, closeIndex - openIndex - 2 );
        }
        /// <summary>
        /// Gets a variable name suffix that follows the Roslyn convention.
        /// </summary>
        public static string GetVariableSpecialName(string suffix = null, DebuggerSpecialVariableKind kind = DebuggerSpecialVariableKind.ShortLived) => BuildVariableSpecialName( suffix, kind, false );

        /// <summary>
        /// The doubled braces leave a literal "{0}" in the result, so callers must format it again
        /// to insert an index. With suffix "args" the result is "CS$", the kind's integer value,
        /// "$", "{0}" and "__args".
        /// </summary>
        internal static string BuildVariableSpecialName(string suffix, DebuggerSpecialVariableKind kind = DebuggerSpecialVariableKind.ShortLived, bool formatV2 = false )
        {
            if (formatV2)
            {
              return string.Format( "__PS_{0}_{{0}}{1}", (int) kind, suffix == null ? "" : "__" + suffix );
            }
            else
            {
              return string.Format( "CS${0}${{0}}{1}", (int) kind, suffix == null ? "" : "__" + suffix );
            }
        }
        
        /// <summary>
        /// Computed once when the type initializes; the value still holds the "{0}" placeholder.
        /// </summary>
        internal static readonly string ArgsSpecialName = GetVariableSpecialName( "args", DebuggerSpecialVariableKind.ShortLived );
        internal static readonly string ReturnValueSpecialName = GetVariableSpecialName( "returnValue", DebuggerSpecialVariableKind.ReturnValue );
    }
}
