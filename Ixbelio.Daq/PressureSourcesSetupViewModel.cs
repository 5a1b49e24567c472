/*
 * Edits the list of pressure controller definitions. Sources exposes the static
 * PressureSourcesInfo.Infos collection itself, so adding and removing change that shared list at
 * once, and bound views update through ObservableCollection. Continue writes the user options to
 * the settings file and closes the view.
 */
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Net;
using System.Windows.Input;
using Ixbelio.CommAsync;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    public class PressureSourcesSetupViewModel : OkCancelViewModel
    {
        private PressureSourceInfo _source;
        private RelayCommand _addCommand;
        private RelayCommand _removeCommand;

        public PressureSourcesSetupViewModel()
        {
            Name = "Pressure Controllers";
        }

        #region Properties

        public PressureSourceInfo Source
        {
            get { return _source; }
            set
            {
                // Reselecting the same item raises no change notification.
                if (_source == value) return;
                _source = value;
                NotifyPropertyChanged("Source");
            }
        }

        public ObservableCollection<PressureSourceInfo> Sources
        {
            get { return PressureSourcesInfo.Infos; }
        }

        public ICommand AddCommand
        {
            get
            {
                // Each command is created on first access and reused after that.
                if (_addCommand == null) _addCommand = new RelayCommand(x => AddSource());
                return _addCommand;
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                // Remove is enabled only while an item is selected.
                if (_removeCommand == null) _removeCommand = new RelayCommand(x => RemoveSource(Source), x => Source != null);
                return _removeCommand;
            }
        }

        #endregion

        #region Overrides

        protected override void Continue()
        {
            UserOptions.Save(Properties.Settings.Default.settingsFile);

            CloseViewCommand.Execute(null);
        }

        #endregion

        #region Object Methods

        private void AddSource()
        {
            // The number comes from the current count: with two entries, the new one is named
            // "#3". After a removal, a later name can repeat an existing one.
            var number = PressureSourcesInfo.Infos.Count + 1;
            
            var info = new PressureSourceInfo()
            {
                Interface = InterfaceType.Serial,
                Language = PressureSourceLanguage.CPC6000,

                UserName = string.Format("Pressure Controller #{0}", number.ToString()),
                Channel = 'A',
                SerialPort = PressureSourceInfoControl.GetDefaultSerialPort(),
                Parity = Parity.None,
                DataBits = 8,
                BaudRate = 57600,
                StopBits = StopBits.One,
                IPAddress = new IPAddress(0L),
                Port = 0,
            };

            // add source to lists.
            PressureSourcesInfo.Infos.Add(info);
        }

        private void RemoveSource(PressureSourceInfo source)
        {
            // ObservableCollection.Remove leaves the list unchanged when the item is not in it.
            PressureSourcesInfo.Infos.Remove(source);

        }

        #endregion
    }
}
