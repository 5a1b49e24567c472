/*
 * Base node for a tree with tri-state check boxes. Setting IsChecked pushes the value down to
 * every descendant through RecursiveCheck. It then asks the parent to recompute its own state from
 * its children through RecurseCheckUp, which climbs to the root. Subclasses fill _children and
 * _parent in their constructors. The remaining methods walk the subtree depth-first to expand
 * nodes, test for any check, collect checked nodes of a type or find the selected node.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Ixbelio.Framework;

    public abstract class CheckedTreeViewItemViewModel : BaseViewModel
    {
        /// <summary>
        /// A null collection is what IsLeaf treats as a leaf. RecurseCheckUp treats both null and
        /// empty collections as leaves.
        /// </summary>
        protected ReadOnlyCollection<CheckedTreeViewItemViewModel> _children;
        protected CheckedTreeViewItemViewModel _parent;

        private bool _isExpanded;
        private bool? _isChecked;
        private bool _isSelected;

        public virtual ReadOnlyCollection<CheckedTreeViewItemViewModel> Children
        {
            get { return _children; }
        }

        public virtual CheckedTreeViewItemViewModel Parent
        {
            get { return _parent; }
        }

        public virtual bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    NotifyPropertyChanged("IsExpanded");
                }
            }
        }

        public virtual bool? IsChecked
        {
            get { return _isChecked; }
            // The backing field is written inside RecursiveCheck, not here. Setting null therefore
            // also sets every descendant to null before the parent is recomputed.
            set
            {
                if (value != _isChecked)
                {
                    RecursiveCheck(value);

                    if (Parent != null)
                    {
                        Parent.RecurseCheckUp();
                    }

                    NotifyPropertyChanged("IsChecked");
                }
            }
        }

        /// <summary>
        /// RecurseCheckUp writes _isChecked directly, so the derived value is not pushed back down
        /// to the children. For example, children {true, true} give true, {false, false} give
        /// false, and {true, false} or any null child give null. It then repeats the same step on
        /// the parent.
        /// </summary>
        protected void RecurseCheckUp()
        {
            // If we are not a leaf, set isChecked based on children isChecked
            if (Children == null || Children.Count == 0)
            {
                return;
            }

            bool allTrue = true;
            bool allFalse = true;
            foreach (CheckedTreeViewItemViewModel child in Children)
            {
                // A null (indeterminate) child makes the parent indeterminate, whatever the other
                // children are.
                if (!(child.IsChecked == true || child.IsChecked == false))
                {
                    allTrue = false;
                    allFalse = false;
                }
                else
                {
                    if (child.IsChecked == false)
                    {
                        allTrue = false;
                    }

                    if (child.IsChecked == true)
                    {
                        allFalse = false;
                    }
                }
            }

            if (allTrue)
            {
                _isChecked = true;
            }
            else if (allFalse)
            {
                _isChecked = false;
            }
            else
            {
                _isChecked = null;
            }

            NotifyPropertyChanged("IsChecked");

            if (Parent != null)
            {
                Parent.RecurseCheckUp();
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    NotifyPropertyChanged("IsSelected");
                }
            }
        }

        /// <summary>
        /// Only a null Children counts as a leaf. An empty collection makes IsLeaf false, but the
        /// loops below then simply do nothing.
        /// </summary>
        public bool IsLeaf
        {
            get { return Children == null; }
        }

        /// <summary>
        /// RecursiveCheck notifies each node it changes but never touches the parent. Only the
        /// IsChecked setter climbs upward afterwards.
        /// </summary>
        public virtual void RecursiveCheck(bool? isChecked)
        {
            _isChecked = isChecked;
            if (Children != null)
            {
                foreach (CheckedTreeViewItemViewModel child in Children)
                {
                    child.RecursiveCheck(isChecked);
                }
            }

            NotifyPropertyChanged("IsChecked");
        }

        /// <summary>
        /// A negative numLevels expands without limit. A positive value expands that many levels
        /// below this node, and 0 expands this node only. For example, numLevels 1 expands this
        /// node and calls each child with 0, which expands just that child. With checkedOnly,
        /// children that are false are skipped, but indeterminate children are still descended
        /// into.
        /// </summary>
        public virtual void RecursiveExpand(int numLevels = -1, bool checkedOnly = false)
        {
            IsExpanded = true;
            if (IsLeaf)
            {
                return;
            }

            if (numLevels > 0)
            {
                foreach (CheckedTreeViewItemViewModel child in Children)
                {
                    if (checkedOnly && child.IsChecked == false)
                    {
                        continue;
                    }

                    child.RecursiveExpand(numLevels - 1, checkedOnly);
                }
            }
            else if (numLevels < 0)
            {
                foreach (CheckedTreeViewItemViewModel child in Children)
                {
                    if (checkedOnly && child.IsChecked == false)
                    {
                        continue;
                    }

                    child.RecursiveExpand(numLevels, checkedOnly);
                }
            }
        }

        /// <summary>
        /// Returns true if this node or any descendant is true. An indeterminate node answers
        /// through its children.
        /// </summary>
        public bool RecursiveIsChecked()
        {
            if (IsChecked == true)
            {
                return true;
            }

            if (Children == null)
            {
                return false;
            }

            foreach (CheckedTreeViewItemViewModel child in Children)
            {
                if (child.RecursiveIsChecked())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Once a node is of type T, its children are not searched. A T node that is indeterminate
        /// therefore adds nothing, even if its descendants are checked. Nodes of other types
        /// contribute only through their children.
        /// </summary>
        public IEnumerable<T> GetCheckedItems<T>()
            where T : CheckedTreeViewItemViewModel
        {
            List<T> checkedItems = new List<T>();
            if (this is T)
            {
                if (IsChecked == true)
                {
                    checkedItems.Add(this as T);
                }
            }
            else if (Children != null)
            {
                foreach (CheckedTreeViewItemViewModel child in Children)
                {
                    checkedItems.AddRange(child.GetCheckedItems<T>());
                }
            }

            return checkedItems;
        }

        /// <summary>
        /// This is a pre-order search, so this node is tested before its children. The first
        /// selected node found is returned.
        /// </summary>
        public CheckedTreeViewItemViewModel FindSelectedItem()
        {
            if (IsSelected)
            {
                return this;
            }

            if (Children == null)
            {
                return null;
            }

            foreach (var child in Children)
            {
                var selected = child.FindSelectedItem();
                if (selected != null)
                {
                    return selected;
                }
            }

            return null;
        }
    }
}
