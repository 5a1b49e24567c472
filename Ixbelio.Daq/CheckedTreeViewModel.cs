/*
 * Holds the root items of a check-box tree and forwards expand, check queries, collection of
 * checked items and the selection lookup to each root in list order.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using Ixbelio.Framework;

    public class CheckedTreeViewModel: BaseViewModel
    {
        private List<CheckedTreeViewItemViewModel> _items;

        /// <summary>
        /// The caller's list is copied, so later changes to it do not reach Items. Items itself
        /// still exposes this copy for editing.
        /// </summary>
        public CheckedTreeViewModel(List<CheckedTreeViewItemViewModel> itemsList)
        {
            _items = new List<CheckedTreeViewItemViewModel>(itemsList);
        }

        public CheckedTreeViewModel()
        {
            _items = new List<CheckedTreeViewItemViewModel>();
        }

        public IList<CheckedTreeViewItemViewModel> Items { get { return _items; } }

        /// <summary>
        /// numLevels counts from the root list. For example, 1 calls each root with 0, which
        /// expands the root only, and 0 expands nothing. A negative value is passed through
        /// unchanged, which expands every level. With checkedOnly, roots that are false are
        /// skipped, but indeterminate roots are not.
        /// </summary>
        public void RecursiveExpand(int numLevels, bool checkedOnly = false)
        {
            if (Items == null)
            {
                return;
            }

            foreach (CheckedTreeViewItemViewModel item in Items)
            {

                {
                    if (numLevels > 0)
                    {
                        if (checkedOnly && item.IsChecked == false)
                        {
                            continue;
                        }

                        item.RecursiveExpand(numLevels - 1, checkedOnly);
                    }
                    else if (numLevels < 0)
                    {
                        if (checkedOnly && item.IsChecked == false)
                        {
                            continue;
                        }

                        item.RecursiveExpand(numLevels, checkedOnly);
                    }
                }
            }
        }

        /// <summary>
        /// Concatenates each root's matches in root order, so the result keeps the tree's
        /// pre-order.
        /// </summary>
        public IEnumerable<T> GetCheckedItems<T>()
            where T : CheckedTreeViewItemViewModel
        {
            List<T> checkedItems = new List<T>();
            if (Items != null)
            {
                foreach (CheckedTreeViewItemViewModel child in Items)
                {
                    checkedItems.AddRange(child.GetCheckedItems<T>());
                }
            }

            return checkedItems;
        }

        /// <summary>
        /// Returns false for an empty list. It stops at the first root with any checked node.
        /// </summary>
        public bool RecursiveIsChecked()
        {
            foreach (CheckedTreeViewItemViewModel child in Items)
            {
                if (child.RecursiveIsChecked())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Roots are searched in order, each one depth-first, and the first selected node wins.
        /// </summary>
        public CheckedTreeViewItemViewModel FindSelectedItem()
        {
            foreach (var item in Items)
            {
                var selected = item.FindSelectedItem();
                if (selected != null)
                {
                    return selected;
                }
            }

            return null;
        }
    }
}
