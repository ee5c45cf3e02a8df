/*
 * Builds a WPF TreeView in code over an RSWhoTree for one host and forwards the public calls and
 * events to that tree. The tree is created, and the host browsed, in the constructor before any
 * view exists. Two-way bindings carry expand, select and check from the view into the nodes, whose
 * setters browse and notify the tree. UninitRSWhoWorkSpace closes the tree, which drops the
 * handlers added through this control.
 */
using RSWhoControl.Common;
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace RSWhoControl
{
    /// <summary>
    /// The browse workspace: a TreeView bound to an RSWhoTree, built in code. Every call is handed
    /// on to the tree, which holds the rules.
    /// </summary>
    public class RSWhoWorkspace : UserControl
    {
        private RSWhoTree tree;
        private IntPtr winformHandle;

        public RSWhoWorkspace(string hostname)
        {
            tree = new RSWhoTree(hostname);

            // Each item shows a check box, collapsed while ShowCheckBox is false, beside the
            // node's Text; CheckBox.IsChecked binds two-way by default, so a click sets the node.
            FrameworkElementFactory checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetBinding(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
            checkBox.SetBinding(UIElement.VisibilityProperty, new Binding("ShowCheckBox") { Converter = new BooleanToVisibilityConverter() });
            FrameworkElementFactory text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Text"));
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.AppendChild(checkBox);
            panel.AppendChild(text);

            Style itemStyle = new Style(typeof(TreeViewItem));
            // Both bindings are two-way, so expanding in the view browses the grandchildren and
            // clicking an item selects it through the tree.
            itemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }));
            itemStyle.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay }));

            TreeView view = new TreeView();
            // Keyed by type, the style applies to every TreeViewItem in the view, nested ones too.
            view.Resources.Add(typeof(TreeViewItem), itemStyle);
            view.ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding("Children"), VisualTree = panel };
            // Nodes is the root's ObservableCollection, so the tree's Close, which clears it,
            // empties the view.
            view.ItemsSource = tree.Nodes;
            Content = view;
        }

        public event EventHandler<StringEventArgs> SelectedNodeChanged
        {
            // Handlers live on the tree, so the tree's Close drops them too.
            add { tree.SelectedNodeChanged += value; }
            remove { tree.SelectedNodeChanged -= value; }
        }

        public event EventHandler<StringListEventArgs> CheckedNodesChanged
        {
            add { tree.CheckedNodesChanged += value; }
            remove { tree.CheckedNodesChanged -= value; }
        }

        public bool CanMultipleSelected
        {
            get { return tree.CanMultipleSelected; }
            set { tree.CanMultipleSelected = value; }
        }

        public bool IsShowCipSecurityState
        {
            get { return tree.IsShowCipSecurityState; }
            set { tree.IsShowCipSecurityState = value; }
        }

        public void LaunchContext(string path)
        {
            tree.LaunchContext(path);
        }

        public string GetBrowseNodePath()
        {
            return tree.GetBrowseNodePath();
        }

        public string GetOnlineNameToSelection()
        {
            return tree.GetOnlineNameToSelection();
        }

        public string GetClassNameToSelection()
        {
            return tree.GetClassNameToSelection();
        }

        public bool GetDeviceProperty(string path, string propertyName, out string propertyValue)
        {
            return tree.GetDeviceProperty(path, propertyName, out propertyValue);
        }

        public bool GetDeviceEdsProperty(string path, string propertyName, out string propertyValue)
        {
            return tree.GetDeviceEdsProperty(path, propertyName, out propertyValue);
        }

        public bool GetSelectedNodesProperty(string propertyName, out string[] propertyArray)
        {
            return tree.GetSelectedNodesProperty(propertyName, out propertyArray);
        }

        public void SetRsWhoCulture(string culture)
        {
            // Language sets the culture WPF uses for this element's formatting; the UI culture
            // changes only for the calling thread.
            Language = XmlLanguage.GetLanguage(culture);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
        }

        public void SetParentPosition(int width, int height)
        {
            // The values are taken as WPF device-independent units.
            Width = width;
            Height = height;
        }

        public void SetWinformHandle(IntPtr handle)
        {
            winformHandle = handle;
        }

        public void UninitRSWhoWorkSpace()
        {
            // Afterwards the view is empty and no events reach handlers, but queries still answer,
            // with empty results.
            tree.Close();
        }
    }
}
