/*
 * Checks RSWhoTree against a fixed sample network: selection by path, lazy browsing, property and
 * EDS lookups, checked-node reports, the CIP display flag and Close. xunit builds a new instance
 * for each test, so each test gets a fresh tree and empty logs. The constructor records each
 * selection event's path and each checked event's list, so tests can assert the exact sequence.
 */
using System.Collections.Generic;
using Xunit;

namespace RSWhoControl.Tests
{
    /// <summary>
    /// Runs the workspace's rules on the stand-in server's network (stubs/network.txt).
    /// </summary>
    public class RSWhoTreeTests
    {
        private const string Controller = @"Ethernet\Line1-PLC";
        private const string Module = @"Ethernet\Line1-PLC\Backplane\2";
        private RSWhoTree tree = new RSWhoTree("localhost");
        private List<string> selected = new List<string>();
        /// <summary>
        /// Holds one entry per CheckedNodesChanged, so index i is the list after check change
        /// number i+1.
        /// </summary>
        private List<List<string>> checkedLists = new List<List<string>>();

        public RSWhoTreeTests()
        {
            tree.SelectedNodeChanged += (sender, e) => selected.Add(e.Message);
            tree.CheckedNodesChanged += (sender, e) => checkedLists.Add(e.MessageList);
        }

        [Fact]
        public void LaunchContextExpandsToTheNodeSelectsItAndReportsIt()
        {
            tree.LaunchContext(Controller);
            tree.LaunchContext(Module);

            // There is one event per launch; selecting Module clears Controller, and the ancestors
            // of Module are expanded.
            Assert.Equal(new[] { Controller, Module }, selected);
            Assert.Equal(Module, tree.GetBrowseNodePath());
            Assert.True(tree.Find(@"Ethernet\Line1-PLC\Backplane").IsExpanded);
            Assert.True(tree.Find(Controller).IsExpanded);
            Assert.False(tree.Find(Controller).IsSelected);
        }

        [Fact]
        public void AnUnknownPathChangesNothing()
        {
            tree.LaunchContext(Controller);
            tree.LaunchContext(@"Ethernet\Line9-PLC");
            tree.LaunchContext(@"Ethernet\Line1-PLC\Nowhere");

            Assert.Equal(new[] { Controller }, selected);
            Assert.Equal(Controller, tree.GetBrowseNodePath());
            // Unknown paths raise nothing and keep the selection; Controller stays collapsed
            // because only ancestors are expanded.
            Assert.False(tree.Find(Controller).IsExpanded);
        }

        [Fact]
        public void ChildrenAreBrowsedWhenTheirParentIsExpanded()
        {
            RSWhoNode network = tree.Nodes[0];
            Assert.Equal(new[] { "Ethernet", "Serial" }, new[] { network.Name, tree.Nodes[1].Name });
            // The constructor expands only the root, so a network's children exist but their own
            // children are not yet browsed.
            Assert.Empty(network.Children[0].Children);

            network.IsExpanded = true;

            // Expanding the network loads each child's children.
            Assert.Equal("Backplane", network.Children[0].Children[0].Name);
        }

        [Fact]
        public void NothingSelectedGivesEmptyAnswers()
        {
            string[] values;
            Assert.Equal("", tree.GetBrowseNodePath());
            Assert.Equal("", tree.GetOnlineNameToSelection());
            Assert.Equal("", tree.GetClassNameToSelection());
            // Without multiple selection, the lone null Selected makes the call fail.
            Assert.False(tree.GetSelectedNodesProperty("OnlineName", out values));
            Assert.Null(values);
        }

        [Fact]
        public void TheSelectionGivesItsOnlineAndClassName()
        {
            tree.LaunchContext(Module);
            Assert.Equal("Line1 Input Card", tree.GetOnlineNameToSelection());
            Assert.Equal("Digital Input Module", tree.GetClassNameToSelection());

            tree.LaunchContext(@"Ethernet\Line1-PLC\Backplane");
            // Backplane has no OnlineName, which reads as "".
            Assert.Equal("", tree.GetOnlineNameToSelection());
        }

