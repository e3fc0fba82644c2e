/*
 * Tree node with a parent link, an id and child nodes; its display name is the explicit name, or
 * the id wrapped in the prefix and suffix messages when no name is set.
 */
using System.Collections.Generic;
using Framework;

namespace ApfsFormat
{
	public class TreeNode
	{
        public string GetDisplayName()
        {
            return this.ExplicitName ?? Messages.NamePrefix() + this.Id.ToString() + Messages.NameSuffix();
        }
        public readonly List<TreeNode> Children = new List<TreeNode>();
        public long Id;
        public string ExplicitName;
        public TreeNode Parent;
	}
}
