using System;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
	public struct ActivityNode
	{
		public ActivityAddress Node { get;  }
		public ActivityAddress ParentNode { get;  }
		public int Index { get;  }
		public int Depth { get;  }
		public int ChildrenCount { get; }

		public ActivityNode( ActivityAddress node, ActivityAddress parentNode, int index, int depth, int childrenCount )
		{
			this.Node = node;
			this.ParentNode = parentNode;
			this.Index = index;
			this.Depth = depth;
			this.ChildrenCount = childrenCount;
		}

	}
}
