/*
 * Wraps one browsed node for WPF binding. It derives its path from its parent, browses its
 * children from the tree's connection only once, and reports each property change through
 * PropertyChanged. Selection and check changes are passed to the owning tree, which keeps the
 * single selected node and raises the outward events. Text and ShowCheckBox read the tree's
 * display flags on each get.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RSWhoControl
{
    /// <summary>
    /// One network, device, backplane or module as the server browses it. The workspace's TreeView
    /// binds to these members; the rules behind them live in RSWhoTree.
    /// </summary>
    public class RSWhoNode : INotifyPropertyChanged
    {
        private RSWhoTree tree;
        private bool loaded;
        private bool isExpanded;
        private bool isSelected;
        private bool isChecked;

        public RSWhoNode(RSWhoTree tree, RSWhoNode parent, string name)
        {
            this.tree = tree;
            Parent = parent;
            Name = name;
            // Top-level nodes sit under the root's empty path, so they get no leading separator:
            // root "" gives "Ethernet", then "Ethernet\Line1-PLC".
            Path = parent == null || parent.Path == "" ? name : parent.Path + "\\" + name;
            Children = new ObservableCollection<RSWhoNode>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public RSWhoNode Parent { get; private set; }

        public string Name { get; private set; }

        public string Path { get; private set; }

        public ObservableCollection<RSWhoNode> Children { get; private set; }

        public string Text
        {
            get
            {
                // The server is queried on every read; nothing is cached.
                string state = tree.IsShowCipSecurityState ? GetProperty("CipSecurityState") : null;
                return state == null ? Name : Name + " (" + state + ")";
            }
        }

        public bool ShowCheckBox
        {
            get { return tree.CanMultipleSelected; }
        }

        /// <summary>
        /// Expanding browses the children's children, so that each child shows whether it has any.
        /// </summary>
        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                // Loading each child here is cheap even on a repeat expand, because Load browses a
                // node once; collapsing unloads nothing.
                if (value)
                {
                    foreach (RSWhoNode child in Children)
                        child.Load();
                }
                isExpanded = value;
                Changed("IsExpanded");
            }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                // The guard stops the re-entry that happens when the tree clears the previous
                // selection from SelectionChanged.
                if (value == isSelected)
                    return;
                isSelected = value;
                tree.SelectionChanged(this);
                Changed("IsSelected");
            }
        }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // There is no equality check, so each set, even to the same value, raises the
                // tree's checked event with the full list.
                isChecked = value;
                Changed("IsChecked");
                tree.CheckedChanged();
            }
        }

        public void Load()
        {
            if (loaded)
                return;
            // The flag is set before browsing, so a node is browsed at most once.
            loaded = true;
            foreach (string name in tree.Connection.Browse(Path))
                Children.Add(new RSWhoNode(tree, this, name));
        }

        /// <summary>
        /// Null when the server reports no such property, or no such node.
        /// </summary>
        public string GetProperty(string name)
        {
            Dictionary<string, string> properties = tree.Connection.GetProperties(Path);
            string value;
            if (properties == null || !properties.TryGetValue(name, out value))
                return null;
            return value;
        }

        public void Changed(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
