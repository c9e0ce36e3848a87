using System;
using System.Windows.Documents;

namespace PostSharp.HQ
{
    internal static class Extensions
    {

        #region TextBlock

        /// <summary>
        /// Sets inline collection of a the text block to fragments representing hyperlinks separated by text fragments.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="inlines">Alternating text fragments (strings) and inlines (Hyperlink objects).</param>
        public static void Set( this InlineCollection collection, params object[] inlines )
        {
            collection.Clear();
            collection.Add( inlines );
        }


        /// <summary>
        /// Adds hyperlinks and strings to the end of the collection.
        /// </summary>
        /// <param name="collection"></param>
        /// <param name="inlines">Alternating text fragments (strings) and inlines (Hyperlink objects).</param>
        public static void Add( this InlineCollection collection, params object[] inlines )
        {
            if ( inlines == null )
            {
                return;
            }

            string text;
            Inline inline;

            foreach ( object item in inlines )
            {
                if ( ( text = item as string ) != null )
                {
                    collection.Add( text );
                }
                else if ( ( inline = item as Inline ) != null )
                {
                    collection.Add( inline );
                }
                else
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        #endregion
    }
}
