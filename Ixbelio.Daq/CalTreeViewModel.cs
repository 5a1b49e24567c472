/*
 * Abstract leaf node for calibration trees that holds a list of CalibrationData items. Dirty is
 * true when any item is dirty, and ClearDirty resets the flag on every item. Children is always
 * null and expansion is pinned to false, so the node never opens. New nodes start checked.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using Ixbelio.Framework;
    using System.Collections.ObjectModel;

    public abstract class CalTreeViewModel : CheckedTreeViewItemViewModel
    {
        #region CONSTRUCTOR

        protected CalTreeViewModel(CheckedTreeViewItemViewModel parent)
        {
            _parent = parent;
            // Starts empty and is filled through the IList by derived types or callers. An empty
            // list makes Dirty false.
            this.Datas = new List<CalibrationData>();
            IsChecked = true;
            RecurseCheckUp();
        }

        #endregion CONSTRUCTOR

        #region PROPERTIES

        public IList<CalibrationData> Datas { get; private set; }

        public bool Dirty
        {
            get
            {
                foreach(CalibrationData data in Datas)
                    if (data.Dirty)
                        return true;

                return false;
            }
        }

        #endregion PROPERTIES

        #region METHODS

        public void ClearDirty()
        {
            foreach(CalibrationData data in Datas)
                data.Dirty = false;
        }

        #endregion METHODS

        #region PROPERTIES Override

        public override ReadOnlyCollection<CheckedTreeViewItemViewModel> Children
        {
            get
            {
                // Null rather than an empty collection marks the node as a leaf, so code that
                // walks Children has to test for null.
                return null;
            }
        }

        public override bool IsExpanded
        {
            get
            {
                return false;
            }

            set
            {
                // Any assigned value, true included, reaches the base as false, which keeps the
                // leaf collapsed.
                base.IsExpanded = false;
            }
        }

        #endregion PROPERTIES Override

        #region METHODS Override

        public override string ToString()
        {
            return Name;
        }

        #endregion METHODS Override
    }
}
