// Stand-in for the maker's shared library Es.Common, which can't be had: only what
// TortaVanConverter calls.
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Es.Common
{
    public static class EsApplication
    {
        private static string _supportAddress;

        /// <summary>
        /// Keeps the support address; the stand-in has no use for the other arguments.
        /// </summary>
        public static void Initialize(string supportAddress, object settings, bool option1, bool option2)
        {
            _supportAddress = supportAddress;
        }

        /// <summary>
        /// Shows each unhandled exception of the application's UI thread with the support address.
        /// </summary>
        public static void Register(Application application, bool option)
        {
            application.DispatcherUnhandledException += (sender, e) =>
            {
                MessageBox.Show($"{e.Exception.Message}\n\nСообщите об ошибке: {_supportAddress}", AssemblyInfo.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                e.Handled = true;
            };
        }

        public static void ShowWpfAboutBox(Window owner)
        {
            MessageBox.Show(owner, $"{AssemblyInfo.Title}\nВерсия {AssemblyInfo.Version}\nСборка от {AssemblyInfo.DateTime:dd.MM.yyyy}", "О программе");
        }
    }

    /// <summary>
    /// The entry assembly's title, version and build date.
    /// </summary>
    public static class AssemblyInfo
    {
        public static string Title => Assembly.GetEntryAssembly().GetName().Name;

        public static Version Version => Assembly.GetEntryAssembly().GetName().Version;

        /// <summary>
        /// The time the entry assembly's file was written.
        /// </summary>
        public static DateTime DateTime => File.GetLastWriteTime(Assembly.GetEntryAssembly().Location);
    }
}

namespace Es.Common.ViewModel
{
    public class Command : ICommand
    {
        private readonly Action _execute;

        public Command(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}
