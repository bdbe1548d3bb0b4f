namespace System.Collections.Generic
{
    /// <summary>A node of a tree: its value, its parent and its child nodes.</summary>
    public class TreeNode<T>
    {
        public TreeNode(T value) => Value = value;

        public T Value { get; set; }
        public TreeNode<T> Parent { get; set; }
        public List<TreeNode<T>> Nodes { get; } = new List<TreeNode<T>>();

        public IEnumerable<TreeNode<T>> Siblings => Parent == null ? new TreeNode<T>[0] : (IEnumerable<TreeNode<T>>)Parent.Nodes.FindAll(n => n != this);

        private Predicate<object> _filter;

        /// <summary>Which of the child nodes a view of them shows.</summary>
        public Predicate<object> Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                ApplyFilter();
            }
        }

        private void ApplyFilter() => System.Windows.Data.CollectionViewSource.GetDefaultView(Nodes).Filter = _filter;

        /// <summary>The nodes above this one, nearest first, each found from the one before by parentOf.</summary>
        public IEnumerable<TreeNode<T>> GetAncestors(Func<TreeNode<T>, TreeNode<T>> parentOf)
        {
            for (var node = parentOf(this); node != null; node = parentOf(node))
                yield return node;
        }

        public bool IsAncestorOf(TreeNode<T> node) => node != null && node.GetAncestors(n => n.Parent).Contains(this);

        public TreeNode<T> Add(T value)
        {
            var node = new TreeNode<T>(value) { Parent = this };
            Nodes.Add(node);
            return node;
        }
    }
}
