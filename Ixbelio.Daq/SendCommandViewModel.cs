using Ixbelio.Framework;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Sends one command line to the device and gathers the reply lines as Response.
    /// </summary>
    public class SendCommandViewModel : BaseViewModel
    {
        public SendCommandViewModel(CommDevice device)
        {
            _device = device;
        }

        #region Private fields

        private CommDevice _device;
        private string _command;
        private string _response;
        private bool _startedString = false;
        private bool _busy = false;
        private RelayCommand _sendCommand;

        #endregion

        #region Properties

        public string Command
        {
            get { return _command; }
            set
            {
                // A new command clears the previous response.
                if (_command == value) return;
                _command = value;
                NotifyPropertyChanged("Command");
                NotifyPropertyChanged("CanSend");
                Response = null;
                NotifyPropertyChanged("HasResponse");
            }
        }

        public string Response
        {
            get { return _response; }
            set
            {
                if (_response == value) return;
                _response = value;
                NotifyPropertyChanged("Response");
                NotifyPropertyChanged("HasResponse");
            }
        }

        public bool CanSend
        {
            get { return !String.IsNullOrWhiteSpace(Command); }
        }

        public bool HasResponse
        {
            get { return !String.IsNullOrWhiteSpace(Response); }
        }

        public bool Enabled
        {
            get { return !_busy; }
            private set
            {
                if (_busy == value) return;
                _busy = !value;
                NotifyPropertyChanged("Enabled");
            }
        }

        public ICommand SendCommand
        {
            get
            {
                // Created on first use; CanExecute follows CanSend.
                if (_sendCommand == null) _sendCommand = new RelayCommand(async x => await SendAsync(), x => CanSend);
                return _sendCommand;
            }
        }


        #endregion

        #region Object Methods

        private async Task SendAsync()
        {
            // Ignores a second send while one is still in progress.
            if (_busy) return;
            _busy = true;
            NotifyPropertyChanged("Enabled");
            _startedString = false;
            int tries = 0;
            StringBuilder sb = new StringBuilder();

            // send command
            try
            {
                await _device.Comm.Stream.SendLineAsync(Command);
            }
            catch (Exception ex)
            {
                // A send failure shows the exception message as the response and re-enables the
                // view without reading.
                Response = ex.Message;
                _busy = false;
                NotifyPropertyChanged("Enabled");
                return;
            }
            // Once a line has arrived, the first timeout or exception ends the read. Before that,
            // each failure reconnects and retries. The loop stops after 21 tries, roughly 10.5 s
            // of 500 ms timeouts plus reconnect time.
            while (true)
            {
                try
                {
                    tries++;
                    // Each read races a 500 ms timer; a line reading exactly "!TIMEOUT" counts as
                    // a timeout.
                    var task = await Task.WhenAny(TimeoutTask(500), _device.Comm.Stream.GetLineAsync());
                    // check if we timed-out
                    if (task.Result == "!TIMEOUT") throw new TimeoutException("Reading stream timed-out");

                    // Empty lines are skipped and do not count as the start of a response.
                    if (task.Result != "")
                    {
                        _startedString = true;
                        sb.AppendLine(task.Result);
                    }
                }
                // should get exception which will tell us we timedout or we are disposed.
                catch (Exception)
                {
                    // if we have a string we were processing then we either got what we needed or we timedout so we need to reconnect.
                    if (_startedString) break;

                    // we timed-out before getting anything try to reconnect to refresh related streams and keep communication going.
                    try
                    {
                        await _device.Comm.Stream.ReconnectAsync();
                    }
                    catch (Exception)
                    {
                        // dont worry about if it fails we just want to make sure we created the stream and everything is ready
                        // if failed it should come back
                    }
                    if (tries > 20) break;
                }
            }

            // Reconnects after a response, as the loop does after timeouts.
            if (_startedString)
            {
                // as above: a failed reconnect does not undo the response received
                try { await _device.Comm.Stream.ReconnectAsync(); }
                catch (Exception) { }
            }

            // remove the last seperator to keep things clean.
            var seperatorLength = Environment.NewLine.Length;
            if (sb.Length > seperatorLength) sb.Remove(sb.Length - seperatorLength, seperatorLength);

            // set response
            Response = sb.Length > 0 ? sb.ToString() : "Command timed-out";

            _startedString = false;
            _busy = false;
            NotifyPropertyChanged("Enabled");
        }

        private async Task<string> TimeoutTask(int delayTime)
        {
            await Task.Delay(delayTime);
            return "!TIMEOUT";
        }
        #endregion
    }
}
