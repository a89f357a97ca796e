/*
 * Connects the window's controls to a MainWindowViewModel set as its DataContext. The constructor
 * wires the event handlers first and only then assigns the view model, so ChangeViewModel runs for
 * the first view model too. ChangeViewModel copies the stored FTP password into the password box,
 * and FtpPasswordChanged writes edits back. WPF's PasswordBox.Password is not a dependency
 * property, so it is kept in sync by these events. Grid selections, double-clicks, button clicks
 * and dropped files are handed to the view model or its FTP part.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TortaVanConverter.Ftp;

namespace TortaVanConverter
{
    public partial class MainWindow
    {
        public MainWindowViewModel ViewModel => DataContext as MainWindowViewModel;

        public MainWindow()
        {
            InitializeComponent();

            ftpFilesGrid.SelectionChanged += FtpFilesGridSelectionChanged;
            ftpFilesGrid.MouseDoubleClick += FtpFilesGridDoubleClick;
            ftpPasswordBox.PasswordChanged += FtpPasswordChanged;

            // Subscribing before DataContext is assigned on the next line lets ChangeViewModel see
            // the initial view model.
            DataContextChanged += ChangeViewModel;
            DataContext = new MainWindowViewModel();
        }

        void ChangeViewModel(object sender, DependencyPropertyChangedEventArgs e)
        {
            // ViewModel is null whenever DataContext is not a MainWindowViewModel, so nothing is
            // copied in that case.
            if (ViewModel == null)
            {
                return;
            }

            // Setting Password raises PasswordChanged, which writes the same value back to the
            // view model.
            ftpPasswordBox.Password = ViewModel.Ftp.Password;
        }

        void FtpPasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel.Ftp.Password = ftpPasswordBox.Password;
        }

        void FtpFilesGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItems = ftpFilesGrid.SelectedItems.Cast<FileDirectoryInfo>().ToList();
            ViewModel?.Ftp.AddToSelectedFiles(selectedItems);
        }

        void FtpAddButtonClick(object sender, RoutedEventArgs e)
        {
            var list = ftpFilesGrid.SelectedItems.Cast<FileDirectoryInfo>().ToList();
            ViewModel.Ftp.AddToDownloaded(list);
        }

        void FtpFilesGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // SelectedItem is cast with "as", so the item passed is null when nothing is selected
            // or the item has another type.
            ViewModel.Ftp.AddToDownloaded(ftpFilesGrid.SelectedItem as FileDirectoryInfo, true);
        }

        void RemoveButtonClick(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot of the selection before any item is removed from the view
            // model's list.
            var selectedItems = filesGrid.SelectedItems.Cast<FileViewModel>().ToList();
            (DataContext as MainWindowViewModel)?.RemoveFiles(selectedItems);
        }

        void ExitButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            string[] fileNames;
            try
            {
                // Any exception while reading or casting the drop data ends the handler without
                // adding files.
                fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
            }
            catch
            {
                return;
            }
            
            var vm = DataContext as MainWindowViewModel;
            if (vm == null)
            {
                return;
            }
            vm.AddFiles(fileNames);
        }
    }
}
