/*
 * Generic tree node that holds an item and an ordered list of child nodes. AddChild appends a new
 * node and returns it for further nesting, and lookups search only direct children, comparing
 * items with the default equality comparer.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuataTra.Common
{
    public class TreeNode<T>
    {
        public T Item { get; set; }

        public List<TreeNode<T>> Children { get; set; } = new List<TreeNode<T>>();

        public TreeNode(T item)
        {
            this.Item = item;
        }

        public TreeNode<T> AddChild(T item)
        {
            var node = new TreeNode<T>(item);
            this.Children.Add(node);
            return node;
        }

        /// <summary>
        /// Whether a direct child holds the item.
        /// </summary>
        public bool Contains(T item)
        {
            return this.GetNodeMatchingItem(item) != null;
        }

        public TreeNode<T> GetNodeMatchingItem(T item)
        {
            // With duplicate items the earliest-added child is returned; no match gives null.
            return this.Children.FirstOrDefault(c => EqualityComparer<T>.Default.Equals(c.Item, item));
        }
    }
}
