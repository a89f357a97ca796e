using System.ComponentModel;

namespace TortaVanConverter
{
    /// <summary>
    /// Базовая вью-модель
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Уведомить об изменении свойства
        /// </summary>
        /// <param name="propertyName">Имя свойства, которое изменилось</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // With no subscribers nothing is raised; a null or empty name tells WPF bindings that
            // all properties changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        }
    }
}
