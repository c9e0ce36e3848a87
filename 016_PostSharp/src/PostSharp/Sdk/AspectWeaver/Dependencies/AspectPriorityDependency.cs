/*
 * Creates an ordering dependency that puts the owning aspect before any dependency object whose
 * reported priority is numerically lower than a fixed value. The nested condition does the
 * matching, and objects that do not implement IPriorityAwareDependencyObject never match.
 */
using System.Linq;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Analysis;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal sealed class AspectPriorityDependency : AspectDependency
    {
        /// <summary>
        /// The action is Order and the position is Before, so only the condition decides which
        /// objects this aspect must precede.
        /// </summary>
        public AspectPriorityDependency(int priority)
            : base(AspectDependencyAction.Order, AspectDependencyPosition.Before, new AspectPriorityDependencyCondition(priority))
        {
        }

        private class AspectPriorityDependencyCondition : AspectDependencyCondition
        {
            private readonly int priority;
            public AspectPriorityDependencyCondition(int priority)
            {
                this.priority = priority;
            }

            /// <summary>
            /// Only the right-hand object's priority is compared. With priority 5, a right object
            /// of priority 3 matches, while priority 5 or 7 does not.
            /// </summary>
            public override bool Match(IAspectDependencyObject left, IAspectDependencyObject right)
            {
                IPriorityAwareDependencyObject rightPriorityObject = right as IPriorityAwareDependencyObject;
                if (rightPriorityObject == null)
                    return false;
                else
                    return rightPriorityObject.Priority < this.priority;
            }

            /// <summary>
            /// Text used when the condition is described in messages about the right-hand object.
            /// </summary>
            public override string FormatCondition(IAspectDependencyObject right)
            {
                return string.Format("has lower priority than {0}", this.priority);
            }

            public override string ToString()
            {
                return string.Format("Priority<={0}", this.priority);
            }
        }
    }
}
