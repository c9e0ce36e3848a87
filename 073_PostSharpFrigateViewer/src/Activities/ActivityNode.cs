/*
 * Immutable value type that pairs an activity with its parent, its position index, its depth, and
 * its number of children, all fixed at construction.
 */
using System;
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Viewer.Activities
{
	public struct ActivityNode
	{
		public ActivityModel Node { get;  }
		public ActivityModel ParentNode { get;  }
		public int Index { get;  }
		public int Depth { get;  }
		public int ChildrenCount { get; }

		public ActivityNode( ActivityModel node, ActivityModel parentNode, int index, int depth, int childrenCount )
		{
			this.Node = node;
			this.ParentNode = parentNode;
			this.Index = index;
			this.Depth = depth;
			this.ChildrenCount = childrenCount;
		}

	}
}
