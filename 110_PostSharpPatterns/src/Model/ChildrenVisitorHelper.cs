using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Helper class for executing user-defined <see cref="ChildVisitor"/> and processing the return value.
    /// </summary>
    internal static class ChildrenVisitorHelper
    {
        /// <summary>
        /// Executes a child visitor on a given child, and handle the return value of the visitor.
        /// </summary>
        /// <param name="child">The child on which the visitor has to be executed.</param>
        /// <param name="visitor">The visitor to execute on dependency <paramref name="child"/>.</param>
        /// <returns>
        /// <b>false</b> if the visitor returned <see cref="P:ChildVisitorStatus.Stop"/>, otherwise <b>true</b>.
        /// </returns>
        public static bool ExecuteChildVisitor(object child, ChildVisitor visitor)
        {
            var visitorReturnValue = visitor(child);

            switch (visitorReturnValue)
            {
                case ChildVisitorStatus.Default:
                case ChildVisitorStatus.ContinueWithSiblings:
                    return true;

                case ChildVisitorStatus.Stop:
                    return false;

                case ChildVisitorStatus.ContinueWithChildren:
                    throw new InvalidOperationException("VisitChildren does not support the return value " + ChildVisitorStatus.ContinueWithChildren + ".");

                default:
                    throw new InvalidOperationException("VisitChildren returned an invalid value.");
            }
        }
    }
}
