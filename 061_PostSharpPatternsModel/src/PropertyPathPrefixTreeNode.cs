/*
 * Builds a prefix tree of property paths that records which paths were added and answers whether
 * any recorded path is a prefix of a given path. Each tree level is a record that holds its first
 * two child names inline and puts any further names in a dictionary, on the assumption that levels
 * have few children. The end of a recorded path is marked with a flag: the first and second slots
 * have their own flags in the parent record, and a dictionary child marks itself with
 * CurrentNodePresent in its own record. Both Add and ContainsPrefixOf walk one name per level,
 * starting at the given offset.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Model
{
    internal sealed class PropertyPathPrefixTreeNode
    {
        /// <summary>
        /// A field, not a property, so callers writing node.Data.x change the stored struct in
        /// place instead of a copy.
        /// </summary>
        public PropertyPathPrefixTreeNodeRecord Data;
    }

    internal struct PropertyPathPrefixTreeNodeRecord
    {
        /// <summary>
        /// Null until a name is assigned to the slot; a null slot is detected with
        /// ComponentEquals(slot, null).
        /// </summary>
        private string firstComponent;
        /// <summary>
        /// Child level for names after firstComponent; it can stay null when a path only ends at
        /// that name.
        /// </summary>
        private PropertyPathPrefixTreeNode firstNode;
        private string secondComponent;
        private PropertyPathPrefixTreeNode secondNode;
        /// <summary>
        /// Created only after both inline slots hold names.
        /// </summary>
        private Dictionary<string, PropertyPathPrefixTreeNode> rest;
        /// <summary>
        /// Holds the end-of-path markers for the inline slots, and CurrentNodePresent when this
        /// record is a dictionary child.
        /// </summary>
        private PropertyPathPrefixTreeFlags flags;

        /// <summary>
        /// True only when nothing is marked and no first name is assigned; the second slot is
        /// filled only after the first, so checking the first is enough.
        /// </summary>
        public bool IsEmpty => this.flags == 0 && this.firstComponent == null;

        /// <summary>
        /// Inserts path from offset onward and returns true only if that exact path was not already
        /// marked; for example, adding "A.B" to an empty tree sets first slot "A", creates its
        /// child, and there sets first slot "B" with FirstNodePresent.
        /// </summary>
        public bool Add( PropertyPath path, int offset )
        {
            // The number of components is supposed to be small. We use two static null comparisons plus one dictionary for unlimited size.

            var component = path[offset];

            // At the last name, only a marker is set; no child level is needed.
            if ( offset == path.Length - 1 )
            {
                if ( PropertyPath.ComponentEquals( this.firstComponent, component ) )
                {
                    var wasAbsent = ( this.flags & PropertyPathPrefixTreeFlags.FirstNodePresent ) == 0;
                    this.flags |= PropertyPathPrefixTreeFlags.FirstNodePresent;
                    // Returns false when the marker was already set, so adding a duplicate path
                    // reports no change.
                    return wasAbsent;
                }
                else if ( PropertyPath.ComponentEquals( this.firstComponent, null ) )
                {
                    this.firstComponent = component;
                    this.flags |= PropertyPathPrefixTreeFlags.FirstNodePresent;
                    return true;
                }
                else if ( PropertyPath.ComponentEquals( this.secondComponent, component ) )
                {
                    var wasAbsent = ( this.flags & PropertyPathPrefixTreeFlags.SecondNodePresent ) == 0;
                    this.flags |= PropertyPathPrefixTreeFlags.SecondNodePresent;
                    return wasAbsent;
                }
                else if ( PropertyPath.ComponentEquals( this.secondComponent, null ) )
                {
                    this.secondComponent = component;
                    this.flags |= PropertyPathPrefixTreeFlags.SecondNodePresent;
                    return true;
                }
                else if ( this.rest == null )
                {
                    // A new dictionary child carries its own end marker because the parent's flags
                    // cover only the two inline slots.
                    this.rest = new Dictionary<string, PropertyPathPrefixTreeNode>( StringReferenceEqualityComparer.Instance );
                    this.rest[component] = new PropertyPathPrefixTreeNode();
                    this.rest[component].Data.flags |= PropertyPathPrefixTreeFlags.CurrentNodePresent;
                    return true;
                }
                else
                {
                    if ( this.rest.TryGetValue( component, out var node ) )
                    {
                        var wasAbsent = ( node.Data.flags & PropertyPathPrefixTreeFlags.CurrentNodePresent ) == 0;
                        node.Data.flags |= PropertyPathPrefixTreeFlags.CurrentNodePresent;
                        return wasAbsent;
                    }
                    else
                    {
                        node = new PropertyPathPrefixTreeNode();
                        node.Data.flags = PropertyPathPrefixTreeFlags.CurrentNodePresent;
                        this.rest.Add( component, node );
                        return true;
                    }
                }
            }
            else
            {
                // At an inner name, descend into the matching slot's child, creating the slot or
                // child on first use.
                if ( PropertyPath.ComponentEquals( this.firstComponent, component ) )
                {
                    if ( this.firstNode == null )
                    {
                        this.firstNode = new PropertyPathPrefixTreeNode();
                    }

                    // The child can still be null here if an earlier, shorter path only set the
                    // end marker for this name.
                    return this.firstNode.Data.Add( path, offset + 1 );
                }
                else if ( PropertyPath.ComponentEquals( this.firstComponent, null ) )
                {
                    this.firstComponent = component;
                    this.firstNode = new PropertyPathPrefixTreeNode();

                    return this.firstNode.Data.Add( path, offset + 1 );
                }
                else if ( PropertyPath.ComponentEquals( this.secondComponent, path[offset] ) )
                {
                    if ( this.secondNode == null )
                    {
                        this.secondNode = new PropertyPathPrefixTreeNode();
                    }

                    return this.secondNode.Data.Add( path, offset + 1 );
                }
                else if ( PropertyPath.ComponentEquals( this.secondComponent, null ) )
                {
                    this.secondComponent = component;
                    this.secondNode = new PropertyPathPrefixTreeNode();

                    return this.secondNode.Data.Add( path, offset + 1 );
                }
                else if ( this.rest == null )
                {
                    this.rest = new Dictionary<string, PropertyPathPrefixTreeNode>();

                    var newNode = new PropertyPathPrefixTreeNode();
                    this.rest[component] = newNode;
                    return newNode.Data.Add( path, offset + 1 );
                }
                else
                {
                    if ( this.rest.TryGetValue( path[offset], out var node ) )
                    {
                        return node.Data.Add( path, offset + 1 );
                    }
                    else
                    {
                        var newNode = new PropertyPathPrefixTreeNode();
                        this.rest.Add( path[offset], newNode );
                        return newNode.Data.Add( path, offset + 1 );
                    }
                }
            }
        }

        /// <summary>
        /// True when some recorded path equals path or is a prefix of it, starting at offset; for
        /// example, after adding "A.B", both "A.B" and "A.B.C" return true while "A" returns false.
        /// </summary>
        public bool ContainsPrefixOf( PropertyPath path, int offset )
        {
            var component = path[offset];

            if ( offset == path.Length - 1 )
            {
                if ( PropertyPath.ComponentEquals( this.firstComponent, component ) )
                {
                    return ( this.flags & PropertyPathPrefixTreeFlags.FirstNodePresent ) != 0;
                }
                else if ( PropertyPath.ComponentEquals( this.secondComponent, component ) )
                {
                    return ( this.flags & PropertyPathPrefixTreeFlags.SecondNodePresent ) != 0;
                }
                else if ( this.rest == null )
                {
                    return false;
                }
                else
                {
                    return this.rest.TryGetValue( component, out var node ) && ( node.Data.flags & PropertyPathPrefixTreeFlags.CurrentNodePresent ) != 0;
                }
            }
            else
            {
                if ( PropertyPath.ComponentEquals( this.firstComponent, component ) )
                {
                    // The marker check must come before descending: a slot whose name only ends
                    // paths may have no child, and a shorter recorded path already answers true.
                    if ( ( this.flags & PropertyPathPrefixTreeFlags.FirstNodePresent ) != 0 )
                    {
                        return true;
                    }

                    return this.firstNode.Data.ContainsPrefixOf( path, offset + 1 );
                }
                else if ( PropertyPath.ComponentEquals( this.secondComponent, component ) )
                {
                    if ( ( this.flags & PropertyPathPrefixTreeFlags.SecondNodePresent ) != 0 )
                    {
                        return true;
                    }

                    return this.secondNode.Data.ContainsPrefixOf( path, offset + 1 );
                }
                else if ( this.rest == null )
                {
                    return false;
                }
                else if ( this.rest.TryGetValue( component, out var node ) )
                {
                    if ( ( node.Data.flags & PropertyPathPrefixTreeFlags.CurrentNodePresent ) != 0 )
                    {
                        return true;
                    }

                    return node.Data.ContainsPrefixOf( path, offset + 1 );
                }

                // The name is in neither slot nor the dictionary, so no recorded path continues
                // this way.
                return false;
            }
        }
    }
}