        [Fact]
        public void CheckedNodesAreReportedInTreeOrderWithTheirProperty()
        {
            string[] values;
            tree.CanMultipleSelected = true;
            Assert.True(tree.GetSelectedNodesProperty("OnlineName", out values));
            // With no checked node yet, the call succeeds with an empty array.
            Assert.Empty(values);

            tree.Find(Module).IsChecked = true;
            tree.Find(Controller).IsChecked = true;

            // Index 1 follows the second check; Controller comes first despite being checked last,
            // because the list is in tree order.
            Assert.Equal(new[] { Controller, Module }, checkedLists[1]);
            Assert.True(tree.GetSelectedNodesProperty("OnlineName", out values));
            Assert.Equal(new[] { "Line1-PLC", "Line1 Input Card" }, values);
            // Controller has a CipSecurityState but Module has none, so the whole call fails.
            Assert.False(tree.GetSelectedNodesProperty("CipSecurityState", out values));
            Assert.Null(values);

            tree.Find(Controller).IsChecked = false;
            Assert.Equal(new[] { Module }, checkedLists[2]);
        }

        [Fact]
        public void WithoutMultipleSelectionTheSelectedNodeCounts()
        {
            string[] values;
            tree.Find(Module).IsChecked = true;
            // The checked Module is ignored without multiple selection.
            tree.LaunchContext(Controller);

            Assert.True(tree.GetSelectedNodesProperty("OnlineName", out values));
            Assert.Equal(new[] { "Line1-PLC" }, values);
        }

        [Fact]
        public void DevicePropertyIsFalseAndNullForAnUnknownNodeOrProperty()
        {
            string value;
            Assert.True(tree.GetDeviceProperty(@"Serial\Conveyor-Drive", "ClassName", out value));
            Assert.Equal("AC Drive", value);
            Assert.False(tree.GetDeviceProperty(@"Serial\Conveyor-Drive", "Firmware", out value));
            Assert.Null(value);
            // Serial\Pump names no node.
            Assert.False(tree.GetDeviceProperty(@"Serial\Pump", "ClassName", out value));
            Assert.Null(value);
        }

        [Fact]
        public void EdsEntriesAreReadWithoutQuotesCommentsOrCase()
        {
            string value;
            // Lower-case "prodname" still matches the key.
            Assert.True(tree.GetDeviceEdsProperty(Controller, "prodname", out value));
            Assert.Equal("Line Controller", value);
            Assert.True(tree.GetDeviceEdsProperty(Controller, "VendName", out value));
            Assert.Equal("Example Automation", value);
            Assert.True(tree.GetDeviceEdsProperty(Controller, "Catalog", out value));
            Assert.Equal("EX-100", value);

            Assert.False(tree.GetDeviceEdsProperty(Controller, "Revision", out value));
            Assert.Null(value);
            // Packer-HMI yields no ProdName entry, so the call gives false and null.
            Assert.False(tree.GetDeviceEdsProperty(@"Ethernet\Packer-HMI", "ProdName", out value));
            Assert.Null(value);
        }

        [Fact]
        public void CipSecurityStateIsShownAfterTheNameAndHiddenAgain()
        {
            RSWhoNode controller = tree.Find(Controller);
            List<string> changed = new List<string>();
            controller.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            tree.IsShowCipSecurityState = true;
            Assert.Equal("Line1-PLC (Secured)", controller.Text);
            // A node without the property keeps its bare name.
            Assert.Equal("Packer-HMI", tree.Find(@"Ethernet\Packer-HMI").Text);

            tree.IsShowCipSecurityState = false;
            Assert.Equal("Line1-PLC", controller.Text);
            // There is one Text notification per toggle of the flag.
            Assert.Equal(new[] { "Text", "Text" }, changed);
        }

        [Fact]
        public void AfterCloseTheTreeIsEmptyAndRaisesNothing()
        {
            RSWhoNode controller = tree.Find(Controller);
            tree.Close();

            // The node held from before Close can still be set, but with the handlers dropped and
            // nothing loaded, it reports nothing.
            controller.IsChecked = true;
            tree.LaunchContext(Module);

            Assert.Empty(tree.Nodes);
            Assert.Empty(selected);
            Assert.Empty(checkedLists);
            Assert.Equal("", tree.GetBrowseNodePath());
        }
    }
}
