using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Abstractions;

namespace CyroTo.UI.Wpf.Mvvm
{
    /// <summary>
    /// Base of the view models: change notification, language change (IChangeLang → OnChangeLang),
    /// panel load (ILoad → LoadPanelCore) and the dispose pattern.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged, IChangeLang, ILoad, IDisposable
    {
        protected bool disposedValue;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs from the stored one.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// As SetProperty, and runs onChanged after the change is raised.
        /// </summary>
        protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
        {
            if (!SetProperty(ref storage, value, propertyName))
                return false;

            onChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged even when the value is unchanged.
        /// </summary>
        protected virtual void SetPropertyForce<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            storage = value;
            RaisePropertyChanged(propertyName);
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        void IChangeLang.ChangeLang(SettingChangedEventArgs e)
        {
            OnChangeLang(e);
        }

        protected virtual void OnChangeLang(SettingChangedEventArgs e)
        {
        }

        void ILoad.LoadPanel()
        {
            LoadPanelCore();
        }

        protected virtual void LoadPanelCore()
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
