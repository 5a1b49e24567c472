/*
 * Backs a calibration options dialog by exposing each calibration setting as a bindable property
 * that reads and writes the shared UserOptions object directly, so edits take effect in memory as
 * soon as the view sets them. Each setter returns early when the value is unchanged and otherwise
 * raises a change notification under the property's own name. Three browse commands let the user
 * pick report directories for calibration, zero adjustment and coefficient reports. Each command
 * is enabled only while its matching set-default-directory flag is on. Accepting the dialog writes
 * UserOptions to the settings file and then closes the view.
 */
using System.Windows.Input;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
	public class CalOptionsViewModel : OkCancelViewModel
	{
		#region Fields
		/// <summary>
		/// Created lazily by the matching command property getters below, so every binding receives
		/// the same command instance.
		/// </summary>
		RelayCommand _browseCalCommand;
		RelayCommand _browseZeroCommand;
		RelayCommand _browseCoefsCommand;
		#endregion

		#region Constructor
		public CalOptionsViewModel()
		{
			Name = "Calibration Options";
		}
		#endregion

		#region Properties
		public bool WarnCalDue
		{
			get { return UserOptions.CalWarnDue; }
			set
			{
				// Skipping equal values avoids raising PropertyChanged when a binding writes back
				// the same value; the other setters follow the same pattern.
				if (UserOptions.CalWarnDue == value) return;

				UserOptions.CalWarnDue = value;
				NotifyPropertyChanged("WarnCalDue");
			}
		}

		public bool ShowErrors
		{
			get { return UserOptions.CalShowError; }
			set
			{
				if (UserOptions.CalShowError == value) return;

				UserOptions.CalShowError = value;
				NotifyPropertyChanged("ShowErrors");
			}
		}

		public bool NegativePressures
		{
			get { return UserOptions.CalNegativePressures; }
			set
			{
				if (UserOptions.CalNegativePressures == value) return;

				UserOptions.CalNegativePressures = value;
				NotifyPropertyChanged("NegativePressures");
			}
		}

		public bool UserStringPriority
		{
			get { return UserOptions.CalUserStringPriority; }
			set
			{
				if (UserOptions.CalUserStringPriority == value) return;

				UserOptions.CalUserStringPriority = value;
				NotifyPropertyChanged("UserStringPriority");
			}
		}

		public bool FlagFailed
		{
			get { return UserOptions.CalFlagFailed; }
			set
			{
				if (UserOptions.CalFlagFailed == value) return;
				
				UserOptions.CalFlagFailed = value;
				NotifyPropertyChanged("FlagFailed");
			}
		}

		/// <summary>
		/// Shown as a percentage but stored as a fraction: entering 5 stores 0.05, and reading it
		/// back returns 5. CanContinue reads this value to decide whether OK is allowed.
		/// </summary>
		public double FailTolerance
		{
			get { return UserOptions.CalFailTolerance * 100; }
			set
			{
				// Compares against the converted fraction, so re-entering the shown percentage
				// raises no notification.
				if (UserOptions.CalFailTolerance == (value / 100)) return;

				UserOptions.CalFailTolerance = value / 100;
				NotifyPropertyChanged("FailTolerance");
			}
		}

		public double OffsetFailTolerance
		{
			get { return UserOptions.CalOffsetFailTolerance * 100; }
			set
			{
				if (UserOptions.CalOffsetFailTolerance == (value / 100)) return;

				UserOptions.CalOffsetFailTolerance = value / 100;
				NotifyPropertyChanged("OffsetFailTolerance");
			}
		}

		public double GainFailTolerance
		{
			get { return UserOptions.CalGainFailTolerance * 100; }
			set
			{
				if (UserOptions.CalGainFailTolerance == (value / 100)) return;

				UserOptions.CalGainFailTolerance = value / 100;
				NotifyPropertyChanged("GainFailTolerance");
			}
		}

		/// <summary>
		/// Also serves as the can-execute test of BrowseCalCommand, so toggling it enables or
		/// disables the calibration browse action.
		/// </summary>
		public bool CalSetDefaultDir
		{
			get { return UserOptions.CalSetDefaultDir; }
			set
			{
				if (UserOptions.CalSetDefaultDir == value) return;

				UserOptions.CalSetDefaultDir = value;
				NotifyPropertyChanged("CalSetDefaultDir");
			}
		}

		public string CalDefaultDir
		{
			get { return UserOptions.CalDefaultDir; }
			set
			{
				if (UserOptions.CalDefaultDir == value) return;

				UserOptions.CalDefaultDir = value;
				NotifyPropertyChanged("CalDefaultDir");
			}
		}

		public string CalPrefix
		{
			get { return UserOptions.CalPrefix; }
			set
			{
				if (UserOptions.CalPrefix == value) return;

				UserOptions.CalPrefix = value;
				NotifyPropertyChanged("CalPrefix");
			}
		}

		public bool ZeroSetDefaultDir
		{
			get { return UserOptions.ZeroSetDefaultDir; }
			set
			{
				if (UserOptions.ZeroSetDefaultDir == value) return;

				UserOptions.ZeroSetDefaultDir = value;
				NotifyPropertyChanged("ZeroSetDefaultDir");
			}
		}

		public string ZeroDefaultDir
		{
			get { return UserOptions.ZeroDefaultDir; }
			set
			{
				if (UserOptions.ZeroDefaultDir == value) return;

				UserOptions.ZeroDefaultDir = value;
				NotifyPropertyChanged("ZeroDefaultDir");
			}
		}

		public string ZeroPrefix
		{
			get { return UserOptions.ZeroPrefix; }
			set
			{
				if (UserOptions.ZeroPrefix == value) return;

				UserOptions.ZeroPrefix = value;
				NotifyPropertyChanged("ZeroPrefix");
			}
		}

		public bool CoefsSetDefaultDir
		{
			get { return UserOptions.CoefsSetDefaultDir; }
			set
			{
				if (UserOptions.CoefsSetDefaultDir == value) return;

				UserOptions.CoefsSetDefaultDir = value;
				NotifyPropertyChanged("CoefsSetDefaultDir");
			}
		}

		public string CoefsDefaultDir
		{
			get { return UserOptions.CoefsDefaultDir; }
			set
			{
				if (UserOptions.CoefsDefaultDir == value) return;

				UserOptions.CoefsDefaultDir = value;
				NotifyPropertyChanged("CoefsDefaultDir");
			}
		}

		public string CoefsPrefix
		{
			get { return UserOptions.CoefsPrefix; }
			set
			{
				if (UserOptions.CoefsPrefix == value) return;

				UserOptions.CoefsPrefix = value;
				NotifyPropertyChanged("CoefsPrefix");
			}
		}

		public ScannerReportBy ScannerReportBy
		{
			get { return UserOptions.ScannerCalReportBy; }
			set
			{
				if (UserOptions.ScannerCalReportBy == value) return;

				UserOptions.ScannerCalReportBy = value;
				NotifyPropertyChanged("ScannerReportBy");
			}
		}

		public DaqReportBy DaqReportBy
		{
			get { return UserOptions.DaqCalReportBy; }
			set
			{
				if (UserOptions.DaqCalReportBy == value) return;
				
				UserOptions.DaqCalReportBy = value;
				NotifyPropertyChanged("DaqReportBy");
			}
		}

		public int CalNumPoints
		{
			get { return UserOptions.CalNumPoints; }
			set
			{
				if (UserOptions.CalNumPoints == value) return;

				UserOptions.CalNumPoints = value;
				NotifyPropertyChanged("CalNumPoints");
			}
		}

		#region Browse Commands

		public ICommand BrowseCalCommand
		{
			get
			{
				if (_browseCalCommand == null)
				{
					// The second delegate is the can-execute test; it reads CalSetDefaultDir each
					// time it is queried, so the command follows the current flag state.
					_browseCalCommand = new RelayCommand(
						x => BrowseCal(),
						x => CalSetDefaultDir
						);
				}

				return _browseCalCommand;
			}
		}

		public ICommand BrowseZeroCommand
		{
			get
			{
				if (_browseZeroCommand == null)
				{
					_browseZeroCommand = new RelayCommand(
						x => BrowseZero(),
						x => ZeroSetDefaultDir
						);
				}

				return _browseZeroCommand;
			}
		}

		public ICommand BrowseCoefsCommand
		{
			get
			{
				if (_browseCoefsCommand == null)
				{
					_browseCoefsCommand = new RelayCommand(
						x => BrowseCoefs(),
						x => CoefsSetDefaultDir
						);
				}

				return _browseCoefsCommand;
			}
		}

		/// <summary>
		/// The dialog is created as a save dialog and shown through ShowFolderDialog, and its
		/// FileName is taken as the chosen folder.
		/// </summary>
		void BrowseCal()
		{
			Microsoft.Win32.FileDialog dlg = WindowController.CreateFileDialog(FileDialogType.Save);
			dlg.Title = "Calibration Report Directory";

			// Seeds the dialog only with a non-blank path that still exists on disk; otherwise the
			// dialog keeps its own starting location.
			if (!string.IsNullOrWhiteSpace(CalDefaultDir) && System.IO.Directory.Exists(CalDefaultDir))
			{
				dlg.InitialDirectory = CalDefaultDir;
			}

			bool? result = WindowController.ShowFolderDialog(dlg);
			// A null or false result leaves the stored directory unchanged; assigning through the
			// property raises the change notification.
			if (result.HasValue && result.Value)
			{
				CalDefaultDir = dlg.FileName;
			}
		}

		/// <summary>
		/// Same flow as BrowseCal, applied to the zero adjustment report directory.
		/// </summary>
		void BrowseZero()
		{
			Microsoft.Win32.FileDialog dlg = WindowController.CreateFileDialog(FileDialogType.Save);
			dlg.Title = "Zero adjustment Report Directory";

			if (!string.IsNullOrWhiteSpace(ZeroDefaultDir) && System.IO.Directory.Exists(ZeroDefaultDir))
			{
				dlg.InitialDirectory = ZeroDefaultDir;
			}

			bool? result = WindowController.ShowFolderDialog(dlg);
			if (result.HasValue && result.Value)
			{
				ZeroDefaultDir = dlg.FileName;
			}
		}

		/// <summary>
		/// Same flow as BrowseCal, applied to the coefficient report directory.
		/// </summary>
		void BrowseCoefs()
		{
			Microsoft.Win32.FileDialog dlg = WindowController.CreateFileDialog(FileDialogType.Save);
			dlg.Title = "Coefficient report Directory";

			if (!string.IsNullOrWhiteSpace(CoefsDefaultDir) && System.IO.Directory.Exists(CoefsDefaultDir))
			{
				dlg.InitialDirectory = CoefsDefaultDir;
			}

			bool? result = WindowController.ShowFolderDialog(dlg);
			if (result.HasValue && result.Value)
			{
				CoefsDefaultDir = dlg.FileName;
			}
		}
		#endregion
		#endregion

		/// <summary>
		/// OK is blocked only when failure flagging is on and the tolerance is zero or below. For
		/// example, FlagFailed true with FailTolerance 0 disables it, while any positive
		/// percentage, or FlagFailed false, enables it.
		/// </summary>
		protected override bool CanContinue
		{ 
			get { return FlagFailed == false || FailTolerance > 0; }
		}

		protected override void Continue()
		{
			// Each property was already written into UserOptions as it was edited, so this step
			// persists those values to the file named in the application settings before the view
			// closes.
			UserOptions.Save(Properties.Settings.Default.settingsFile);

			CloseViewCommand.Execute(null);
		}
	}
}
