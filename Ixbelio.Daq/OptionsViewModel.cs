/*
 * Options dialog that edits application settings and user file-naming options. Setting
 * SettingsFile saves the application settings at once. OnStartup is held in a field and written
 * back only by Continue or a successful SaveSettings. Underscore and UserString write straight
 * into UserOptions, and the discovery address and port go into application settings without a
 * save. Continue stores the startup flag, saves application settings and writes UserOptions to the
 * current settings file before closing. The load and save commands pick a file through a dialog
 * and show an error message when the file operation fails.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Windows.Input;
    using System.IO;
    using System.Net;

    using Ixbelio.Framework;

    using Microsoft.Win32;
    using Ixbelio.WpfControls;

    public class OptionsViewModel : OkCancelViewModel
    {
        #region FIELDS

        private RelayCommand _loadSettingsCommand,  _saveSettingsCommand;
        /// <summary>
        /// Read from the stored setting when the view model is created. Edits stay local until
        /// Continue or SaveSettings copies them back.
        /// </summary>
        private bool _onStartup = Ixbelio.Daq.Properties.Settings.Default.loadOnStartup;

        #endregion FIELDS

        #region METHODS

        public OptionsViewModel() 
        {
            Name = "Options";
        }

        #endregion METHODS

        #region PROPERTIES

        public string SettingsFile
        {
            get
            {
                return Ixbelio.Daq.Properties.Settings.Default.settingsFile;
            }

            set
            {
                // Persisted at once, so a path chosen in LoadSettings or SaveSettings is kept in
                // application settings without going through Continue.
                Ixbelio.Daq.Properties.Settings.Default.settingsFile = value;
                NotifyPropertyChanged("SettingsFile");
                Ixbelio.Daq.Properties.Settings.Default.Save();
            }
        }

        public bool OnStartup
        {
            get { return _onStartup; }
            set
            {
                _onStartup = value;
                NotifyPropertyChanged("OnStartup");
            }
        }

        public bool Underscore
        {
            get { return UserOptions.FileUnderscore; }
            set
            {
                // Changes UserOptions in memory immediately. The change reaches a file only when
                // UserOptions.Save runs in Continue or SaveSettings.
                UserOptions.FileUnderscore = value;
                NotifyPropertyChanged("Underscore");
            }
        }

        public bool UserString
        {
            get { return UserOptions.FileUserString; }
            set
            {
                UserOptions.FileUserString = value;
                NotifyPropertyChanged("UserString");
            }
        }

        /// <summary>
        /// Address that device searches send the discovery request to (the network's broadcast address)
        /// </summary>
        public IPAddress DiscoveryAddress
        {
            // Parsed on every read, so IPAddress.Parse throws FormatException if the stored text
            // is not a valid address.
            get { return IPAddress.Parse(Ixbelio.Daq.Properties.Settings.Default.discoveryAddress); }
            // Not saved here. The value persists only when a later Settings.Default.Save runs, as
            // in Continue.
            set { Ixbelio.Daq.Properties.Settings.Default.discoveryAddress = value.ToString(); }
        }

        public int DiscoveryPort
        {
            get { return Ixbelio.Daq.Properties.Settings.Default.discoveryPort; }
            // Like the address, this is kept only until the next Settings.Default.Save.
            set { Ixbelio.Daq.Properties.Settings.Default.discoveryPort = value; }
        }

        public ICommand LoadSettingsCommand
        {
            get
            {
                if (_loadSettingsCommand == null)
                    _loadSettingsCommand = new RelayCommand(x => LoadSettings());

                return _loadSettingsCommand;
            }
        }

        public ICommand SaveSettingsCommand
        {
            get
            {
                if (_saveSettingsCommand == null)
                    _saveSettingsCommand = new RelayCommand(x => SaveSettings());

                return _saveSettingsCommand;
            }
        }

        #endregion PROPERTIES

        #region METHODS Overriden

        protected override void Continue()
        {
            Ixbelio.Daq.Properties.Settings.Default.loadOnStartup = _onStartup;
            Ixbelio.Daq.Properties.Settings.Default.Save();

            // No try/catch surrounds this save, unlike in SaveSettings. An exception leaves
            // Continue before CloseViewCommand runs, so the dialog stays open.
            UserOptions.Save(Ixbelio.Daq.Properties.Settings.Default.settingsFile);

            CloseViewCommand.Execute(null);
        }

        #endregion METHODS Overriden

        private void LoadSettings()
        {
            // file dialog
            var dlg = WindowController.CreateFileDialog(FileDialogType.Open);
            dlg.Title = "Settings file";
            // Opens in the current settings file's folder only when a path is stored, because
            // GetDirectoryName needs a non-empty path.
            if (!string.IsNullOrEmpty(SettingsFile)) dlg.InitialDirectory = System.IO.Path.GetDirectoryName(SettingsFile);
            dlg.DefaultExt = "xml";
            dlg.FilterIndex = 1;
            dlg.Filter = "XML file|*.xml|All files|*.*";
            // With CheckFileExists off, a name for a missing file passes the dialog and the
            // failure comes from UserOptions.Load, caught below.
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            var result = WindowController.ShowFileDialog(dlg);

            // A null or false result means the dialog was dismissed, and nothing changes.
            if (result != null && result.Value)
            {
                try
                {
                    UserOptions.Load(dlg.FileName);
                    // Updated only after Load succeeds, so a failed load keeps the previous path.
                    SettingsFile = dlg.FileName;
                }
                catch (Exception ex)
                {
                    WindowController.Show(new MessageViewModel(string.Format("Could not open the settings file:{0}{1}", Environment.NewLine, ex.Message), "Error", MessageButtons.OK, MessageIcon.Error));
                }
            }
        }

        private void SaveSettings()
        {
            var dlg = WindowController.CreateFileDialog(FileDialogType.Save);
            dlg.Title = "Settings file";
            if (!string.IsNullOrEmpty(Ixbelio.Daq.Properties.Settings.Default.settingsFile)) dlg.InitialDirectory = Path.GetDirectoryName(Ixbelio.Daq.Properties.Settings.Default.settingsFile);
            dlg.DefaultExt = "xml";
            dlg.FilterIndex = 1;
            dlg.Filter = "XML file|*.xml|All files|*.*";
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;

            // Repeats the directory choice above and also pre-fills the current file's name
            // without its extension, leaving DefaultExt to supply one.
            if(!string.IsNullOrEmpty(Ixbelio.Daq.Properties.Settings.Default.settingsFile))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(Ixbelio.Daq.Properties.Settings.Default.settingsFile);
                dlg.FileName = Path.GetFileNameWithoutExtension(Ixbelio.Daq.Properties.Settings.Default.settingsFile);
            }

            var result = WindowController.ShowFileDialog(dlg);

            if (result != null && result.Value)
            {
                try
                {
                    // The startup flag is committed here as well, so saving to a file also stores
                    // that choice without going through Continue.
                    Ixbelio.Daq.Properties.Settings.Default.loadOnStartup = _onStartup;
                    Ixbelio.Daq.Properties.Settings.Default.Save();

                    UserOptions.Save(dlg.FileName);
                    // The new path becomes the current settings file only after UserOptions.Save
                    // succeeds.
                    SettingsFile = dlg.FileName;
                }
                catch (Exception ex)
                {
                    WindowController.Show(new MessageViewModel(string.Format("Could not save the settings file:{0}{1}", Environment.NewLine, ex.Message), "Error", MessageButtons.OK, MessageIcon.Error));
                }
            }
        }
    }
}
