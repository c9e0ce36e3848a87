/*
 * Finds the assignments that may supply the value of a local variable at a given read by walking
 * backward through statements and, at the start of a sequence, into its predecessor sequences.
 * Each path stops at the first direct assignment to the variable, which is added to the results.
 * Address-of arguments in method calls are also recorded along the way, but they do not stop the
 * walk. One set of marked expressions is shared across the recursion, so a path already walked or
 * a loop in the control flow ends the walk.
 */
using System.Collections.Generic;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    internal static class DataFlowAnalyzer
    {
        /// <summary>
        /// For "x = 1; Foo(ref x); y = x;" starting at the read in the last statement, that
        /// statement is skipped, Foo(ref x) records &amp;x, and x = 1 is added before the path
        /// stops, giving two results.
        /// </summary>
        public static HashSet<IExpression> GetPossibleAssignments(ILocalVariableExpression variableExpression)
        {
            var analysis = FindStatement(variableExpression);
            var markedExpressions = new HashSet<IExpression>();
            var results = new HashSet<IExpression>();

            var localVariable = variableExpression.LocalVariable;
            var visitor = new StatementVisitor(localVariable, results);
            AnalyzeSequenceInstructions(localVariable, analysis, markedExpressions, results, visitor, true);

            return results;
        }

        /// <summary>
        /// Climbs ParentElement until it reaches a Statement. It returns null when no statement
        /// lies above, including when a parent is not an IExpression.
        /// </summary>
        private static IStatementExpression FindStatement(IExpression expressionWithinInstruction)
        {
            while (expressionWithinInstruction != null &&
                   expressionWithinInstruction.MethodBodyElementKind != MethodBodyElementKind.Statement)
            {
                expressionWithinInstruction = expressionWithinInstruction.ParentElement as IExpression;
            }

            return (IStatementExpression) expressionWithinInstruction;
        }

        private static void AnalyzeSequenceInstructions(ILocalVariable localVariable, IStatementExpression originInstruction,
            HashSet<IExpression> markedExpressions, HashSet<IExpression> results, StatementVisitor visitor, bool skipOrigin)
        {
            // With skipOrigin set, the statement that holds the read itself is not examined; the
            // scan starts with the statement before it.
            var currentInstructionExpression = skipOrigin ? originInstruction.PreviousSibling : originInstruction;
            // Only the first statement of each backward scan is marked. Meeting it again means
            // this path was already walked.
            if (currentInstructionExpression != null && !markedExpressions.Add(currentInstructionExpression))
                return;

            while (true)
            {
                if (currentInstructionExpression == null)
                {
                    // Reaching the start of the sequence hands off to that sequence's
                    // predecessors. This relies on the origin's parent being a sequence.
                    AnalyzeSequence(localVariable, (ISequenceExpression)originInstruction.ParentElement, markedExpressions, results, visitor);
                    return;
                }

                // The visitor sees each statement before its kind is checked, so address-of
                // arguments are recorded even in a statement that ends the path.
                visitor.VisitStatementExpression(currentInstructionExpression);

                switch (currentInstructionExpression.Expression.MethodBodyElementKind)
                {
                    case MethodBodyElementKind.Assign:
                        var assignExpression = (IBinaryExpression) currentInstructionExpression.Expression;
                        if (assignExpression.Left.MethodBodyElementKind == MethodBodyElementKind.LocalVariable)
                        {
                            var localVariableExpression = (ILocalVariableExpression) assignExpression.Left;
                            // Only an assignment to the very same variable object counts. Earlier
                            // statements on this path are hidden by it, so the walk stops here.
                            if (ReferenceEquals(localVariable, localVariableExpression.LocalVariable))
                            {
                                results.Add(assignExpression);
                                return;
                            }
                        }
                        break;
                    case MethodBodyElementKind.AssignRef:
                    case MethodBodyElementKind.Compare:
                        // These kinds are treated as impossible at statement level here.
                        throw new AssertionFailedException();
                }

                currentInstructionExpression = currentInstructionExpression.PreviousSibling;
                // Null is never added to the marked set, so running off the start of the sequence
                // falls through to the null branch above.
                if (markedExpressions.Contains(currentInstructionExpression))
                    return;
            }
        }

        private static void AnalyzeSequence(ILocalVariable localVariable, ISequenceExpression sequenceExpression, HashSet<IExpression> markedExpressions,
            HashSet<IExpression> results, StatementVisitor visitor)
        {
            var sequenceInstruction = FindStatement(sequenceExpression);

            // A null entry stops processing of any remaining predecessors.
            foreach (var predecessor in sequenceExpression.Predecessors)
            {
                if (predecessor == null)
                    return;

                // When the predecessor is the sequence that encloses this one's own statement, the
                // walk continues backward from that statement, skipping it.
                if (sequenceInstruction != null && predecessor == sequenceInstruction.ParentElement)
                {
                    AnalyzeSequenceInstructions(localVariable, sequenceInstruction, markedExpressions, results, visitor, true);
                    continue;
                }

                // An empty predecessor is passed through to its own predecessors, and is marked
                // first so it is entered only once.
                if (predecessor.Items.Last == null)
                {
                    if (!markedExpressions.Contains(predecessor))
                    {
                        markedExpressions.Add(predecessor);
                        AnalyzeSequence(localVariable, predecessor, markedExpressions, results, visitor);
                    }
                }
                else
                {
                    var lastInstruction = (IStatementExpression) predecessor.Items.Last.Value;
                    // A final goto statement is skipped; any other last statement is scanned
                    // starting from itself.
                    AnalyzeSequenceInstructions(localVariable, lastInstruction, markedExpressions, results, visitor,
                        lastInstruction.Expression is IGotoExpression);
                }
            }
        }

        private class StatementVisitor : MethodBodyVisitor
        {
            private readonly ILocalVariable localVariable;

            private readonly HashSet<IExpression> results;
            public StatementVisitor(ILocalVariable localVariable, HashSet<IExpression> results)
            {
                this.localVariable = localVariable;
                this.results = results;
            }

            /// <summary>
            /// Parentheses around an address-of operand are unwrapped so that &amp;(x) and &amp;x
            /// match alike. The call is then passed to the base visitor.
            /// </summary>
            public override object VisitMethodCallExpression(IMethodCallExpression expression)
            {
                foreach (var arg in expression.Arguments)
                {
                    if (arg is IAddressOfExpression refArg)
                    {
                        var value = ((IUnaryExpression) refArg).Value;
                        while (value != null &&
                               value.MethodBodyElementKind == MethodBodyElementKind.ParenthesizedExpression)
                            value = ((IUnaryExpression) value).Value;

                        if (value is ILocalVariableExpression localVariableExpression &&
                            ReferenceEquals(localVariable, localVariableExpression.LocalVariable))
                        {
                            results.Add(refArg);
                        }
                    }
                }

                return base.VisitMethodCallExpression(expression);
            }
        }
    }
}
