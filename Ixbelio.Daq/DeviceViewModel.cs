/*
 * Base view model for one connected device in the acquisition UI. It wraps a CommDevice, holds
 * plot data per dimension and an optional FFT plot, and tracks connection and Modbus lock status
 * and the device group the device belongs to. Derived classes supply streaming, stopping and unit
 * changes, and closing the view awaits StopStreamAsync before the base close runs. Each change of
 * Group rebuilds GroupMenuItems, whose entries call MoveGroup through MoveGroupCommand. MoveGroup
 * updates both groups, deletes a named group left empty and saves the user options.
 */
using System;
using System.Threading.Tasks;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.DevicesAsync;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace Ixbelio.Daq
{
  public abstract class DeviceViewModel : ClosableViewModel
  {
    #region Constructors

    public DeviceViewModel(CommDevice device, DeviceGroupViewModel group)
    {
      this.Device = device;
      // Keyed by dimension, so a device holds at most one plot data view model per dimension, such
      // as temperature or pressure.
      DeviceDatas = new Dictionary<Dimension, DeviceDataViewModel>();

      _sendCommand = new SendCommandViewModel(this.Device);

      // Each device starts with the sample-rate lock from the saved user options; UnLock later
      // clears it for this device only.
      this.IsLocked = UserOptions.StreamSampleLocked;
      this.ModbusLockStatus = this.Device.IsModbusLocked;

      // The collection must exist before Group is assigned, because the Group setter calls
      // CreateMoveToMenus, which clears and refills it.
      this.GroupMenuItems = new System.Collections.ObjectModel.ObservableCollection<object>();
      this.Group = group;
      this.CreateMoveToMenus();

      // Devices whose comm is serial cannot be moved between groups.
      this.Groupable = !(device.Comm is ISerialDeviceComm);
    }

    #endregion

    #region Members

    private readonly SendCommandViewModel _sendCommand;

    protected StreamOutput _streamOutput;
    private DeviceGroupViewModel _group;

    /// <summary>
    /// Derived device types implement streaming; the second overload differs only by an extra
    /// TimeSpan argument.
    /// </summary>
    public abstract System.Threading.Tasks.Task StreamAsync(StreamOutput streamOutput, bool plot, 
      bool streamTemperatures,
      StreamListener listener, TemperatureUnit tUnit, PressureUnit pUnit);

    public abstract System.Threading.Tasks.Task StreamAsync(StreamOutput streamOutput, bool plot, 
      bool streamTemperatures,
      StreamListener listener, TimeSpan time, TemperatureUnit tUnit, PressureUnit pUnit);

    public abstract System.Threading.Tasks.Task StopStreamAsync();
    public abstract System.Threading.Tasks.Task SetPressureUnitAsync(PressureUnit unit);
    public abstract System.Threading.Tasks.Task SetTemperatureUnitAsync(TemperatureUnit unit);

	  /// <summary>
	  /// Returns the thumbnail of the device
	  /// </summary>
	  public abstract object Thumbnail { get; }

    private bool _modbusLockStatus;
    private DeviceStatus _status;

    public abstract void UpdateDates();

    #endregion

    #region Properties

    public CommDevice Device
    {
      get;
      private set;
    }

    public Dictionary<Dimension, DeviceDataViewModel> DeviceDatas
    {
      get;
      private set;
    }

    public DeviceFftViewModel DeviceFft
    {
      get;
      protected set;
    }

    public virtual string NumChannels
    {
      get 
      {
        // Returns null when there is no device or it reports no channel count; otherwise 1 gives
        // "1 channel" and 4 gives "4 channels".
        if (this.Device == null || !this.Device.NumChannels.HasValue)
        {
          return null;
        }

        int num = this.Device.NumChannels.Value;
        string sChannels = num == 1 ? "" : "s";
        return string.Format("{0} channel{1}", num, sChannels);
      }
    }

    public DeviceFftViewModel PlotDeviceFft()
    {
      this.DeviceFft = MainViewModel.PlotDeviceFft(this);
      // Subscribing lets FftPlotRemoved reset DeviceFft to null once the spectrum item is removed.
      this.DeviceFft.DevicesSpectrum.ItemRemoved += this.FftPlotRemoved;
      return this.DeviceFft;
    }

    public DateTime HostSystemTime { get; set; }

    public int StartTime_s { get; set; }

    public bool StartTimeSet { get; set; }

		#endregion

		#region Group Members

		public DeviceGroupViewModel Group
		{
			get
			{
				return _group;
			}
			set
			{
				_group = value;
				NotifyPropertyChanged("Group");
				// IsGrouped is derived from Group, so it is notified here as well.
				NotifyPropertyChanged("IsGrouped");

				// Rebuilding keeps the current group out of the move-to menu.
				CreateMoveToMenus();
			}
		}

		public bool IsGrouped
		{
			get
			{
				// Membership in the shared Ungrouped group counts as not grouped.
				return this.Group != MainViewModel.Singleton.Ungrouped;
			}
		}

		public bool Groupable
		{
			get;
			private set;
		}

		#endregion

		#region Locking Members

		public bool ModbusLockStatus
    {
      get
      {
        return _modbusLockStatus;
      }
      set
      {
        _modbusLockStatus = value;
        this.NotifyPropertyChanged("ModbusLockStatus");
      }
    }

    #endregion

    #region Connection Status Members

    /// <summary>
    /// Get and set the connection status of the device.
    /// </summary>
    public DeviceStatus Status
    {
      get
      {
        return _status;
      }
      set
      {
        _status = value;
        this.NotifyPropertyChanged("Status");
        // CanActivate depends on Status, so its binding is refreshed with each status change.
        this.NotifyPropertyChanged("CanActivate");
      }
    }

    /// <summary>
    /// Gets whether this device can be activated or not.
    /// </summary>
    public bool CanActivate
    {
      get
      {
        // Only a device in the Found state can be activated; any other status returns false.
        return this.Status == DeviceStatus.Found;
      }
    }

    #endregion

    #region Modbus Locking

    public async Task UnlockModbus()
    {
      await this.Device.UnlockModbus();
      // The local flag is cleared only after the device call completes, so an unlock that throws
      // leaves it unchanged.
      this.ModbusLockStatus = false;
    }

    #endregion

    #region Plotting

    #region Event Handlers

    /// <summary>
    /// Event handler for removing plotting devices.
    /// </summary>
    protected void PlotRemoved(object sender, EventArgs e)
    {
      // The event arguments must be CollectionEventArgs<DeviceDataViewModel>; the removed item's
      // unit dimension is the key dropped from DeviceDatas, and an absent key is ignored.
      DeviceDataViewModel device = (e as CollectionEventArgs<DeviceDataViewModel>).Item;
      if (this.DeviceDatas.ContainsKey(device.Unit.Dimension))
      {
        this.DeviceDatas.Remove(device.Unit.Dimension);
      }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Clears the data.
    /// </summary>
    protected void ClearData(TemperatureUnit tUnit, PressureUnit pUnit)
    {
      foreach (var device in this.DeviceDatas)
      {
        // Every entry loses its data; only temperature and pressure charts get a new unit, and
        // charts of other dimensions keep theirs.
        device.Value.ClearData();
        if (device.Key == Dimension.Temperature)
        {
          device.Value.DevicesChart.Unit = tUnit;
        }
        else if (device.Key == Dimension.Pressure)
        {
          device.Value.DevicesChart.Unit = pUnit;
        }
      }
    }

    protected void FftPlotRemoved(object sender, EventArgs e)
    {
      this.DeviceFft = null;
    }

    #endregion

    #endregion

    #region Send Command

    protected override async void OnClosed()
    {
      // Streaming is stopped before the base close logic runs.
      await this.StopStreamAsync();
      base.OnClosed();
    }

    /// <summary>
    /// Gets whether this device uses full duplex mode (as opposed to broadcast).
    /// </summary>
    public bool IsFullDuplex
    {
      get
      {
        return this.Device.Comm.IsFullDuplex;
      }
    }

    public SendCommandViewModel SendCommand
    {
      get
      {
        return _sendCommand;
      }
    }

    #endregion

    #region Lock Sample Rate / Isolation Command

    /// <summary>
    /// Gets whether the stream sample rate is locked or not.
    /// </summary>
    public bool IsLocked
    {
      get;
      private set;
    }

    public void UnLock()
    {
      this.IsLocked = false;
      // IsLocked is an auto-property, so the change notification is raised by hand.
      this.NotifyPropertyChanged("IsLocked");
    }

    #endregion

    #region Groups

    public System.Collections.ObjectModel.ObservableCollection<object> GroupMenuItems
    {
      get;
      private set;
    }

    public void CreateMoveToMenus()
    {
      this.GroupMenuItems.Clear();

      System.Windows.Controls.MenuItem group;
      foreach (var otherGroup in MainViewModel.Singleton.Groups)
      {
        // For groups Ungrouped, A and B with this device in A, the menu becomes B followed by the
        // create entry.
        if (otherGroup != Group && otherGroup != MainViewModel.Singleton.Ungrouped)
        {
          group = new System.Windows.Controls.MenuItem()
          {
            Header = otherGroup.Name,
            Command = MoveGroupCommand,
            CommandParameter = otherGroup
          };
          this.GroupMenuItems.Add(group);

        }
      }

      group = new System.Windows.Controls.MenuItem()
      {
        Header = "Create new group...",
        Command = MoveGroupCommand,
        CommandParameter = null
      };
      this.GroupMenuItems.Add(group);

    }

    private Framework.RelayCommand<DeviceGroupViewModel> _moveGroupCommand;
    public System.Windows.Input.ICommand MoveGroupCommand
    {
      get
      {
        // Created on first access and reused afterwards.
        if (_moveGroupCommand == null)
        {
          _moveGroupCommand = new Framework.RelayCommand<
            DeviceGroupViewModel>((x) => this.MoveGroup(x));
        }

        return _moveGroupCommand;
      }
    }

    private Framework.RelayCommand<DeviceGroupViewModel> _groupRemoveCommand;
    public System.Windows.Input.ICommand GroupRemoveCommand
    {
      get
      {
        if (_groupRemoveCommand == null)
        {
          _groupRemoveCommand = new Framework.RelayCommand<
            DeviceGroupViewModel>((x) => this.MoveGroup(MainViewModel.Singleton.Ungrouped));
        }

        return _groupRemoveCommand;
      }
    }

    private void MoveGroup(DeviceGroupViewModel newGroup)
    {
      var oldGroup = this.Group;

      if (newGroup == null)
      {
        // A null target comes from the create entry in the menu.
        newGroup = MainViewModel.Singleton.CreateGroup(true);
      }
      
      // Setting Group first rebuilds the menu for the new group before the membership lists
      // change.
      this.Group = newGroup;
      oldGroup.Remove(this);
      newGroup.Add(this);

      // A named group left empty is deleted, but Ungrouped is kept even when empty.
      if (oldGroup.Count == 0 && oldGroup != MainViewModel.Singleton.Ungrouped)
      {
        MainViewModel.Singleton.RemoveGroup(oldGroup);
      }

      // Settings are written after every move, so the new grouping is stored in the settings file.
      UserOptions.Save(Properties.Settings.Default.settingsFile);
    }

    #endregion

    #region IDisposable

    public override string ToString()
    {
      // Delegates to the wrapped device, so Device must not be null.
      return this.Device.ToString();
    }

    #endregion
  }
}
