using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Provides a sort method for elements which implement <see cref="IAspectDependencyObject" />.
    /// </summary>
    public static class AspectDependencyResolver
    {
        #region Sort

        /// <summary>
        /// Sorts a list of elements given the dependencies they contain.
        /// </summary>
        /// <param name="targetElement">Element to which dependencies are attached.</param>
        /// <param name="reportAmbiguities">True to report ambiguities.</param>
        /// <param name="elements">The array of elements to be sorted (in-out parameter). The input is the unsorted array, the output is the sorted array.</param>
        /// <param name="count">Count of elements in the array to be sorted, or a negative value to sort the whole array.</param>
        /// <returns>True if the sort succeeded, false if there was an error.</returns>
        internal static bool OrderDependencies<T>(
            MetadataDeclaration targetElement,
            bool reportAmbiguities,
            ref T[] elements,
            int count = -1 )
            where T: IAspectDependencyObject
        {
            // If the number of elements is not specified, it's the length of the array.
            if (count < 0) count = elements.Length;

            if ( count <= 1 )
            {
                // If there 1 element, do nothing.
                if (count != elements.Length)
                {
                    if (count == 0)
                        elements = EmptyArray<T>.GetInstance();
                    else
                        elements = new T[1]{elements[0]};
                }

                return true;
            }

            // We are going to build a graph.
            DependencyGraph graph = DependencyGraph.Create( count );

            bool[] flags = new bool[ count ];

            // We add arcs for all pairs of elements that have an order constraint.
            for ( int i = 0; i < count; i++ )
            {
                for ( int j = i + 1; j < count; j++ )
                {
                    if ( j == i )
                        continue;

                    AspectDependencyPosition result;
                    if ( !CompareElements( targetElement, elements[ i ], elements[ j ], out result ) )
                        return false;

                    if ( result == AspectDependencyPosition.After )
                    {
                        graph.AddDependency( j, i );
                        flags[ i ] = true;
                    }
                    else if ( result == AspectDependencyPosition.Before )
                    {
                        graph.AddDependency( i, j );
                        flags[ j ] = true;
                    }
                }
            }


            // We allocate the arrays used to rank the vertices and to detect cycles.
            int[] ranks = graph.CreateVertexArray();
            int[] connectivity = graph.CreateVertexArray();

            // We check the existence of a cycle.
            bool hasVertex = false;
            int indexOfCycle = -1;

            for ( int nVertex = 0; nVertex < count; nVertex++ )
            {
                if ( !flags[ nVertex ] )
                {
                    // This is a root.
                    hasVertex = true;

                    indexOfCycle = graph.FindCycle(
                      nVertex,
                      ranks,
                      connectivity);

                    if ( indexOfCycle >= 0 )
                    {
                        // A cycle was found which passes via that vertex.
                        break;
                    }
                }
            }

            if ( !hasVertex && indexOfCycle < 0 )
            {
                // The cycle is in a component which is not connected to one of the
                // graph "roots". To report it, we just take the first element.
                indexOfCycle = graph.FindCycle(
                  0,
                  ranks,
                  connectivity );
            }
            
            // If there is a cycle, indexOfCycle is >= 0 and we have to report it.
            if (indexOfCycle >= 0)
            {
                StringBuilder builder = new StringBuilder();
                StringBuilder dependencies = new StringBuilder();
                dependencies.Append(Environment.NewLine);
                
                Stack<int> stack = new Stack<int>(elements.Length);

                int currentVertex = indexOfCycle;

                do
                {
                    stack.Push(currentVertex);
                    currentVertex = connectivity[currentVertex];

                } while (currentVertex != indexOfCycle);

                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    builder.AppendLine();
                    builder.Append("   ");
                    builder.Append(elements[i].GetDisplayName());
                    WriteElement(elements[i], dependencies);
                }

                builder.AppendLine();
                
                PostSharp.CoreMessageSource.Instance.Write(
                  targetElement,
                  SeverityType.Error,
                  "PS0111",
                  targetElement,
                  builder,
                  dependencies);

                
                return false;
            }

            // No cycle; we sort the array of elements.

            // First, we create an array of indexes.
            int[] indexes = new int[ count ];

            for (int i = 0; i < count; i++)
                indexes[i] = i;

            // We sort the indexes.
            Array.Sort(indexes, delegate(int a, int b)
                                           {
                                             return ranks[a].CompareTo(ranks[b]);
                                           });

            // Then, we sort elements with the given indexes.
            T[] temp = new T[ count ];
            for ( int i = 0; i < count; i++ )
                temp[ i ] = elements[ indexes[ i ] ];

            // And we return the sorted array.
            elements = temp;

           
            // Check for conflicts and requirements.
            int previousGroup = -1;
            for (int i = 0; i < count; i++)
            {
              IAspectDependencyObject elementI = elements[i];

              if (elementI.Dependencies != null)
              {
                foreach (AspectDependency dependency in elementI.Dependencies)
                {
                  if (dependency.Action == AspectDependencyAction.Conflict ||
                      dependency.Action == AspectDependencyAction.Require)
                  {
                    SeverityType type = dependency.IsWarning ? SeverityType.Warning : SeverityType.Error;
                    int firstIndex;
                    int lastIndex;
                    switch (dependency.Position)
                    {
                      case AspectDependencyPosition.Any:
                        firstIndex = 0;
                        lastIndex = count;
                        break;

                      case AspectDependencyPosition.Before:
                        firstIndex = i + 1;
                        lastIndex = count;
                        break;

                      case AspectDependencyPosition.After:
                        firstIndex = 0;
                        lastIndex = i;
                        break;

                      default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException( dependency.Position, "dependency.Location" );
                    }

                    if (firstIndex< 0) firstIndex = 0;
                    if (lastIndex > count) lastIndex = count;

                    bool foundRequirement = false;

                    for (int j = firstIndex; j < lastIndex; j++)
                    {
                      if (i == j)
                        continue;

                      IAspectDependencyObject elementJ = elements[j];

                      // Bypass self-dependencies (e.g. an aspect targets itself).
                      IAspectDependencyMarker markerI = elementI as IAspectDependencyMarker;
                      IAspectDependencyMarker markerJ = elementJ as IAspectDependencyMarker;
                      if (markerJ == null || markerI == null || markerI.GetAspectInstance() != markerJ.GetAspectInstance())
                      {
                        if (!dependency.Condition.Match(elementI, elementJ))
                          continue;

                        if (dependency.Action == AspectDependencyAction.Require)
                        {
                          foundRequirement = true;
                          break;
                        }

                        IDependencyFilter filter1 = elementI as IDependencyFilter;
                        if (filter1 != null && filter1.MatchesDependency(elementJ))
                          continue;
                        IDependencyFilter filter2 = elementJ as IDependencyFilter;
                        if (filter2 != null && filter2.MatchesDependency(elementI))
                          continue;

                        PostSharp.CoreMessageSource.Instance.Write(
                          targetElement,
                          type,
                          "PS0112",
                          targetElement,
                          dependency.BuildPairMessage(elementI, elementJ));

                        if (!dependency.IsWarning)
                          return false;
                      }

                    }

                    if (dependency.Action == AspectDependencyAction.Require)
                    {
                      if (foundRequirement)
                        continue;

                      PostSharp.CoreMessageSource.Instance.Write(
                        targetElement,
                        type,
                        "PS0112",
                        targetElement,
                        dependency.BuildSingleMessage(elementI));

                      if (!dependency.IsWarning)
                        return false;
                    }

                  }
                }
              }
              
              if (reportAmbiguities)
              { 
                int currentGroupIndex = ranks[ indexes[ i ] ];

                // PS0114: Ambiguity detected between two elements
                if ( previousGroup == currentGroupIndex )
                {
                  for ( int ii = i - 1;
                    ii < count && ranks[ indexes[ ii ] ] == currentGroupIndex;
                    ii++ )
                  {
                    if (elements[ii].IsCommutative)
                      continue;

                    for ( int j = ii + 1;
                      j < count && ranks[ indexes[ j ] ] == currentGroupIndex;
                      j++ )
                    {
                      if (elements[j].IsCommutative)
                        continue;

                      // We compare elements elements[ii] and elements[j]
                      if ( !Commute( elements[ ii ], elements[ j ] ) )
                      {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(Environment.NewLine);

                        foreach (T element in elements)
                        {
                          WriteElement(element, sb);
                        }

                        PostSharp.CoreMessageSource.Instance.Write(
                          targetElement,
                          SeverityType.Warning,
                          "PS0114",
                          targetElement,
                          elements[ii].GetDisplayName(),
                          elements[j].GetDisplayName());

                        PostSharp.CoreMessageSource.Instance.Write( targetElement, SeverityType.Debug, "PS0124", sb );
                      }
                    }
                  }
                }

                previousGroup = currentGroupIndex;
              }

            }


            return true;

        }

        private static void WriteElement(IAspectDependencyObject element, StringBuilder builder)
        {
            builder.Append(element.GetDisplayName());
            builder.Append(':');
            builder.Append(Environment.NewLine);
            
            bool foundDependency = false;
            
            if (element.Dependencies != null)
            {
                foreach (AspectDependency dep in element.Dependencies)
                {
                    foundDependency = true;
                    builder.Append("   ");
                    builder.Append(dep.ToString());
                    builder.Append(Environment.NewLine);
                }
            }

            if (!foundDependency)
            {
                builder.Append("   (no dependency)");
                builder.Append(Environment.NewLine);
            }
            
        }

        private static bool CompareElements(
          MetadataDeclaration targetElement,
          IAspectDependencyObject left,
          IAspectDependencyObject right,
          out AspectDependencyPosition result)
        {
            IComparableAspectDependencyObject comparableLeft =
              left as IComparableAspectDependencyObject;

            if (comparableLeft != null)
            {
                return comparableLeft.CompareTo(targetElement, right, out result);
            }

            return Compare(
              targetElement,
              left,
              right,
              out result);
        }

        private static bool CompareSide(MetadataDeclaration targetElement, IAspectDependencyObject left,
          IAspectDependencyObject right, ref AspectDependencyPosition result)
        {
            if (left.Dependencies == null)
                return true;

            foreach(AspectDependency dependency in left.Dependencies)
            {
                if ((dependency.Action == AspectDependencyAction.Order || dependency.Action == AspectDependencyAction.Require)
                    && dependency.Position != AspectDependencyPosition.Any
                    && dependency.Condition.Match(left, right))
                {
                    if (result != AspectDependencyPosition.Any && result != dependency.Position)
                    {
                        StringBuilder sb = new StringBuilder( Environment.NewLine );
                        WriteElement( left, sb );
                        WriteElement( right, sb );

                        PostSharp.CoreMessageSource.Instance.Write(
                          targetElement,
                          SeverityType.Error,
                          "PS0115",
                          targetElement,
                          left.GetDisplayName(),
                          right.GetDisplayName());

                        PostSharp.CoreMessageSource.Instance.Write( targetElement, SeverityType.Debug, "PS0124", sb );

                        
                        return false;
                    }

                    result = dependency.Position;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares two dependency objects.
        /// </summary>
        /// <param name="targetElement">The element <paramref name="left"/> and <paramref name="right"/> apply to.</param>
        /// <param name="left">Element to compare.</param>
        /// <param name="right">Element to compare.</param>
        /// <param name="result"><see cref="AspectDependencyPosition.Before"/> 
        /// if <paramref name="left"/> must precede <paramref name="right"/>, 
        /// <see cref="AspectDependencyPosition.After"/> if <paramref name="right"/> must
        /// precede <paramref name="left"/>, or <see cref="AspectDependencyPosition.Any"/> if the order
        /// of both elements in indifferent.</param>
        /// <returns>True if the comparison succeeded, false if there
        /// are conflicting constraints on the two objects.</returns>
        public static bool Compare( MetadataDeclaration targetElement, IAspectDependencyObject left, IAspectDependencyObject right, out AspectDependencyPosition result )
        {
          result = AspectDependencyPosition.Any;

            if (!CompareSide(targetElement, right, left, ref result))
                return false;


            result = (AspectDependencyPosition) ( -(int) result );

            if (!CompareSide(targetElement, left, right, ref result))
                return false;

            return true;
        }


        /// <summary>
        /// Gets a value indicating whether two objects can be safely permuted.
        /// </summary>
        /// <param name="left">First object.</param>
        /// <param name="right">Second object.</param>
        /// <returns><b>True</b> if <paramref name="left"/> and <paramref name="right"/> can be safely permuted,
        /// <b>false</b> otherwise.</returns>
        public static bool Commute( IAspectDependencyObject left, IAspectDependencyObject right )
        {
            if ( left.Dependencies != null )
            {
                foreach ( AspectDependency dependency in left.Dependencies )
                {
                    if (dependency.Action == AspectDependencyAction.Commute 
                        && dependency.Condition.Match(left, right) )
                    {
                        return true;
                    }
                }
            }

            return false;

        }

        #endregion
    }
}
