/*
 * Builds the organizational-unit tree from AuthenticationServices under an added "All" root and
 * keeps a tri-state check on each node. Checking or unchecking a node pushes that state down to
 * all its descendants, and each ancestor then recomputes its own state from its children, becoming
 * null when they differ. Parent links are set only by Initialize, after the tree is built.
 * GetCheckedItems walks the finished tree and returns the backslash-joined paths of the checked
 * units.
 */
using QuataTra.Common;
using System.Collections.Generic;
using System.ComponentModel;

namespace QuataTra.Controls
{
    /// <summary>
    /// One OU in the selection tree, with a tri-state check (true, false, null) that cascades from
    /// a node down to its descendants, and that its parents follow.
    /// </summary>
    public class OUViewModel : INotifyPropertyChanged
    {
        private OUViewModel _parent;

        public static bool IsInitializing = false;

        //static work

        public static List<OUViewModel> IntializeOrgUnits()
        {
            if (IsInitializing)
            {
                return null;
            }
            // Root node "All" holds every organizational unit.
            var viewModel = new OUViewModel("All") { IsInitiallySelected = true };

            //get all ous
            var organizationalUnits = AuthenticationServices.GetAllOrganizationUnits();

            if (organizationalUnits.Children.Count > 0)
            {
                foreach (var ou in organizationalUnits.Children)
                {
                    PopulateChildren(viewModel, ou, true);
                }
            }

            // Checking the root before Initialize cascades true to every node while no _parent
            // links exist yet, so no parent recomputation runs; Initialize then links each child
            // to its parent recursively.
            viewModel.IsChecked = true;
            viewModel.Initialize();

            return new List<OUViewModel>() { viewModel };
        }

        private static void PopulateChildren(OUViewModel rootModel, TreeNode<string> node, bool isRoot)
        {
            OUViewModel nextNode = rootModel;

            // Top-level OUs arrive with isRoot true and get a new node under "All"; the recursive
            // calls pass the node already created for n, so no node is made twice.
            if (isRoot)
            {
                nextNode = new OUViewModel(node.Item);
                rootModel.Children.Add(nextNode);
            }

            foreach (var n in node.Children)
            {
                var ouModel = new OUViewModel(n.Item);
                nextNode.Children.Add(ouModel);
                PopulateChildren(ouModel, n, false);
            }
        }

        public static List<string> GetCheckedItems(OUViewModel rootNode)
        {
            List<string> checkedOUs = new List<string>();
            ProcessForChecked(rootNode, checkedOUs);
            return checkedOUs;
        }

        /// <summary>
        /// Collects the full paths of all checked OUs below the root
        /// </summary>
        /// <param name="currentNode"></param>
        /// <param name="checkedOUs"></param>
        private static void ProcessForChecked(OUViewModel currentNode, List<string> checkedOUs)
        {
            // Children are visited before their parent, so a checked parent's path is added after
            // the paths of its children.
            foreach (var child in currentNode.Children)
            {
                ProcessForChecked(child, checkedOUs);
            }

            // Only nodes that are exactly true count, so a partly checked (null) node is left out,
            // and the root is skipped because it has no parent. A checked parent and each of its
            // checked children are all listed.
            if (currentNode.IsChecked.GetValueOrDefault(false) && currentNode._parent != null)
            {
                string path = null;
                SetFullParentPath(currentNode, ref path);
                checkedOUs.Add(path);
            }
        }

        /// <summary>
        /// builds the Organization Unit path without the root, like: "Documents\\To Be Scanned\\Accounting"
        /// </summary>
        /// <param name="currentNode"></param>
        /// <param name="path"></param>
        private static void SetFullParentPath(OUViewModel currentNode, ref string path)
        {
            // Example: for Accounting under To Be Scanned under Documents under All, the first
            // call sets "Accounting", the next two prepend to give "Documents\To Be
            // Scanned\Accounting", and the All root adds nothing.
            if (string.IsNullOrEmpty(path))
            {
                path = currentNode.Name;
            }
            else if (currentNode.Name != "All")
            {
                path = currentNode.Name + @"\" + path;
            }

            if (currentNode._parent != null)
            {
                SetFullParentPath(currentNode._parent, ref path);
            }
        }

        #region ViewModel

        private bool? _isChecked = false;

        private OUViewModel(string name)
        {
            Name = name;
            Children = new List<OUViewModel>();
        }

        private void Initialize()
        {
            foreach (OUViewModel child in Children)
            {
                child._parent = this;
                child.Initialize();
            }
        }

        public List<OUViewModel> Children { get; private set; }

        public bool IsInitiallySelected { get; private set; }

        public string Name { get; private set; }

        #region IsChecked

        /// <summary>
        /// Gets/sets the state of the associated UI toggle (ex. CheckBox).
        /// Setting this property to true or false will set all children
        /// to the same check state.
        /// </summary>
        public bool? IsChecked
        {
            get { return _isChecked; }
            set { SetIsChecked(value, true, true); }
        }

        void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // Returning on an unchanged value ends the upward chain of VerifyCheckState calls once
            // an ancestor's state stops changing.
            if (value == _isChecked)
                return;

            _isChecked = value;

            // Children are set with updateParent false so the parent is not recomputed once per
            // child; this node notifies its own parent afterwards. A null value is not pushed
            // down, so the children keep their mixed states.
            if (updateChildren && _isChecked.HasValue)
                Children.ForEach(c => c.SetIsChecked(_isChecked, true, false));

            if (updateParent && _parent != null)
                _parent.VerifyCheckState();

            OnPropertyChanged("IsChecked");
        }

        void VerifyCheckState()
        {
            // Takes the first child's state and switches to null at the first child that differs:
            // true, true, false gives null, and all false gives false. A node with no children
            // yields null.
            bool? state = null;
            for (int i = 0; i < Children.Count; ++i)
            {
                bool? current = Children[i].IsChecked;
                if (i == 0)
                {
                    state = current;
                }
                else if (state != current)
                {
                    state = null;
                    break;
                }
            }
            // updateChildren is false so the computed state does not overwrite the children it
            // came from, while updateParent carries the recomputation on upward.
            SetIsChecked(state, false, true);
        }

        #endregion

        #region PropertyChanged

        private void OnPropertyChanged(string prop)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion 

        #endregion
    }
}
