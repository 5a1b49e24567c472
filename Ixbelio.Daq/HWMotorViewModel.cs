/*
 * Presents a motor on a communication device with two preset positions, using caller-supplied
 * delegates to move it and to read its position. Pos0Command and Pos1Command move to those
 * presets. MotorStatus shows the reported position as text, "Moving..." while a move runs, or an
 * empty string after a communication failure. Update and each move reconnect the device stream
 * whenever the status ends up empty.
 */
using Ixbelio.Framework;
using Ixbelio.Utilities;
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using System.IO;

namespace Ixbelio.Daq
{
    public class HWMotorViewModel<T> : HWViewModel
        where T : struct, IComparable
    {
        /// <summary>
        /// The move delegate returns the position reached, which becomes the status text.
        /// </summary>
        Func<T, Task<T>> _moveMotor;
        Func<Task<T>> _getMotorPosition;
        string _motorStatus;
        public HWMotorViewModel(CommDevice device, Func<T, Task<T>> MoveMotor, Func<Task<T>> GetMotorPos, T pos0, T pos1, string name)
        {
            this.Name = name;
            this.Device = device;
            _moveMotor = MoveMotor;
            _getMotorPosition = GetMotorPos;
            Pos0 = pos0;
            Pos1 = pos1;
        }

        /// <summary>
        /// Sets the field directly, so no change notification is raised for this first status.
        /// </summary>
        public override async Task InitializeAsync()
        {
            var motorPos = await _getMotorPosition();
            _motorStatus = motorPos.ToString();
        }

        public CommDevice Device { get; private set; }
        public T Pos0 { get; private set; }
        public T Pos1 { get; private set; }
        public string MotorStatus
        {
            get { return _motorStatus; }
            protected set
            {
                // An equal value raises no notification.
                if(_motorStatus == value)
                    return;

                _motorStatus = value;
                NotifyPropertyChanged("MotorStatus");
            }
        }

        RelayCommand _pos0Command;
        public ICommand Pos0Command
        {
            get
            {
                if(_pos0Command == null)
                {
                    // Created once on first access and reused afterwards.
                    _pos0Command = new RelayCommand(async (x) => 
                        {  
                            await MoveMotor(Pos0);
                        });
                }
                return _pos0Command;
            }
        }

        RelayCommand _pos1Command;
        public ICommand Pos1Command
        {
            get
            {
                if(_pos1Command == null)
                {
                    _pos1Command = new RelayCommand(async (x) => 
                        {
                            await MoveMotor(Pos1);
                        });
                }
                return _pos1Command;
            }
        }

        /// <summary>
        /// InvalidOperationException, TimeoutException and IOException clear the status; any other
        /// exception propagates. An empty status, whatever its cause, then triggers a reconnect of
        /// the device stream through RepeatAsync.
        /// </summary>
        public override async Task Update()
        {
            try
            {
                var motorPos = await _getMotorPosition();
                MotorStatus = motorPos.ToString();
            }
            catch(InvalidOperationException)
            {
                MotorStatus = "";
            }
            catch(TimeoutException)
            {
                MotorStatus = "";
            }
            catch(IOException)
            {
                MotorStatus = "";
            }

            if(MotorStatus == "")
                await this.Device.Comm.RepeatAsync(() => { return this.Device.Comm.Stream.ReconnectAsync(); });
        }

        /// <summary>
        /// Shows "Moving..." while the move delegate runs, then the position it returns. Failures
        /// and reconnects follow the same rules as Update.
        /// </summary>
        private async Task MoveMotor(T pos)
        {
            try
            {
                MotorStatus = "Moving...";
                var motorPos = await _moveMotor(pos);
                MotorStatus = motorPos.ToString();
            }
            catch(InvalidOperationException)
            {
                MotorStatus = "";
            }
            catch(TimeoutException)
            {
                MotorStatus = "";
            }
            catch(IOException)
            {
                MotorStatus = "";
            }

            if(MotorStatus == "")
                await this.Device.Comm.RepeatAsync(() => { return this.Device.Comm.Stream.ReconnectAsync(); });
        }
    }
}
