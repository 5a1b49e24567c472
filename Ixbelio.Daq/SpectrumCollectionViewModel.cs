/*
 * Holds the spectrum views of one window and creates a DAQ spectrum view when a DAQ device is
 * added. It registers itself with MainViewModel when constructed. It tracks whether it holds the
 * transducers spectrum, and tells MainViewModel to move that spectrum's collection when it is
 * added. Scanner and transducer devices are rejected with NotImplementedException.
 */
using Abt.Controls.SciChart.Utility.Mouse;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Ixbelio.Daq
{
	public class SpectrumCollectionViewModel : CollectionViewModel<DevicesSpectrumViewModel>
	{
		protected bool _hasTransducersSpectrum;

		public SpectrumCollectionViewModel(bool closeOnEmpty)
			: base(closeOnEmpty, new ObservableCollection<DevicesSpectrumViewModel>())
		{
			// Registration happens on every construction, before any items exist.
			MainViewModel.AddSpectrumCollection(this);
		}

		public IEnumerable<DevicesSpectrumViewModel> DevicesSpectrums
		{
			get { return Collection; }
		}

		public bool HasDevice(DeviceViewModel deviceUT)
		{
			// A device counts as present if any contained spectrum view has an FFT model for it.
			foreach (DevicesSpectrumViewModel devicesSpectrumVM in DevicesSpectrums)
			{
				if (devicesSpectrumVM.FindDevice(deviceUT) != null)
				{
					return true;
				}
			}
			return false;
		}

		public override void Add(DevicesSpectrumViewModel item)
		{
			base.Add(item);
			if (item == MainViewModel.TransducersSpectrum)
			{
				this._hasTransducersSpectrum = true; // determines if the collection holds the transducers spectrum
				// Runs after `_hasTransducersSpectrum` is set, so MainViewModel sees the updated
				// flag.
				MainViewModel.MoveTransducersSpectrumCollection(this);
			}
		}

		public override void Remove(DevicesSpectrumViewModel item)
		{
			base.Remove(item);
			if (item == MainViewModel.TransducersSpectrum)
			{
				this._hasTransducersSpectrum = false;
			}
		}

		/// <summary>
		/// Both branches throw, so this never returns a spectrum.
		/// </summary>
		public DevicesSpectrumViewModel CreateTransducersSpectrum() // If transducer spectrum already exists, don't create new one.
		{
			if (MainViewModel.TransducersSpectrum != null)
			{
				throw new InvalidOperationException("The transducers spectrum already already exists");
			}
			else
			{
				throw new NotImplementedException("Cannot do transducer spectrums");
			}
		}

		public DeviceFftViewModel AddDevice(DeviceViewModel deviceUT)
		{
			// The duplicate check runs before the type checks, so a device already present gets
			// ArgumentException whatever its type.
			if (this.HasDevice(deviceUT))
			{
				throw new ArgumentException("Device already exists", "deviceUT");
			}
			else if (deviceUT is ScannerViewModel)
			{
				throw new NotImplementedException("Scanner Spectrum not yet supported");
			}
			else if (deviceUT is TransducerViewModel)
			{
				throw new NotImplementedException("Transducer Spectrum not yet supported");
			}
			else if (deviceUT is DaqViewModel)
			{
				// Each DAQ gets its own spectrum view, created to close when empty, and it is made
				// the active item before the device is attached.
				DaqSpectrumViewModel daqSpectrumVM = new DaqSpectrumViewModel(true);
				Add(daqSpectrumVM);
				SetActiveItem(daqSpectrumVM);
				return daqSpectrumVM.AddDevice(deviceUT);
			}
			// Device types other than scanner, transducer and DAQ yield null.
			return null;
		}
	}
}
