/*
 * Generic trie that files each item under a path of keys, one key per level, each computed by a
 * selector. Insert follows or creates a child for each non-null key and stores the item at the
 * deepest node it reaches. ForEachNode visits the descendants depth-first.
 */
using System;
using System.Collections.Generic;

internal class TrieNode<T>
{
    private object key;
    /// <summary>
    /// Children are keyed by the selector output at this node's depth, compared with the keys'
    /// default equality.
    /// </summary>
    private System.Collections.Generic.Dictionary<object, TrieNode<T>> children;
    private System.Collections.Generic.List<T> items;
    public TrieNode(object key)
    {
        this.key = key;
        this.children = new System.Collections.Generic.Dictionary<object, TrieNode<T>>();
        this.items = new System.Collections.Generic.List<T>();
    }

    public object GetKey()
    {
        return this.key;
    }

    public System.Collections.Generic.Dictionary<object, TrieNode<T>> GetChildren()
    {
        return this.children;
    }

    public System.Collections.Generic.List<T> GetItems()
    {
        return this.items;
    }

    /// <summary>
    /// Calls the action on every node below this one, each parent before its children, but never on
    /// this node itself.
    /// </summary>
    public void ForEachNode(System.Action<TrieNode<T>> action)
    {
        if (this.GetChildren() != null)
        {
            foreach (System.Collections.Generic.KeyValuePair<object, TrieNode<T>> pair in this.GetChildren())
            {
                action(pair.Value);
                pair.Value.ForEachNode(action);
            }
        }
    }

    public void Insert(T item, int level, System.Func<T, object>[] keySelectors)
    {
        // The item stays at the current node once all selectors have been applied, or as soon as
        // one returns null. With selectors [a, b, c], where a gives "x" and b gives null, the item
        // is stored in child "x" and c is never called.
        if (level < keySelectors.Length)
        {
            if (this.GetChildren() == null)
            {
                this.children = new System.Collections.Generic.Dictionary<object, TrieNode<T>>();
            }

            object childKey = keySelectors[level](item);
            if (childKey != null)
            {
                TrieNode<T> child;
                if (!this.GetChildren().TryGetValue(childKey, out child))
                {
                    child = new TrieNode<T>(childKey);
                    this.GetChildren().Add(childKey, child);
                }

                child.Insert(item, level + 1, keySelectors);
                return;
            }
        }

        this.GetItems().Add(item);
    }
}
