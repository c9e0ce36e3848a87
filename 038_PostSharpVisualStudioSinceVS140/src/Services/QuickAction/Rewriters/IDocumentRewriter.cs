/*
 * Rewriters produce their result asynchronously as a Roslyn Document, which is immutable.
 */
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.SinceVS140.Services.QuickAction.Rewriters
{
    interface IDocumentRewriter
    {
        Task<Document> Rewrite();
    }
}
