using System.Collections.Generic;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Directed graph over the vertices <c>0</c> to <c>n-1</c>, as the aspect dependency resolver orders dependency
    /// objects: edges added one by one, from the object that comes later to the object it comes after, then a
    /// breadth-first search from each root that gives every vertex the number of vertices less its longest distance
    /// from the roots (1 or more; the resolver takes -1 for "no value yet") and its predecessor, and reports a cycle.
    /// Sorted by that value, a vertex comes before the vertices whose edges lead to it.
    /// </summary>
    public abstract class AbstractGraph
    {
        protected AbstractGraph( int vertexCount )
        {
            this.VertexCount = vertexCount;
        }

        /// <summary>
        /// Gets the number of vertices.
        /// </summary>
        public int VertexCount { get; }

        /// <summary>
        /// Creates a graph of <paramref name="vertexCount"/> vertices and no edge.
        /// </summary>
        public static AbstractGraph CreateGraph( int vertexCount )
        {
            return new AdjacencyListGraph( vertexCount );
        }

        /// <summary>
        /// Adds an edge from <paramref name="from"/> to <paramref name="to"/>.
        /// </summary>
        public abstract void AddEdge( int from, int to );

        /// <summary>
        /// Gets the vertices that the edges leaving <paramref name="vertex"/> go to.
        /// </summary>
        protected abstract IEnumerable<int> GetSuccessors( int vertex );

        /// <summary>
        /// Gets a vector of one value per vertex, every value <see cref="int.MaxValue"/> (not visited, no predecessor).
        /// </summary>
        public int[] GetInitialVector()
        {
            int[] vector = new int[this.VertexCount];

            for ( int i = 0; i < vector.Length; i++ )
            {
                vector[i] = int.MaxValue;
            }

            return vector;
        }

        /// <summary>
        /// Visits the vertices reachable from <paramref name="start"/>, lowering the distance of each to the number of
        /// vertices less the length of the longest path from the vertices visited so far, and setting its predecessor on
        /// that path.
        /// </summary>
        /// <param name="start">Vertex where the search starts (distance <see cref="VertexCount"/> unless an earlier search reached it).</param>
        /// <param name="distances">Distance of each vertex, 1 to <see cref="VertexCount"/> (<see cref="int.MaxValue"/>: not visited); kept across calls.</param>
        /// <param name="predecessors">Predecessor of each vertex (<see cref="int.MaxValue"/>: none).</param>
        /// <returns>-1 when the reachable vertices form no cycle, else a vertex of a cycle, whose predecessors lead
        /// around the cycle back to it.</returns>
        public int DoBreadthFirstSearch( int start, int[] distances, int[] predecessors )
        {
            if ( distances[start] == int.MaxValue )
            {
                distances[start] = this.VertexCount;
            }

            Queue<int> queue = new Queue<int>();
            queue.Enqueue( start );

            while ( queue.Count > 0 )
            {
                int vertex = queue.Dequeue();
                int distance = distances[vertex] - 1;

                foreach ( int successor in this.GetSuccessors( vertex ) )
                {
                    if ( distances[successor] != int.MaxValue && distances[successor] <= distance )
                    {
                        continue;
                    }

                    distances[successor] = distance;
                    predecessors[successor] = vertex;

                    if ( distance <= 0 )
                    {
                        // No path without a cycle is that long: walking back the predecessors as many steps as there
                        // are vertices ends on the cycle.
                        int onCycle = successor;
                        for ( int i = 0; i < this.VertexCount; i++ )
                        {
                            onCycle = predecessors[onCycle];
                        }

                        return onCycle;
                    }

                    queue.Enqueue( successor );
                }
            }

            return -1;
        }

        private sealed class AdjacencyListGraph : AbstractGraph
        {
            private readonly List<int>[] successors;

            public AdjacencyListGraph( int vertexCount ) : base( vertexCount )
            {
                this.successors = new List<int>[vertexCount];
            }

            public override void AddEdge( int from, int to )
            {
                List<int> list = this.successors[from];
                if ( list == null )
                {
                    list = this.successors[from] = new List<int>();
                }

                list.Add( to );
            }

            protected override IEnumerable<int> GetSuccessors( int vertex )
            {
                return (IEnumerable<int>) this.successors[vertex] ?? new int[0];
            }
        }
    }
}
