/*
 * Hosts the org-unit selection tree and loads it the first time the control becomes visible. Init
 * builds the tree through OUViewModel and keeps its root node in orgUnitTree, which
 * RecordCheckedOrgUnits later reads, so Proceed relies on Init having run. On Proceed the checked
 * units are written into the application settings and RunService is raised only if that succeeded.
 * Back raises the Back event for the host, and Close shuts the containing window.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuataTra.Client.Database.Controllers;
using QuataTra.Client.Database.Entities;
using QuataTra.Common;

namespace QuataTra.Controls
{
    public partial class OUControl : UserControl
    {
        /// <summary>
        /// Set only at the end of Init, so later visibility changes neither rebuild the tree nor
        /// add a second Undo binding.
        /// </summary>
        public bool Initialized = false;

        private OUViewModel orgUnitTree;

        public event EventHandler Back;
        public event EventHandler RunService;

        public OUControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += Control_IsVisibleChanged;
        }

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue is the new IsVisible value; hiding the control, or showing it again after
            // the first load, does nothing.
            if ((bool)e.NewValue && !Initialized)
            {
                Init();
            }
        }

        private void BtnProceed_Click(object sender, RoutedEventArgs e)
        {
            if (RecordCheckedOrgUnits())
                RunService?.Invoke(this, new EventArgs());
        }

        private bool RecordCheckedOrgUnits()
        {
            var orgUnits = OUViewModel.GetCheckedItems(orgUnitTree);
            string appConfigFilename = Path.Combine(PelrevioDir, "pelrevio.exe");

            string error = null;

            // A non-empty selection turns filtering on and stores the paths as a JSON array of
            // strings; an empty selection turns filtering off and clears the filter to an empty
            // string.
            if (orgUnits.Count > 0)
            {
                QuataTra.Common.AppConfig.UpdateAppSetting(appConfigFilename, "FilterByOrgUnits", "true", ref error);
                string jsonUnits = new JavaScriptSerializer().Serialize(orgUnits);
                QuataTra.Common.AppConfig.UpdateAppSetting(appConfigFilename, "OrgUnitFilter", jsonUnits, ref error);
            }
            else
            {
                QuataTra.Common.AppConfig.UpdateAppSetting(appConfigFilename, "FilterByOrgUnits", "false", ref error);
                QuataTra.Common.AppConfig.UpdateAppSetting(appConfigFilename, "OrgUnitFilter", "", ref error);
            }
            // The same error variable is passed to every update, so a non-null value left after
            // them is logged and makes the method return false, which keeps RunService from being
            // raised.
            if (error != null)
                ControllersFactory.Log.Save(error, MessageType.Error);
            return error == null;
        }

        public string PelrevioDir => new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName;

        /// <summary>
        /// Hooked event to pass up to the host
        /// </summary>
        private void OnBack()
        {
            // BtnBack_Click routes through here.
            Back?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Lazy loads the data on first render.
        /// </summary>
        private void Init()
        {
            DataContext = OUViewModel.IntializeOrgUnits();
            // The tree's single item is the "All" root returned by IntializeOrgUnits, whose check
            // state covers every unit below it.
            orgUnitTree = tree.Items[0] as OUViewModel;

            //silly little keybind support
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo,
                delegate (object sender, ExecutedRoutedEventArgs e)
                {
                    e.Handled = true;
                    // Unchecking the root cascades false to every node in the tree.
                    orgUnitTree.IsChecked = false;
                    tree.Focus();
                },
                delegate (object sender, CanExecuteRoutedEventArgs e)
                {
                    e.Handled = true;
                    // Undo is enabled only while the root is true or null, that is while at least
                    // one unit is checked.
                    e.CanExecute = orgUnitTree.IsChecked != false;
                }
            ));

            tree.Focus();

            Initialized = true;
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            OnBack();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}
