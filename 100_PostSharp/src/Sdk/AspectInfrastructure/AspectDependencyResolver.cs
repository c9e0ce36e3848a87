/*
 * Orders the aspect dependency objects of one target declaration and checks that order against
 * their declared dependencies. Each pair is compared, either by the object itself when it
 * implements IComparableAspectDependencyObject or by the static Compare, which merges both
 * objects' Order and Require positions. The comparison results become edges of a graph, and
 * breadth-first distances in that graph give the sort key. A cycle is reported as PS0111 and stops
 * the sort. After sorting, Conflict and Require dependencies are checked against the objects on
 * the declared side, and, on request, objects left at equal distance are checked for
 * commutativity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// All members are static and all working data lives in local arrays, so calls share no state.
    /// </summary>
    public static class AspectDependencyResolver
    {
        /// <summary>
        /// Wraps SortCore in a benchmark measurement when CoreBenchmark.Miscellaneous is not null;
        /// a null value in a using block is simply not disposed. The return value is false once an
        /// error has been written, and warnings alone leave it true.
        /// </summary>
        internal static bool Sort<T>(MetadataDeclaration targetElement, bool detectCommutativityIssues,
            ref T[] transformations, int count = -1)
            where T : IAspectDependencyObject
        {
            using ( CoreBenchmark.Miscellaneous?.Measure(nameof(AspectDependencyResolver)) )
                return SortCore(targetElement, detectCommutativityIssues, ref transformations, count);
        }

        private static bool SortCore<T>(MetadataDeclaration targetElement, bool detectCommutativityIssues,
            ref T[] transformations, int count = -1)
            where T : IAspectDependencyObject

        {
            // A negative count, including the default -1, selects the whole array; e.g. count 3 on
            // a 5-element array sorts only the first 3, and the resulting array has length 3.
            int effectiveCount = count >= 0 ? count : transformations.Length;

            // Zero or one item needs no ordering or dependency checks, so the array is only
            // trimmed to the effective length: count 0 yields an empty array, and count 1 on a
            // longer array keeps just the first element.
            if ( effectiveCount <= 1 )
            {
                // When the effective length already equals the array length, the caller's array is
                // left as it is.
                if ( effectiveCount != transformations.Length )
                {
                    if ( effectiveCount == 0 )
                    {
                        transformations = Collections.EmptyArray<T>.GetInstance();
                    }
                    else
                    {
                        transformations = new T[] { transformations[0] };
                    }
                }


                return true;
            }

            // One vertex per item, indexed like the array. hasIncomingEdges marks the items that
            // some other item must precede; the unmarked items are the roots of the searches
            // below.
            AbstractGraph graph = AbstractGraph.CreateGraph(effectiveCount);
            bool[] hasIncomingEdges = new bool[effectiveCount];

            for ( int i = 0; i < effectiveCount; i++ )
            {
                // Each unordered pair is compared exactly once, with the lower index passed as the
                // first object.
                for ( int j = i + 1; j < effectiveCount; j++ )
                {
                    if ( j != i )
                    {
                        AspectDependencyPosition result;
                        // When the comparison goes through Compare, a failure has already written
                        // PS0115, so the sort aborts here with the array untouched.
                        if ( !CompareImpl(targetElement, transformations[i], transformations[j], out result) )
                        {
                            return false;
                        }

                        // Before adds an edge from j to i and marks i, which the searches below
                        // use to place i after j; After does the reverse. Undefined adds no edge
                        // and leaves the pair free.
                        if ( result == AspectDependencyPosition.Before )
                        {
                            graph.AddEdge(j, i);
                            hasIncomingEdges[i] = true;
                        }
                        else if ( result == AspectDependencyPosition.After )
                        {
                            graph.AddEdge(i, j);
                            hasIncomingEdges[j] = true;
                        }
                    }
                }
            }

            // The code treats int.MaxValue in distances as an unvisited vertex, and in
            // predecessors as the end of a predecessor chain.
            int[] distances = graph.GetInitialVector();
            int[] predecessors = graph.GetInitialVector();
            int overflowVertex = -1;

            // A breadth-first search runs from each root in index order, sharing the same distance
            // and predecessor vectors. A non-negative return is the vertex where that search
            // detected a cycle, and the loop stops there.
            for ( int i = 0; i < effectiveCount; i++ )
            {
                if ( !hasIncomingEdges[i] )
                {
                    overflowVertex = graph.DoBreadthFirstSearch(i, distances, predecessors);

                    if ( overflowVertex >= 0 )
                    {
                        break;
                    }
                }
            }

            // Check that all vertices are visited. 
            if ( overflowVertex < 0 )
            {
                // Consider the transformations that have incoming dependencies, but start only
                // the first one.
                for ( int i = 0; i < effectiveCount; i++ )
                {
                    // A vertex still unvisited here cannot be reached from any root, which in a
                    // finite graph means a cycle lies upstream of it. One more search then runs
                    // from vertex 0, and the loop ends after it.
                    if ( distances[i] == int.MaxValue )
                    {
                        overflowVertex = graph.DoBreadthFirstSearch(0, distances, predecessors);
                        break;
                    }
                }
            }

            // On a cycle the array is left unsorted. PS0111 lists the vertices of the cycle, along
            // with a details block that formats each listed object's dependencies.
            if ( overflowVertex >= 0 )
            {
                // Overflow is true. It means that the dependencies form a cycle.
                StringBuilder stringBuilder = new StringBuilder();
                StringBuilder detailsStringBuilder = new StringBuilder();
                detailsStringBuilder.Append(Environment.NewLine);
                // The cycle is rebuilt by following predecessors back from the overflow vertex
                // until the walk returns to it or reaches a vertex with no predecessor. The stack
                // reverses the walk, so the names print in forward order.
                Stack<int> path = new Stack<int>(transformations.Length);
                int currentVertex = overflowVertex;

                do
                {
                    path.Push(currentVertex);

                    currentVertex = predecessors[currentVertex];

                    // Stopping on return to the start prints each cycle vertex once; e.g. with
                    // predecessors[2] = 1, predecessors[1] = 0 and predecessors[0] = 2, starting
                    // at 2 pushes 2, 1, 0 and pops 0, 1, 2.
                    if ( currentVertex == overflowVertex )
                    {
                        break;
                    }
                }
                while ( currentVertex != int.MaxValue );

                while ( path.Count > 0 )
                {
                    int index = path.Pop();

                    stringBuilder.AppendLine();
                    stringBuilder.Append("   ");
                    stringBuilder.Append(transformations[index].GetDisplayName());

                    FormatDependencyObject(transformations[index], detailsStringBuilder);
                }

                stringBuilder.AppendLine();
                CoreMessageSource.Instance.Write(targetElement, SeverityType.Error, "PS0111",
                    targetElement, stringBuilder, detailsStringBuilder);
                return false;
            }
            else
            {
                // Items are ordered by their BFS distance. Array.Sort is not stable, so items with
                // equal distance can come out in any relative order; the commutativity check below
                // deals with those.
                int[] sortedIndices = new int[effectiveCount];

                for ( int i = 0; i < effectiveCount; i++ )
                {
                    sortedIndices[i] = i;
                }

                Array.Sort(sortedIndices, delegate ( int i, int j ) { return distances[i].CompareTo(distances[j]); });

                T[] sortedTransformations = new T[effectiveCount];

                for ( int i = 0; i < effectiveCount; i++ )
                {
                    sortedTransformations[i] = transformations[sortedIndices[i]];
                }

                // The caller's array is replaced before the checks below, so it is already sorted
                // and trimmed to effectiveCount even if one of them returns false.
                transformations = sortedTransformations;

                int previousDistance = -1;
                // Check sanity after sorting
                for ( int i = 0; i < effectiveCount; i++ )
                {
                    IAspectDependencyObject thisTransformation = sortedTransformations[i];

                    if ( thisTransformation.Dependencies != null )
                    {
                        for ( int j = 0; j < thisTransformation.Dependencies.Count; j++ )
                        {
                            AspectDependency dependency = thisTransformation.Dependencies[j];

                            // Only Conflict and Require are checked here; Order dependencies act
                            // only through the pairwise comparison above.
                            if ( dependency.Action == AspectDependencyAction.Conflict ||
                                 dependency.Action == AspectDependencyAction.Require )
                            {
                                // First or last position, depending on the dependency declaration.
                                int begin, end;

                                // IsWarning downgrades the message: a warning lets the scan go on,
                                // while an error stops the sort with false.
                                SeverityType severity = dependency.IsWarning ? SeverityType.Warning : SeverityType.Error;

                                // Let's look at the other transformations.
                                switch ( dependency.Position )
                                {
                                    // The scanned range holds the items sorted on the declared
                                    // side of this one: After scans the items following index i,
                                    // Before the items preceding it, and Undefined all of them.
                                    // E.g. at i = 2 of 5, After scans 3..4 and Before scans 0..1.
                                    case AspectDependencyPosition.After:
                                        begin = i + 1;
                                        end = effectiveCount;
                                        break;
                                    case AspectDependencyPosition.Before:
                                        begin = 0;
                                        end = i;
                                        break;
                                    case AspectDependencyPosition.Undefined:
                                        begin = 0;
                                        end = effectiveCount;
                                        break;
                                    default: throw ExceptionHelper.CreateInvalidEnumerationValueException(dependency.Position, "dependency.Location");
                                }


                                if ( begin < 0 )
                                    begin = 0;
                                if ( end > effectiveCount )
                                    end = effectiveCount;


                                bool atLeastOneMatch = false;
                                for ( int k = begin; k < end; k++ )
                                {
                                    if ( i == k )
                                        continue; // Discard self.

                                    T transformationA = sortedTransformations[i];
                                    T transformationB = sortedTransformations[k];

                                    IAspectInstanceAwareDependencyObject instanceAwareA =
                                        transformationB as IAspectInstanceAwareDependencyObject;
                                    IAspectInstanceAwareDependencyObject instanceAwareB =
                                        transformationA as IAspectInstanceAwareDependencyObject;

                                    // Two items carrying the same AspectWeaverInstance are
                                    // skipped, so items of one aspect instance can neither
                                    // conflict with each other nor satisfy each other's
                                    // requirements.
                                    if ( instanceAwareA != null &&
                                         instanceAwareB != null &&
                                         instanceAwareB.AspectWeaverInstance == instanceAwareA.AspectWeaverInstance )
                                    {
                                        // The two transformations are instances of the same aspect.
                                        continue;
                                    }

                                    // The condition is matched with the declaring item first and
                                    // the other item second.
                                    if ( !dependency.Condition.Match(transformationA, transformationB) )
                                    {
                                        // The current dependency object doesn't match the condition.
                                        continue;
                                    }

                                    // For Require, one matching item on the scanned side is
                                    // enough, and it ends the scan.
                                    if ( dependency.Action == AspectDependencyAction.Require )
                                    {
                                        atLeastOneMatch = true;
                                        break;
                                    }

                                    // For Conflict, either item may excuse the pair through
                                    // IAspectDependencyObjectIgnoreConflict, and the pair is
                                    // reported only when neither does.
                                    IAspectDependencyObjectIgnoreConflict ignoreConflicts =
                                        transformationA as IAspectDependencyObjectIgnoreConflict;

                                    if ( ignoreConflicts != null && ignoreConflicts.IgnoreConflict(transformationB) )
                                    {
                                        continue;
                                    }

                                    IAspectDependencyObjectIgnoreConflict ignoreConflictsB =
                                        transformationB as IAspectDependencyObjectIgnoreConflict;

                                    if ( ignoreConflictsB != null && ignoreConflictsB.IgnoreConflict(transformationA) )
                                    {
                                        continue;
                                    }

                                    // Transformation A is incompatible with transformation B
                                    CoreMessageSource.Instance.Write(targetElement, severity, "PS0112", targetElement,
                                        dependency.FormatConflictMessage(thisTransformation, transformationB));

                                    // A conflict marked as a warning keeps scanning, so one
                                    // dependency can produce several PS0112 warnings.
                                    if ( !dependency.IsWarning )
                                    {
                                        return false;
                                    }
                                }

                                // A Require with no matching item in range is also reported as
                                // PS0112, but with the require message instead of the conflict
                                // message.
                                if ( dependency.Action == AspectDependencyAction.Require && !atLeastOneMatch )
                                {
                                    CoreMessageSource.Instance.Write(targetElement, severity, "PS0112", targetElement,
                                        dependency.FormatRequireMessage(thisTransformation));

                                    if ( !dependency.IsWarning )
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    // Items sharing a BFS distance were ordered only by the unstable sort, so each
                    // such group is checked for pairs whose order cannot be exchanged.
                    if ( detectCommutativityIssues )
                    {
                        int currentDistance = distances[sortedIndices[i]];

                        // A group shows up as a distance equal to the previous item's. The first
                        // item of a group only sets previousDistance, so pairing starts at its
                        // second item, from index i - 1.
                        if ( currentDistance == previousDistance )
                        {
                            // The two current transformations are not comming one after the other. Let's check that
                            // they are commutative (se that we are able to change their order).

                            for ( int kStart = i - 1;
                                  kStart < effectiveCount && distances[sortedIndices[kStart]] == currentDistance;
                                  kStart++ )
                            {
                                // Each item from kStart onward is paired with every later item
                                // while the distance stays the same.
                                for ( int kEnd = kStart + 1;
                                      kEnd < effectiveCount && distances[sortedIndices[kEnd]] == currentDistance;
                                      kEnd++ )
                                {
                                    // A pair passes when either item is IsCommutative, or when the
                                    // earlier item declares a Commute dependency matching the
                                    // later one. Otherwise PS0114 warns, and PS0124 dumps every
                                    // item's dependencies at debug level. The sorted order is kept
                                    // either way.
                                    if ( !sortedTransformations[kStart].IsCommutative && !sortedTransformations[kEnd].IsCommutative &&
                                         !Commute(sortedTransformations[kStart], sortedTransformations[kEnd]) )
                                    {
                                        StringBuilder sb = new StringBuilder();
                                        sb.Append(Environment.NewLine);

                                        foreach ( T t in sortedTransformations )
                                        {
                                            FormatDependencyObject(t, sb);
                                        }

                                        CoreMessageSource.Instance.Write(targetElement, SeverityType.Warning, "PS0114", targetElement,
                                            sortedTransformations[kStart].GetDisplayName(), sortedTransformations[kEnd].GetDisplayName());
                                        CoreMessageSource.Instance.Write(targetElement, SeverityType.Debug, "PS0124", sb);
                                    }
                                }
                            }
                        }

                        previousDistance = currentDistance;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Writes the display name, then one indented line per dependency, or an indented "(no
        /// dependency)" line when Dependencies is null or empty. It builds the details blocks of
        /// PS0111, PS0115 and PS0124.
        /// </summary>
        private static void FormatDependencyObject(IAspectDependencyObject dependencyObject, StringBuilder stringBuilder)
        {
            stringBuilder.Append(dependencyObject.GetDisplayName());
            stringBuilder.Append(':');
            stringBuilder.Append(Environment.NewLine);

            bool hadDependencies = false;

            if ( dependencyObject.Dependencies != null )
            {
                for ( int i = 0; i < dependencyObject.Dependencies.Count; i++ )
                {
                    hadDependencies = true;
                    stringBuilder.Append("   ");
                    stringBuilder.Append(dependencyObject.Dependencies[i].ToString());
                    stringBuilder.Append(Environment.NewLine);
                }
            }


            if ( !hadDependencies )
            {
                stringBuilder.Append("   (no dependency)");
                stringBuilder.Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// An object implementing IComparableAspectDependencyObject decides the order itself
        /// against the other; otherwise Compare merges both objects' declared dependencies. Only x
        /// is tested for the interface.
        /// </summary>
        private static bool CompareImpl(MetadataDeclaration targetElement, IAspectDependencyObject x, IAspectDependencyObject y,
            out AspectDependencyPosition result)
        {
            if ( x is IComparableAspectDependencyObject comparableObject )
            {
                return comparableObject.CompareTo(targetElement, y, out result);
            }
            else
            {
                return Compare(targetElement, x, y, out result);
            }
        }

        /// <summary>
        /// Compares all dependencies of a single aspect instance against
        /// another instance.
        /// </summary>
        /// <param name="x">First aspect instance being compared.</param>
        /// <param name="y">Other aspect instance being compared.</param>
        private static bool CompareAssymetric( MetadataDeclaration targetElement, IAspectDependencyObject x, IAspectDependencyObject y, ref AspectDependencyPosition result )
        {
            // Null Dependencies leaves result as passed in. Each matching Order or Require
            // dependency with a defined position sets result. A match that disagrees with a
            // position already set, whether by an earlier dependency of x or by the caller, writes
            // PS0115 and returns false.
            if ( x.Dependencies != null )
            {
                IList<AspectDependency> xDependencies = x.Dependencies;
                for ( int i = 0; i < xDependencies.Count; i++ )
                {
                    AspectDependency xDependency = xDependencies[i];

                    // Execute only if the dependency action is 'Ordering' or 'Require' and the position is not undefined.
                    if ( (xDependency.Action == AspectDependencyAction.Order || xDependency.Action == AspectDependencyAction.Require) &&
                         xDependency.Position != AspectDependencyPosition.Undefined )
                    {
                        // x is matched as the declaring object and y as the other, so the position
                        // found is read from x's side of the pair.
                        if ( xDependency.Condition.Match(x, y) )
                        {
                            // Thie transformation x match the dependency condition with the transformation y.
                            if ( result != AspectDependencyPosition.Undefined && result != xDependency.Position )
                            {
                                // The same condition imposes two opposite directions: this is an error.
                                StringBuilder sb = new StringBuilder(Environment.NewLine);
                                FormatDependencyObject(x, sb);
                                FormatDependencyObject(y, sb);

                                // PS0115 names both objects, and the debug PS0124 message that
                                // follows carries their formatted dependency lists.
                                CoreMessageSource.Instance.Write(targetElement, SeverityType.Error, "PS0115", targetElement,
                                    x.GetDisplayName(), y.GetDisplayName());
                                CoreMessageSource.Instance.Write(targetElement, SeverityType.Debug, "PS0124", sb);

                                return false;
                            }

                            // Overwrite the result.
                            result = xDependency.Position;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The result gives left's position relative to right and is built from both sides: right's
        /// dependencies are read first, their finding is negated, and left's dependencies must then
        /// agree with it. A contradiction on either side returns false.
        /// </summary>
        public static bool Compare( MetadataDeclaration targetElement, IAspectDependencyObject left, IAspectDependencyObject right,
            out AspectDependencyPosition result )
        {
            // In the first place, let's look at 'not self'-dependencies of the transformation on the right.
            result = AspectDependencyPosition.Undefined;
            // right is examined first, as the declaring object, so its dependencies set result
            // from right's side of the pair.
            if ( !CompareAssymetric(targetElement, right, left, ref result) )
            {
                return false;
            }

            // Then, let's look at 'not self'-dependencies of the transformation on the left. Make sure our result is compatible.
            result = (AspectDependencyPosition)(-(int)result);
            // result now holds right's finding negated into left's view, so a left dependency
            // pointing the other way counts as a contradiction instead of overwriting it.
            return CompareAssymetric(targetElement, left, right, ref result);
        }

        /// <summary>
        /// Returns true only when left itself has a Commute dependency whose condition matches
        /// (left, right). right's dependencies are not consulted, and null or empty Dependencies
        /// give false.
        /// </summary>
        public static bool Commute( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            if ( left.Dependencies != null )
            {
                for ( int i = 0; i < left.Dependencies.Count; i++ )
                {
                    AspectDependency dependency = left.Dependencies[i];

                    if ( dependency.Action == AspectDependencyAction.Commute && dependency.Condition.Match(left, right) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
