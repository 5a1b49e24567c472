/*
 * Holds a set of device measurement tabs and passes user actions on to each of them. Construction
 * registers the collection with MainViewModel. AddDevice picks a path by device view model type:
 * scanners and DAQ devices each get a new measurement that is added and made active, while
 * transducers join the single transducers measurement kept by MainViewModel, which must belong to
 * this collection. Unit changes, measuring, streaming, updates and date updates loop over the
 * measurements in collection order. The Add and Remove overrides keep _hasTransducersMeasurement
 * in step with whether that transducers measurement is here.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.DevicesAsync;
using System.Collections.Generic;
using System.Linq;

namespace Ixbelio.Daq
{
  public class MeasurementCollectionViewModel : CollectionViewModel<DevicesMeasurementViewModel>
  {
    #region Constructors

    public MeasurementCollectionViewModel(bool closeOnEmpty)
      : base(closeOnEmpty, new System.Collections.ObjectModel.ObservableCollection<DevicesMeasurementViewModel>())
    {
      MainViewModel.AddMeasurementCollection(this);
    }

    #endregion

    #region Members
    /// <summary>
    /// True while this collection holds the transducers measurement; AddDevice needs it before
    /// adding a transducer.
    /// </summary>
    private bool _hasTransducersMeasurement;
    #endregion

    #region Properties

    public IEnumerable<DevicesMeasurementViewModel> DevicesMeasurement
    {
      get
      {
        return this.Collection;
      }
    }

    private DevicesMeasurementViewModel _selectedDevicesMeasurement;
    public DevicesMeasurementViewModel SelectedDevicesMeasurement
    {
      get
      {
        return _selectedDevicesMeasurement;
      }
      set
      {
        _selectedDevicesMeasurement = value;
        this.NotifyPropertyChanged("SelectedDevicesMeasurement");
      }
    }

    /// <summary>
    /// Changing the unit starts SetPressureUnit for every measurement without waiting, so the
    /// setter returns before the devices are updated.
    /// </summary>
    private PressureUnit _pressureUnit = PressureUnit.Psi;
    /// <summary>
    /// Gets or sets the pressure unit of the devices; a device added is set to it.
    /// </summary>
    public PressureUnit PressureUnit
    {
      get { return _pressureUnit; }
      set
      {
        _pressureUnit = value;
        this.NotifyPropertyChanged("PressureUnit");
        NotifyTaskCompletion.Create(SetPressureUnit(value));
      }
    }

    /// <summary>
    /// Works like PressureUnit, starting SetTemperatureUnit without waiting.
    /// </summary>
    private TemperatureUnit _temperatureUnit = TemperatureUnit.F;
    /// <summary>
    /// Gets or sets the temperature unit of the devices; a device added is set to it.
    /// </summary>
    public TemperatureUnit TemperatureUnit
    {
      get { return _temperatureUnit; }
      set
      {
        _temperatureUnit = value;
        this.NotifyPropertyChanged("TemperatureUnit");
        NotifyTaskCompletion.Create(SetTemperatureUnit(value));
      }
    }

    #endregion

    #region Methods

    public bool HasDevice(DeviceViewModel deviceVM)
    {
      // Linear search through every measurement's devices under test, returning true on the first
      // match.
      foreach (var deviceMeasurement in this.DevicesMeasurement)
      {
        if (deviceMeasurement.DevicesUT.Contains(deviceVM))
        {
          return true;
        }
      }

      return false;
    }

    public TransducersMeasurementViewModel CreateTransducersMeasurement()
    {
      // Only one transducers measurement may exist across the application.
      if (MainViewModel.TransducersMeasurement != null)
      {
        throw new System.InvalidOperationException("The transducers measurement already already exists");
      }
      var transducersMeasurement = new TransducersMeasurementViewModel(true);
      this.Add(transducersMeasurement);

      // Set here as well as in the Add override, which sets it only when the item equals
      // MainViewModel.TransducersMeasurement.
      _hasTransducersMeasurement = true;
      return transducersMeasurement;
    }

    public async System.Threading.Tasks.Task<bool> AddDevice(DeviceViewModel deviceVM, PressureUnit pressureUnit, TemperatureUnit temperatureUnit)
    {
      // A device already present in any measurement makes this throw rather than return false.
      if (this.HasDevice(deviceVM))
      {
        throw new System.ArgumentException("Device already exists", "device");
      }

      if (deviceVM is ScannerViewModel)
      {
        // Timeout, I/O and device result failures return false; when they happen before Add,
        // nothing is added to the collection.
        try
        {
          var scannerMeasurement = await ScannerMeasurementViewModel.Create(
          deviceVM as ScannerViewModel, true);
          // Units are applied before the measurement joins the collection, so it appears already
          // in the requested units.
          await scannerMeasurement.SetPressureUnit(pressureUnit);
          await scannerMeasurement.SetTemperatureUnit(temperatureUnit);
          this.Add(scannerMeasurement);
          this.SetActiveItem(scannerMeasurement);
          
          return true;
        }
        catch (System.TimeoutException)
        {
          return false;
        }
        catch (System.IO.IOException)
        {
          return false;
        }
        catch (DeviceResultException)
        {
          return false;
        }
      }
      else if (deviceVM is TransducerViewModel)
      {
        try
        {
          if (!_hasTransducersMeasurement)
          {
            // This InvalidOperationException is not among the caught types, so it reaches the
            // caller instead of producing false.
            throw new System.InvalidOperationException("This collection does not have the transducers measurement");
          }

          await MainViewModel.TransducersMeasurement.AddTransducer(
          deviceVM as TransducerViewModel, pressureUnit, temperatureUnit);

          // The shared transducers measurement becomes the active tab, even though no new tab is
          // created.
          this.SetActiveItem(MainViewModel.TransducersMeasurement);
          
          return true;
        }
        catch (System.TimeoutException)
        {
          return false;
        }
        catch (System.IO.IOException)
        {
          return false;
        }
        catch (DeviceResultException)
        {
          return false;
        }
      }
      else if (deviceVM is DaqViewModel)
      {
        try
        {
          var daqMeasurement = await DaqMeasurementViewModel.Create(deviceVM as DaqViewModel, true);
          await daqMeasurement.SetPressureUnit(pressureUnit);
          await daqMeasurement.SetTemperatureUnit(temperatureUnit);
          this.Add(daqMeasurement);
          this.SetActiveItem(daqMeasurement);
          
          return true;
        }
        catch (System.TimeoutException)
        {
          return false;
        }
        catch (System.IO.IOException)
        {
          return false;
        }
        catch (DeviceResultException)
        {
          return false;
        }
      }
      else
      {
        // Any other device view model type is rejected.
        throw new System.ArgumentException("Device type not recognized", "device");
      }
    }

    public async System.Threading.Tasks.Task MeasureAsync()
    {
      foreach (var devicesMeasurement in this.DevicesMeasurement)
      {
        // Measurements run one after another; each must finish before the next starts.
        await devicesMeasurement.MeasureAsync();
      }
    }

    public void Update()
    {
      foreach (var devicesMeasurement in this.DevicesMeasurement)
      {
        devicesMeasurement.Update();
      }
    }

    public async System.Threading.Tasks.Task Stream(bool streamForever, System.TimeSpan streamTime, bool plot,
      bool streamTemperatures,
      StreamOutput streamOutput, StreamListener listener, TemperatureUnit tUnit, PressureUnit pUnit)
    {
      foreach (var deviceMeasurement in DevicesMeasurement)
      {
        // streamForever selects the overload without a duration; otherwise streamTime is passed.
        // Each stream is awaited before the next measurement starts.
        if (streamForever)
        {
          await deviceMeasurement.StreamAsync(streamOutput, plot, 
            streamTemperatures, listener, tUnit, pUnit);
        }
        else
        {
          await deviceMeasurement.StreamAsync(streamOutput, plot, 
            streamTemperatures, listener, streamTime, tUnit, pUnit);
        }
      }
    }

    public void StopStream()
    {
      foreach (var deviceMeasurement in this.DevicesMeasurement)
      {
        // The stop tasks are not awaited, so this returns once every stop has been started.
        deviceMeasurement.StopStreamAsync();
      }
    }

    public async System.Threading.Tasks.Task SetPressureUnit(PressureUnit pressureUnit)
    {
      foreach (var deviceMeasurement in this.DevicesMeasurement)
      {
        await deviceMeasurement.SetPressureUnit(pressureUnit);
      }
    }

    public void SetTabFocus(DeviceViewModel deviceVM)
    {
      foreach (var deviceMeasurement in this.DevicesMeasurement)
      {
        // If several measurements contain the device, the last one in collection order ends up
        // selected.
        if (deviceMeasurement.DevicesUT.Contains(deviceVM))
        {
          this.SelectedDevicesMeasurement = deviceMeasurement;
        }
      }
    }

    public async System.Threading.Tasks.Task SetTemperatureUnit(TemperatureUnit temperatureUnit)
    {
      foreach (var deviceMeasurement in this.DevicesMeasurement)
      {
        await deviceMeasurement.SetTemperatureUnit(temperatureUnit);
      }
    }

    public void UpdateDates()
    {
      foreach (var devicesData in this.DevicesMeasurement)
      {
        devicesData.UpdateDates();
      }
    }

    #endregion

    public override void Add(DevicesMeasurementViewModel item)
    {
      base.Add(item);
      // When the global transducers measurement arrives, MainViewModel is told that it now lives
      // in this collection.
      if (item == MainViewModel.TransducersMeasurement)
      {
        MainViewModel.MoveTransducersMeasurementCollection(this);
        _hasTransducersMeasurement = true;
      }
    }

    public override void Remove(DevicesMeasurementViewModel item)
    {
      base.Remove(item);
      if (item == MainViewModel.TransducersMeasurement)
      {
        // Removing it clears the flag, so transducers can no longer be added here.
        _hasTransducersMeasurement = false;
      }
    }
  }
}
