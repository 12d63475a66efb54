/*
 * Builds the OU tree from the prepared directory under a root named All and drives IsChecked as a
 * three-state value. Setting true or false pushes the value down to the children; a parent turns
 * null when its children differ; setting null leaves the children as they are. GetCheckedItems
 * lists only fully checked OUs, as backslash paths with children before their parent. The grid
 * tests fill a DataTable row from an entity and check how dates, enums and unset properties
 * appear.
 */
using System;
using System.Linq;
using QuataTra.Client.Database.Entities;
using QuataTra.Controls;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// The non-WPF logic under the configuration screens: the OU selection tree (OUControl) and the
    /// entity grid rows (EntityDataGrid).
    /// </summary>
    public class ControlsTests
    {
        /// <summary>
        /// The EntityVisual attribute on When is what makes the grid row fill the When column.
        /// </summary>
        private class DatedEntity : Entity
        {
            [EntityVisual("When", true, 1)]
            public DateTime When { get; set; }
        }

        private static OUViewModel Node(OUViewModel parent, string name)
        {
            // Single throws if no child, or more than one, has that name.
            return parent.Children.Single(c => c.Name == name);
        }

        [Fact]
        public void OrgUnitTreeStartsWithEveryOUChecked()
        {
            TestHost.Prepare();
            var root = OUViewModel.IntializeOrgUnits().Single();

            Assert.Equal("All", root.Name);
            Assert.True(root.IsChecked);
            // Sales and IT come before their parent Staff in the list.
            Assert.Equal(new[] { "Domain Controllers", @"Staff\Sales", @"Staff\IT", "Staff", "Service Accounts" }, OUViewModel.GetCheckedItems(root));
        }

        [Fact]
        public void UncheckingCascadesAndPartialNodesAreLeftOut()
        {
            TestHost.Prepare();
            var root = OUViewModel.IntializeOrgUnits().Single();
            var staff = Node(root, "Staff");

            staff.IsChecked = false;
            Node(staff, "IT").IsChecked = true;
            Node(root, "Domain Controllers").IsChecked = false;
            // Staff is only partly checked, so it is left out and only its IT child appears.
            Assert.Equal(new[] { @"Staff\IT", "Service Accounts" }, OUViewModel.GetCheckedItems(root));

            staff.IsChecked = null;
            // Setting Staff to null does not touch its children, so Sales stays unchecked.
            Assert.False(Node(staff, "Sales").IsChecked);
            Assert.Equal(new[] { @"Staff\IT", "Service Accounts" }, OUViewModel.GetCheckedItems(root));

            root.IsChecked = false;
            Assert.Empty(OUViewModel.GetCheckedItems(root));
        }

        [Fact]
        public void AParentFollowsItsChildren()
        {
            TestHost.Prepare();
            var root = OUViewModel.IntializeOrgUnits().Single();
            var staff = Node(root, "Staff");

            Node(staff, "Sales").IsChecked = false;
            // Unchecking one child makes both Staff and the root indeterminate (null).
            Assert.Equal(new bool?[] { null, null }, new[] { staff.IsChecked, root.IsChecked });
            Assert.Equal(new[] { "Domain Controllers", @"Staff\IT", "Service Accounts" }, OUViewModel.GetCheckedItems(root));

            Node(staff, "Sales").IsChecked = true;
            // Checking Sales again restores true all the way up to the root.
            Assert.Equal(new bool?[] { true, true }, new[] { staff.IsChecked, root.IsChecked });
        }

        [Fact]
        public void GridRowShowsDatesWithoutMidnightTime()
        {
            var table = new EntityDataTable();
            table.Columns.Add("When");
            var row = (EntityDataRow)table.NewRow();

            row.Entity = new DatedEntity { When = new DateTime(2020, 3, 5) };
            // A midnight value shows only the date, as day.month.year; a value with a time also
            // shows hours, minutes and seconds.
            Assert.Equal("05.03.2020", row["When"]);

            row.InitEntity(new DatedEntity { When = new DateTime(2020, 3, 5, 14, 30, 15) });
            Assert.Equal("05.03.2020 14:30:15", row["When"]);
        }

        [Fact]
        public void GridRowCopiesOnlyVisibleSetProperties()
        {
            var table = new EntityDataTable();
            table.Columns.Add("Short Text");
            table.Columns.Add("Text");
            table.Columns.Add("Type");
            var log = new LogEntity { Text = "Saved", Type = MessageType.Error };
            var row = (EntityDataRow)table.NewRow();

            row.Entity = log;

            Assert.Same(log, row.Entity);
            // Short Text stays DBNull because the entity gives it no value; the enum Type is shown
            // by its name.
            Assert.Equal(new object[] { DBNull.Value, "Saved", "Error" }, row.ItemArray);
        }
    }
}
