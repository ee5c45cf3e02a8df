/*
 * Holds the browse tree for one host: a nameless root whose children are the top-level networks,
 * loaded lazily from the server connection. Nodes call back into SelectionChanged and
 * CheckedChanged, which keep one selected node and raise the outward events with paths. Queries
 * either walk the loaded nodes or use Find, which browses down a path on demand. Close drops the
 * handlers, closes the connection and clears the root, after which lookups find nothing.
 */
using CommServer;
using RSWhoControl.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace RSWhoControl
{
    /// <summary>
    /// The rules of the workspace, kept free of WPF types: what the server on a host can browse,
    /// the selected node and the checked ones.
    /// </summary>
    public class RSWhoTree
    {
        private RSWhoNode root;
        private bool canMultipleSelected;
        private bool isShowCipSecurityState;

        /// <summary>
        /// The root counts as expanded, so the networks show whether they hold devices.
        /// </summary>
        public RSWhoTree(string hostname)
        {
            Connection = new CommServerConnection(hostname);
            root = new RSWhoNode(this, null, "");
            root.Load();
            // Expanding the root loads each network's children, but nothing deeper.
            root.IsExpanded = true;
        }

        public event EventHandler<StringEventArgs> SelectedNodeChanged;

        public event EventHandler<StringListEventArgs> CheckedNodesChanged;

        public CommServerConnection Connection { get; private set; }

        public ObservableCollection<RSWhoNode> Nodes
        {
            get { return root.Children; }
        }

        public RSWhoNode Selected { get; private set; }

        public bool CanMultipleSelected
        {
            get { return canMultipleSelected; }
            set
            {
                canMultipleSelected = value;
                // Only loaded nodes are notified; nodes browsed later read the new value when
                // first bound.
                ChangedOnLoadedNodes("ShowCheckBox");
            }
        }

        public bool IsShowCipSecurityState
        {
            get { return isShowCipSecurityState; }
            set
            {
                isShowCipSecurityState = value;
                ChangedOnLoadedNodes("Text");
            }
        }

        /// <summary>
        /// Browses down to path as needed; null when it names no node.
        /// </summary>
        public RSWhoNode Find(string path)
        {
            RSWhoNode node = root;
            // Example: "Ethernet\Line1-PLC" loads the root and picks Ethernet, then loads Ethernet
            // and picks Line1-PLC. Names compare case-sensitively, the first matching child wins,
            // and nodes on the way are loaded but not expanded.
            foreach (string name in path.Split('\\'))
            {
                node.Load();
                node = node.Children.FirstOrDefault(child => child.Name == name);
                if (node == null)
                    return null;
            }
            return node;
        }

        public void LaunchContext(string path)
        {
            RSWhoNode node = Find(path);
            if (node == null)
                return;
            // Every ancestor up to the root is expanded, which loads its children's children; the
            // target itself stays collapsed.
            for (RSWhoNode parent = node.Parent; parent != null; parent = parent.Parent)
                parent.IsExpanded = true;
            // If the node is already selected, the IsSelected guard means no event is raised.
            node.IsSelected = true;
        }

        public string GetBrowseNodePath()
        {
            return Selected == null ? "" : Selected.Path;
        }

        public string GetOnlineNameToSelection()
        {
            return SelectedProperty("OnlineName");
        }

        public string GetClassNameToSelection()
        {
            return SelectedProperty("ClassName");
        }

        public bool GetDeviceProperty(string path, string propertyName, out string propertyValue)
        {
            RSWhoNode node = Find(path);
            propertyValue = node == null ? null : node.GetProperty(propertyName);
            return propertyValue != null;
        }

        public bool GetDeviceEdsProperty(string path, string propertyName, out string propertyValue)
        {
            // Find only checks that the node exists; the EDS text comes from the connection by
            // path.
            string eds = Find(path) == null ? null : Connection.GetEdsText(path);
            propertyValue = eds == null ? null : ReadEdsEntry(eds, propertyName);
            return propertyValue != null;
        }

        /// <summary>
        /// With CanMultipleSelected the checked nodes count, otherwise the selected one.
        /// </summary>
        public bool GetSelectedNodesProperty(string propertyName, out string[] propertyArray)
        {
            propertyArray = null;
            // Without multiple selection and with nothing selected, the list holds null and the
            // call returns false; with multiple selection and nothing checked, it returns true
            // with an empty array.
            List<RSWhoNode> nodes = CanMultipleSelected ? CheckedNodes() : new List<RSWhoNode> { Selected };
            string[] values = new string[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                values[i] = nodes[i] == null ? null : nodes[i].GetProperty(propertyName);
                // One node lacking the property fails the whole call, and the out array stays null
                // rather than partly filled.
                if (values[i] == null)
                    return false;
            }
            propertyArray = values;
            return true;
        }

        /// <summary>
        /// Handlers are dropped first, so emptying the tree raises nothing.
        /// </summary>
        public void Close()
        {
            SelectedNodeChanged = null;
            CheckedNodesChanged = null;
            Connection.Close();
            Selected = null;
            // Clearing empties the bound view; the root stays marked loaded, so Find then finds
            // nothing instead of browsing again.
            root.Children.Clear();
        }

        public void SelectionChanged(RSWhoNode node)
        {
            if (!node.IsSelected)
            {
                if (Selected == node)
                    Selected = null;
                return;
            }
            RSWhoNode previous = Selected;
            // Selected is set before the previous node is cleared, so the re-entrant call for that
            // node sees a different Selected and leaves it.
            Selected = node;
            if (previous != null)
                previous.IsSelected = false;
            // Only a new selection raises the event; deselecting raises nothing.
            if (SelectedNodeChanged != null)
                SelectedNodeChanged(this, new StringEventArgs(node.Path));
        }

        public void CheckedChanged()
        {
            List<string> paths = new List<string>();
            foreach (RSWhoNode node in CheckedNodes())
                paths.Add(node.Path);
            // Raised with the whole checked list, even when empty, whatever CanMultipleSelected
            // is.
            if (CheckedNodesChanged != null)
                CheckedNodesChanged(this, new StringListEventArgs(paths));
        }

        private void ChangedOnLoadedNodes(string property)
        {
            foreach (RSWhoNode node in LoadedNodes(root))
                node.Changed(property);
        }

        private List<RSWhoNode> CheckedNodes()
        {
            // Only loaded nodes count, and a checked node stays counted after its parent
            // collapses.
            List<RSWhoNode> nodes = LoadedNodes(root);
            nodes.RemoveAll(node => !node.IsChecked);
            return nodes;
        }

        /// <summary>
        /// Every node browsed so far, in tree order.
        /// </summary>
        private List<RSWhoNode> LoadedNodes(RSWhoNode parent)
        {
            // Depth-first, each node before its children, with the given parent excluded.
            List<RSWhoNode> nodes = new List<RSWhoNode>();
            foreach (RSWhoNode child in parent.Children)
            {
                nodes.Add(child);
                nodes.AddRange(LoadedNodes(child));
            }
            return nodes;
        }

        private string SelectedProperty(string name)
        {
            string value = Selected == null ? null : Selected.GetProperty(name);
            return value == null ? "" : value;
        }

        /// <summary>
        /// An EDS file is text of [Section] headers and "Key = value;" entries that may span lines;
        /// '$' starts a comment. Keys match whatever their case; a quoted value loses its quotes.
        /// </summary>
        private static string ReadEdsEntry(string eds, string key)
        {
            // The first pass drops each line's '$' comment and trims it; a header becomes ";" to
            // end any open entry, and other lines are joined with a space. Example: "[Device]",
            // "Catalog =", " \"EX-100\"; $ part" becomes "; Catalog = \"EX-100\";".
            StringBuilder code = new StringBuilder();
            foreach (string line in eds.Split('\n'))
            {
                int comment = line.IndexOf('$');
                string text = (comment < 0 ? line : line.Substring(0, comment)).Trim();
                code.Append(text.StartsWith("[") ? ";" : " " + text);
            }
            // Entries split at ';', and the first entry whose text before '=' matches the key,
            // ignoring case, wins in any section. From the example, " Catalog = \"EX-100\""
            // matches "catalog" and yields EX-100 once spaces and all leading and trailing quotes
            // are trimmed.
            foreach (string entry in code.ToString().Split(';'))
            {
                int equals = entry.IndexOf('=');
                if (equals > 0 && String.Equals(entry.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return entry.Substring(equals + 1).Trim().Trim('"');
            }
            return null;
        }
    }
}
