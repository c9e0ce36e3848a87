using System;

namespace PostSharp.Patterns.Utilities
{
    /// <summary>
    /// Counts, per thread, how deeply each object has been entered, matching objects by reference.
    /// </summary>
    static class ReentranceChecker
    {
        private struct Node
        {
            public object Object;
            private int depth;
            
            public void Initialize(object obj)
            {
                this.Object = obj;
                this.depth = 1;
            }

            // Returns the incremented depth if the node holds the object, -1 if the node is free, -2 otherwise.
            public int IncrementConditional(object obj)
            {
                if (this.Object == obj)
                {
                    // The same thread entering again only raises the depth.
                    return ++this.depth;
                }
                
                // Free slots hold null; a slot becomes free again when its depth returns to 0.
                if (this.Object == null)
                {
                    return -1;
                }

                return -2;
            }

            // Returns -1 if the node does not hold the object, otherwise the new depth, clearing the node when it reaches zero.
            public int DecrementConditional(object obj)
            {
                if (this.Object == obj)
                {
                    int decremented = --this.depth;
                    if (decremented == 0)
                    {
                        this.Object = null;
                    }
                    
                    return decremented;
                }
                
                return -1;
            }
        }
        
        [ThreadStatic]
        private static Node[] nodes;
        
        /// <summary>
        /// Always returns true; it records the entry and never refuses one.
        /// </summary>
        public static bool OnEnter(object obj)
        {
            var n = ReentranceChecker.nodes;
            if (n == null)
            {
                n = new Node[8];
                ReentranceChecker.nodes = n;
            }

            int available = -1;
            
            // The whole array is scanned, because after slots are freed the object can sit past
            // the first free slot.
            for (int i = 0; i < n.Length; i++)
            {
                int result = n[i].IncrementConditional(obj);
                if (result == -1)
                {
                    // Remember the first available node.
                    if (available < 0)
                    {
                        available = i;
                    }
                }
                else if (result >= 0)
                {
                    return true;
                }
                
            }

            // All slots busy: the array doubles, e.g. 8 to 16, and the object takes the first new
            // slot.
            if (available < 0)
            {
                available = n.Length;
                Array.Resize(ref n, n.Length * 2);
                ReentranceChecker.nodes = n;
            }
            
            n[available].Initialize(obj);

            return true;
        }

        /// <summary>
        /// Registers that the current thread has exited the section related to the specified object, and returns a value
        /// indicating whether it was the outermost entry of the current thread.
        /// </summary>
        /// <param name="obj">An object on which <see cref="OnEnter"/> has been called.</param>
        /// <returns><c>true</c> if the current thread has no more pending entries for the object.</returns>
        public static bool OnExit(object obj)
        {
            // Check nodes.
            var n = ReentranceChecker.nodes;
            if (n != null)
            {
                for (int i = 0; i < n.Length; i++)
                {
                    int result = n[i].DecrementConditional(obj);
                    // 0 means this exit balanced the first entry; a positive depth means outer
                    // entries remain.
                    if (result == 0)
                    {
                        return true;
                    }
                    
                    if (result > 0)
                    {
                        return false;
                    }
                }
            }

            // Reached when no slot holds the object on this thread.
            throw new InvalidOperationException("The object has not been entered.");
        }
    }
}
