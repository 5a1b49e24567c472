using System;
using System.Threading.Tasks;

using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View a block with a hall device
    /// </summary>
    public class HWHallViewModel : HWViewModel
    {
        #region Constructors

        /// <summary>
        /// Create an instance.
        /// </summary>
        /// <param name="device">Hall Block device to control</param>
        public HWHallViewModel(IHallBlockDevice device)
        {
            Device = device;
        }
        #endregion

        /// <summary>
        /// Set current data.
        /// </summary>
        public async override Task InitializeAsync()
        {
            
            // Writes the field directly, so initialization raises no BlockPosition change
            // notification; Update goes through the property instead.
            _blockPosition = await this.Device.Comm.RepeatAsync(() => this.Device.HallBlockDeviceComm.
                GetHallBlockPosition());

        }

        public IHallBlockDevice Device { get; private set; }

        /// <summary>
        /// Current block position.
        /// </summary>
        public BlockPosition BlockPosition
        {
            get { return _blockPosition; }
            protected set
            {
                // Equal values return early, so polls that return the same position raise no
                // PropertyChanged.
                if (_blockPosition == value)
                    return;
                _blockPosition = value;
                NotifyPropertyChanged("BlockPosition");
            }
        }

        /// <summary>
        /// Update hardware with current status or do command.
        /// </summary>
        public async override Task Update()
        {
            // Assigning through the setter notifies bindings only when the polled position
            // changes.
            BlockPosition = await this.Device.Comm.RepeatAsync<BlockPosition>(() => this.Device.HallBlockDeviceComm.GetHallBlockPosition());
        }



        protected BlockPosition _blockPosition;

    }
}
