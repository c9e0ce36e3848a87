using System;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Encapsulates open-ended services to find and handle declaration locations in the
    /// code.
    /// </summary>
    public interface ICodeLocationService
    {
        /// <summary>
        /// Gets the source-code position corresponding to a given declaration.
        /// </summary>
        /// <param name="declaration">Declaration.</param>
        /// <returns>A low-level object representing the position or <c>null</c> if there is no such position.</returns>
        ICodePosition GetCodePosition( DeclarationInfo declaration );


        /// <summary>
        /// Gets a value indicating whether a position is available for a given declaration.
        /// </summary>
        /// <param name="declaration">Declaration.</param>
        /// <returns><b>true</b> if a position is available, <b>false</b> if not.</returns>
        bool IsCodePositionAvailable(DeclarationInfo declaration);
    }




    /// <summary>
    /// Represents a position in source code.
    /// </summary>
    public interface ICodePosition
    {
        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        string FileName { get;}

        /// <summary>
        /// Gets the range corresponding to the position.
        /// </summary>
        TextBufferRange Range { get; }

        /// <summary>
        /// Navigates to the current position.
        /// </summary>
        /// <returns><b>true</b> if the navigation succeeded, otherwise <b>false</b>.</returns>
        bool NavigateTo();
    }



}
