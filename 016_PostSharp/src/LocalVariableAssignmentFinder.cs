/*
 * Collects, for a read of a local variable in a syntax tree, the expressions that may have given
 * it its value before that read. The search starts at the statement enclosing the read and walks
 * backward through earlier sibling statements. When a sequence runs out, it continues into each
 * predecessor sequence, following control flow back toward the entry point. On each path the walk
 * stops at the first binary expression whose left side is the variable, while
 * AddressOfLocalVisitor adds any address of the variable passed to a method call. A shared visited
 * set keeps flow loops from being walked twice, and every find goes into one result set.
 */
using System;
using System.Collections.Generic;
using PostSharp.Reflection.Syntax;
using PostSharp.Sdk;

// ReSharper disable once CheckNamespace
internal static class LocalVariableAssignmentFinder
{
    /// <summary>
    /// rightOnly is true, so the read's own statement is skipped and only statements before it are
    /// examined.
    /// </summary>
    public static HashSet<IExpression> FindAssignments( ILocalVariableExpression localVariable )
    {
        IStatementExpression statement = FindStatement( localVariable );
        HashSet<IExpression> visited = new HashSet<IExpression>();
        HashSet<IExpression> assignments = new HashSet<IExpression>();

        ISyntaxLocalVariable variable = localVariable.LocalVariable;

        AddressOfLocalVisitor addressOfLocalVisitor = new AddressOfLocalVisitor( variable, assignments );

        FindAssignments( variable, statement, visited, assignments, addressOfLocalVisitor, true );

        return assignments;
    }

    /// <summary>
    /// Climbs parent elements until one is a statement expression; returns null if no ancestor is,
    /// or if a parent is not an IExpression.
    /// </summary>
    private static IStatementExpression FindStatement( IExpression expression )
    {
        IExpression currentExpression = expression;
        
        while ( currentExpression != null )
        {
            if (currentExpression.SyntaxElementKind == SyntaxElementKind.StatementExpression )
            {
                break;
            }

            currentExpression = currentExpression.ParentElement as IExpression;
        }

        return (IStatementExpression)currentExpression;
    }

    private static void FindAssignments(
        ISyntaxLocalVariable variable,
        IStatementExpression statement,
        HashSet<IExpression> visited,
        HashSet<IExpression> results,
        AddressOfLocalVisitor addressOfLocalVisitor,
        bool rightOnly )
    {
        IStatementExpression candidate;

        // With rightOnly the starting statement is excluded and the search begins at its previous
        // sibling; otherwise the statement itself is examined first.
        if ( rightOnly )
        {
            candidate = statement.PreviousSibling;
        }
        else
        {
            candidate = statement;
        }

        if ( candidate != null )
        {
            // A starting statement already in visited means this path was walked before, which
            // ends recursion around loops.
            if ( !visited.Add( candidate ) )
                return;
        }

        while ( true )
        {
            // Reaching the start of the sequence hands over to the overload that follows the
            // enclosing sequence's predecessors.
            if (candidate == null)
            {
                FindAssignments(variable, (ISequenceExpression)statement.ParentElement, visited, results, addressOfLocalVisitor);
                return;
            }

            // The visitor runs on every examined statement, so address-of uses are collected from
            // each statement examined, including the one where the walk stops.
            addressOfLocalVisitor.VisitStatementExpression(candidate);

            switch (candidate.Expression.SyntaxElementKind)
            {
                case SyntaxElementKind.BinaryExpression:
                    IBinaryExpression candidateBinaryExpression = (IBinaryExpression)candidate.Expression;
                    ILocalVariableExpression left = candidateBinaryExpression.Left as ILocalVariableExpression;

                    // An assignment to the variable is recorded and ends this path, so statements
                    // before it are not examined.
                    if (left != null && variable == left.LocalVariable)
                    {
                        results.Add(candidateBinaryExpression);
                        return;
                    }
                    break;

                // Address-of and call statements are not treated as assignments here; their
                // address-of arguments are picked up by the visitor above.
                case SyntaxElementKind.AddressOfExpression:
                case SyntaxElementKind.MethodCallExpression:
                    break;
            }

            candidate = candidate.PreviousSibling;
            // Only starting statements are added to visited, so this check stops the walk where it
            // meets a statement that began another path.
            if ( visited.Contains(candidate) )
                return;
        }
    }

    private static void FindAssignments( ISyntaxLocalVariable variable, ISequenceExpression sequence, HashSet<IExpression> visited, HashSet<IExpression> results, AddressOfLocalVisitor addressOfLocalVisitor )
    {
        // The statement enclosing this sequence identifies which predecessor is the sequence that
        // contains it.
        IStatementExpression statement = FindStatement(sequence);
        foreach (ISequenceExpression predecessor in sequence.Predecessors )
        {
            // A null predecessor stands for the method entry and ends the whole loop, so
            // predecessors listed after it are not followed.
            if ( predecessor == null )
            {
                // Entry point.
                return;
            }
            else if ( statement != null && predecessor == statement.ParentElement )
            {
                // Flow coming from the containing sequence resumes before the enclosing statement,
                // skipping that statement itself.
                FindAssignments( variable, statement, visited, results, addressOfLocalVisitor, rightOnly: true );
            }
            else
            {
                // An empty predecessor has nothing to examine, so the search moves on to its own
                // predecessors, once only thanks to visited.
                if ( predecessor.Items.Last == null )
                {
                    if ( !visited.Contains( predecessor ) )
                    {
                        visited.Add( predecessor );
                        FindAssignments(variable, predecessor, visited, results, addressOfLocalVisitor);
                    }
                }
                else
                {
                    IStatementExpression lastStatement = (IStatementExpression)predecessor.Items.Last.Value;
                    // A non-empty predecessor is searched from its last statement; a goto there is
                    // skipped and the search starts at the statement before it.
                    FindAssignments(variable, lastStatement, visited, results, addressOfLocalVisitor, rightOnly: lastStatement.Expression is IGotoExpression);
                }
            }
        }
    }

    /// <summary>
    /// Adds to the shared result set each address of the tracked variable passed as a method call
    /// argument, since such a call may write to the variable.
    /// </summary>
    private class AddressOfLocalVisitor : SyntaxTreeVisitor
    {
        private readonly ISyntaxLocalVariable localVariable;
        private readonly HashSet<IExpression> results;
        public AddressOfLocalVisitor (ISyntaxLocalVariable localVariable, HashSet<IExpression> results)
        {
            this.localVariable = localVariable;
            this.results = results;
        }

        public override object VisitMethodCallExpression(IMethodCallExpression methodCallExpression)
        {
            foreach (IExpression argument in methodCallExpression.Arguments)
            {
                IAddressOfExpression addressOfArgument = argument as IAddressOfExpression;

                if ( addressOfArgument != null )
                {
                    IExpression argumentExpression = addressOfArgument.Value;

                    while ( argumentExpression != null && argumentExpression.SyntaxElementKind == SyntaxElementKind.ReferenceExpression)
                    {
                        // Skip any potential reference expressions.
                        argumentExpression = ((IUnaryExpression)argumentExpression).Value;
                    }

                    ILocalVariableExpression argumentLocalVariable = argumentExpression as ILocalVariableExpression;

                    if ( argumentLocalVariable != null && localVariable == argumentLocalVariable.LocalVariable )
                    {
                        results.Add(addressOfArgument);
                    }
                }
            }

            return base.VisitMethodCallExpression(methodCallExpression);
        }
    }
}
