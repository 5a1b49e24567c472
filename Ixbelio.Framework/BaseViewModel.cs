/*
 * Gives view models a Name whose every assignment raises PropertyChanged, even when the value is
 * unchanged, plus a NotifyPropertyChanged helper that derived setters call with no argument so
 * that their own property name is sent.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixbelio.Framework
{
    /// <summary>
    /// Base of all view models: a name and property change notification.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        private string _name;

        public virtual string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                NotifyPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
