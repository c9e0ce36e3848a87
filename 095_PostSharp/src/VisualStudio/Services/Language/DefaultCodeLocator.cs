/*
 * Maps a code element to a text range at its start point for a fixed part, spanning its name's
 * length; failures yield null.
 */
using System;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    class DefaultCodeLocator : ICodeLocator
    {
        /// <summary>
        /// Which part of the element the start point is taken from.
        /// </summary>
        private readonly vsCMPart part;

        public DefaultCodeLocator( vsCMPart part )
        {
            this.part = part;
        }

        public TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            TextPoint location;
            try
            {
                location = (TextPoint) codeElement.GetStartPoint( this.part );               
            }
            catch ( Exception ex )
            {
                TraceUtility.TraceWarning( "Cannot get location of {0}: {1}", codeElement.FullName, ex.Message );
                return null;
            }

            // The length comes from the simple name, so an element named Foo gives a 3-character
            // range.
            return new TextBufferRange( location, codeElement.Name.Length );
        }

  
    }
}
