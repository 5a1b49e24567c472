using System;
using System.Threading.Tasks;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Shown when an MS903x refuses the connection: OK connects again, Cancel gives up.
    /// </summary>
    public class Reconnect903xViewModel : OkCancelAsyncViewModel
    {
        private readonly PressureSourceInfo _info;
        private string _error;

        public Reconnect903xViewModel(PressureSourceInfo info)
        {
            Name = "Reconnect " + info.UserName;
            _info = info;
        }

        /// <summary>
        /// Gets the connected pressure source; null until connected
        /// </summary>
        public PressureSource Source { get; private set; }

        /// <summary>
        /// Gets why the last try failed
        /// </summary>
        public string Error
        {
            get { return _error; }
            private set
            {
                _error = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// On failure the window stays open with Error set, so OK can be pressed again; Source
        /// stays null until a connection succeeds.
        /// </summary>
        protected override async Task ContinueAsync()
        {
            try
            {
                Source = await PressureSource.CreatePressureSource(_info);
                // The window closes only after Source is set, so a caller reading Source after
                // close gets the connection.
                CloseViewCommand.Execute(null);
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }
    }
}
