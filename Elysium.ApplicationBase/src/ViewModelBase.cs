using System;
using System.ComponentModel;

namespace Elysium.ApplicationBase
{
    /// <summary>
    /// Base of every view model: a display name and property change notification.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        protected ViewModelBase()
        {
        }

        public virtual string DisplayName { get; protected set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Subclasses that hold resources release them here.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
