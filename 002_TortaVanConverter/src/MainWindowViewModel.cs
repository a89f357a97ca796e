/*
 * Manages the list of archive files to convert, the output format, the destination and download
 * folders, and the FTP settings. The constructor creates the commands, restores the saved State
 * through AppStart, and subscribes to application exit, which writes the State back. It also
 * subscribes to FTP file notifications, which add files to the list on the UI thread. Whenever the
 * files, format or folders change, UpdateConvertEnabled recomputes whether conversion and download
 * are possible. Conversion and FTP download run on thread-pool tasks. AddFilesEnabled is false
 * during a run and restored in a finally block. Each loop polls App.Wait(0, false) and marks the
 * remaining files with App.OperationStopped once it returns true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TortaVan.Converters;
using TortaVanConverter.Ftp;
using Microsoft.Win32;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace TortaVanConverter
{
    public class MainWindowViewModel : BaseViewModel
    {
        public const string ComtradeConst = "COMTRADE";
        public const string CSVSemicolon = "CSV (Разделитель ;)";
        public const string CSVComma = "CSV (Разделитель ,)";
        public const string CSVTab = "CSV (Разделитель TAB)";
        /// <summary>
        /// The filter lists about a thousand extensions, so it is built once per type and shared.
        /// </summary>
        private static readonly string OpenFileDialogFilter = CreateOpenFileDialogFilter();

        /// <summary>
        /// This is the dispatcher of the thread that constructs the view model. AddFtpFile uses it
        /// to add FTP files to Files from other threads.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        private readonly FtpViewModel _ftpViewModel = new FtpViewModel();

        /// <summary>
        /// This flag starts true and is false while files are being added, converted or downloaded.
        /// The public enable flags are combined with it.
        /// </summary>
        private bool _addFilesEnabled = true;
        private string _convertType;
        /// <summary>
        /// These two flags hold only the result of the last UpdateConvertEnabled scan.
        /// DownloadEnabled and ConvertEnabled also require AddFilesEnabled.
        /// </summary>
        private bool _downloadEnabled;
        private bool _convertEnabled;

        public MainWindowViewModel()
        {
            // Files must exist before ConvertType is assigned below, because that setter calls
            // UpdateConvertEnabled, which iterates Files.
            Files = new ObservableCollection<FileViewModel>();
            AddFilesCommand = new Es.Common.ViewModel.Command(AddFiles);
            RemoveAllFilesCommand = new Es.Common.ViewModel.Command(RemoveAllFiles);
            StartConvertCommand = new Es.Common.ViewModel.Command(StartConvert);
            ChangeDestinationDirCommand = new Es.Common.ViewModel.Command(ChangeDestinationDir);
            OpenDestinationDirCommand = new Es.Common.ViewModel.Command(OpenDestinationDir);
            ChangeFtpDirCommand = new Es.Common.ViewModel.Command(ChangeFtpDir);
            OpenFtpDirCommand = new Es.Common.ViewModel.Command(OpenFtpDir);
            ClearFtpDirCommand = new Es.Common.ViewModel.Command(ClearFtpDir);
            StartConvertWithFtpCommand = new Es.Common.ViewModel.Command(StartConvertWithFtp);
            CancelCommand = new Es.Common.ViewModel.Command(Cancel);
            ShowAboutWindowCommand = new Es.Common.ViewModel.Command(ShowAboutWindow);
            ConvertType = ConvertTypes.First();
            _dispatcher = Dispatcher.CurrentDispatcher;
            Application.Current.Exit += AppExit;
            Files.CollectionChanged += FilesCollectionChanged;
            Title = $"TortaVanConverter {Es.Common.AssemblyInfo.Version} ({Es.Common.AssemblyInfo.DateTime:dd.MM.yyyy})";
            // AppStart overrides the default ConvertType chosen above with the saved one.
            AppStart();

            Ftp.AddFtpFile += AddFtpFile;
        }

        public List<string> ConvertTypes { get; } = new List<string>
                                                    {
                                                        ComtradeConst,
                                                        CSVSemicolon,
                                                        CSVComma,
                                                        CSVTab
                                                    };

        /// <summary>
        /// The position in this list is the LineArchiveTypeId: index 0 means
        /// ConverterStatic.WritePhasorValues is true, and index 1 means it is false.
        /// </summary>
        public List<string> LineArchiveTypes { get; } = new List<string> { "Векторные измерения", "Аналоговые значения" };
        public FtpViewModel Ftp => _ftpViewModel;

        public bool AddFilesEnabled
        {
            get => _addFilesEnabled;
            // Besides notifying the dependent properties, turning the flag off calls
            // App.ResetHandler before a run starts polling App.Wait. Turning it back on rescans
            // the files, since they may have changed during the run.
            private set
            {
                _addFilesEnabled = value;
                OnPropertyChanged(nameof(AddFilesEnabled));
                OnPropertyChanged(nameof(FilesIsReadOnly));
                OnPropertyChanged(nameof(DownloadEnabled));
                OnPropertyChanged(nameof(ConvertEnabled));
                if (!value)
                {
                    App.ResetHandler();
                }
                else
                {
                    UpdateConvertEnabled();
                }
            }
        }

        public bool FilesIsReadOnly => !AddFilesEnabled;

        public bool DownloadEnabled => AddFilesEnabled && _downloadEnabled;
        public bool ConvertEnabled => AddFilesEnabled && _convertEnabled;

        public ObservableCollection<FileViewModel> Files { get; }

        public string DestinationDir
        {
            get => PathManager.DestinationDirectory;
            set
            {
                try
                {
                    // Path.GetFullPath makes a relative value absolute against the current
                    // directory. If the value is null or invalid, the exception is swallowed and
                    // the previous directory stays, yet the change notification and rescan still
                    // run.
                    PathManager.DestinationDirectory = Path.GetFullPath(value);
                }
                catch { }
                OnPropertyChanged(nameof(DestinationDir));
                UpdateConvertEnabled();
            }
        }

        public string FtpDir
        {
            get => PathManager.FtpDirectory;
            set
            {
                try
                {
                    // FtpDir follows the same rule: a value Path.GetFullPath rejects leaves the
                    // old directory in place.
                    PathManager.FtpDirectory = Path.GetFullPath(value);
                }
                catch { }
                OnPropertyChanged(nameof(FtpDir));
                UpdateConvertEnabled();
            }
        }

        public string ConvertType
        {
            get => _convertType;
            set
            {
                _convertType = value;
                OnPropertyChanged(nameof(ConvertType));
                UpdateConvertEnabled();
            }
        }
        
        public int LineArchiveTypeId
        {
            // The stored flag maps to the index this way: true gives 0 and false gives 1. The
            // setter treats every value other than 0 as false.
            get => ConverterStatic.WritePhasorValues ? 0 : 1;
            set
            {
                ConverterStatic.WritePhasorValues = value == 0;
                UpdateConvertEnabled();
            }
        }
        
        public bool UseIntValues
        {
            get => ConverterStatic.UseIntValues;
            set
            {
                ConverterStatic.UseIntValues = value;
                OnPropertyChanged(nameof(UseIntValues));
            }
        }

        // Комманды

        public ICommand AddFilesCommand { get; }
        public ICommand RemoveAllFilesCommand { get; }
        public ICommand StartConvertCommand { get; }
        public ICommand StartConvertWithFtpCommand { get; }
        public ICommand ChangeDestinationDirCommand { get; }
        public ICommand OpenDestinationDirCommand { get; }
        public ICommand ChangeFtpDirCommand { get; }
        public ICommand OpenFtpDirCommand { get; }
        public ICommand ClearFtpDirCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ShowAboutWindowCommand { get; }
        public string Title { get; }

        void ShowAboutWindow()
        {
            Es.Common.EsApplication.ShowWpfAboutBox(Application.Current.MainWindow);
        }

        void AppStart()
        {
            // The saved format passes through GetConvertType, so an unknown value falls back to
            // COMTRADE. Each setter here triggers its own rescan.
            var state = State.Current;
            ConvertType = GetConvertType(state.ConvertType);
            DestinationDir = state.DestinationDir;
            FtpDir = state.FtpDir;
            LineArchiveTypeId = state.LineArchiveTypeId;
            _ftpViewModel.Address = state.FtpParameters.Address;
            _ftpViewModel.Login = state.FtpParameters.Login;
            _ftpViewModel.Password = state.FtpParameters.Password;
            _ftpViewModel.StartConvert = state.FtpParameters.StartConvert;
        }

        void AppExit(object sender, ExitEventArgs e)
        {
            // Calling App.SetHandler first makes App.Wait(0, false) return true, so running loops
            // stop. The current settings are then stored in State and serialized.
            App.SetHandler();
            State.Current = new State
                            {
                                ConvertType = ConvertType,
                                DestinationDir = DestinationDir,
                                FtpDir = FtpDir,
                                LineArchiveTypeId = LineArchiveTypeId,
                                FtpParameters = new FtpParametersInfo
                                                {
                                                    Address    = _ftpViewModel.Address,
                                                    Login      = _ftpViewModel.Login,
                                                    Password   = _ftpViewModel.Password,
                                                    StartConvert = _ftpViewModel.StartConvert
                                                }
                            };
            State.Serialize();
        }
        

        void FilesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateConvertEnabled();
        }

        void UpdateConvertEnabled()
        {
            // Both flags are reset and then set by the scan. The loop stops as soon as both are
            // true. For example, with file A convertible but already downloaded and file B not
            // downloaded, A sets the convert flag and B sets the download flag.
            _downloadEnabled = false;
            _convertEnabled = false;
            var ext = GetExtension(ConvertType);
            var sep = GetSeparator(ConvertType);
            foreach (var f in Files)
            {
                if(_downloadEnabled && _convertEnabled)
                    break;
                if (f.CanConvert(ext, sep))
                {
                    _convertEnabled = true;
                }
                if (!f.IsDownloaded)
                {
                    _downloadEnabled = true;
                }
            }
            OnPropertyChanged(nameof(ConvertEnabled));
            OnPropertyChanged(nameof(DownloadEnabled));
        }

        private void RemoveAllFiles()
        {
            Files.Clear();
        }

        void Cancel()
        {
            // SetHandler makes the next App.Wait(0, false) poll in the conversion and download
            // loops return true, which stops them.
            App.SetHandler();
        }

        void AddFtpFile(object sender, FtpFileEventArgs e)
        {
            var fvm = new FileViewModel(e.FtpFile);
            // Duplicates are matched by FTP path, so one remote file is listed only once. Invoke
            // blocks this thread until the UI thread has checked and added the file.
            _dispatcher.Invoke(() =>
            {
                if (!ContainsFtpPath(fvm.ArchiveInfo.FtpPath))
                {
                    Files.Add(fvm);
                }
            });
        }

        void StartConvertWithFtp()
        {
            // The flag is cleared before the task starts, so the controls are disabled and the
            // stop handler is reset before any polling.
            AddFilesEnabled = false;
            Task.Run(TryConvertWithFtp);
        }

        /// <summary>
        /// Any error from the download stops the run: it is logged and the files still waiting show
        /// a download error; finally always enables the controls again.
        /// </summary>
        void TryConvertWithFtp()
        {
            // Only files that came from FTP and are not yet downloaded are taken. ToList fixes the
            // set before any status changes.
            var fvmList = Files.Where(x => x.FtpFile != null && !x.IsDownloaded).ToList();
            try
            {
                DownloadFromFtp(fvmList);
            }
            catch (Exception ex)
            {
                // Files already processed keep their status; only those still showing the waiting
                // status are marked with the download error.
                foreach (var fvm in fvmList.Where(x => x.Status == "Ожидание..."))
                {
                    fvm.Status = "Ошибка скачивания";
                }
                Log.Add(ex);
                return;
            }
            finally
            {
                AddFilesEnabled = true;
            }
        }

        // Get, download .bin files

        void DownloadFromFtp(List<FileViewModel> fvmList)
        {
            foreach (var fvm in fvmList)
            {
                // Every file gets the waiting status up front; this is what the error handler in
                // TryConvertWithFtp looks for.
                fvm.Status = "Ожидание...";
            }
            bool stopped = false;
            var ext = GetExtension(ConvertType);
            var sep = GetSeparator(ConvertType);
            // Files are grouped by the host of their FTP address, in the order they appear. new
            // Uri throws on a relative or malformed address, and the catch in TryConvertWithFtp
            // then ends the run.
            var dictionary = new Dictionary<string, List<FileViewModel>>();
            foreach (var fvm in fvmList)
            {
                var uri = new Uri(fvm.FtpFile.Adress);
                var host = uri.Host;
                if (dictionary.ContainsKey(host))
                {
                    dictionary[host].Add(fvm);
                }
                else
                {
                    dictionary.Add(host, new List<FileViewModel> { fvm });
                }
            }

            var tasks = new List<Task>();
            // The host groups are processed in parallel, while the files within one group are
            // downloaded one after another. Once a poll of App.Wait returns true, the shared
            // stopped flag causes later files to be marked with App.OperationStopped instead of
            // downloaded.
            Parallel.ForEach(dictionary, x =>
                                         {
                                             var list = x.Value;
                                             var c = list.Count;
                                             for (int i = 0; i < c; i++)
                                             {
                                                 var fvm = list[i];
                                                 if (stopped)
                                                 {
                                                     fvm.Status = App.OperationStopped;
                                                     continue;
                                                 }
                                                 fvm.TryDownload();
                                                 if (App.Wait(0, false))
                                                 {
                                                     stopped = true;
                                                 }
                                                 // With the FTP StartConvert option on, each
                                                 // downloaded file that can be converted starts
                                                 // converting at once while downloads continue. The
                                                 // lock is needed because several host loops add to
                                                 // the same list.
                                                 if (Ftp.StartConvert && !stopped &&  fvm.CanConvert(ext, sep))
                                                 {
                                                     var task = StartTryConvertFile(fvm, sep);
                                                     lock (tasks)
                                                     {
                                                         tasks.Add(task);
                                                     }
                                                 }
                                             }
                                         });
            // Parallel.ForEach returns only after every host group has finished, so this then
            // waits for all conversions started along the way.
            Task.WaitAll(tasks.ToArray());
        }

        // Select, open destination dir

        private void ChangeDestinationDir()
        {
            using (var fbd = new FolderBrowserDialog {SelectedPath = DestinationDir})
            {
                // The folder changes only when the dialog returns OK; the dialog is disposed in
                // both cases.
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    DestinationDir = fbd.SelectedPath;
                }
            }
        }

        private void OpenDestinationDir()
        {
            try
            {
                if (Directory.Exists(DestinationDir))
                {
                    // Passing a directory path to Process.Start opens it in the shell. Any failure
                    // is ignored, and nothing happens if the folder is missing.
                    System.Diagnostics.Process.Start(DestinationDir);
                }
            }
            catch
            {
            }
        }


        // Set, open ftp dir

        private void ChangeFtpDir()
        {
            using (var fbd = new FolderBrowserDialog {SelectedPath = FtpDir})
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    FtpDir = fbd.SelectedPath;
                }
            }
        }

        private void OpenFtpDir()
        {
            try
            {
                if (Directory.Exists(FtpDir))
                {
                    System.Diagnostics.Process.Start(FtpDir);
                }
            }
            catch
            {
            }
        }

        private void ClearFtpDir()
        {
            try
            {
                if (Directory.Exists(FtpDir))
                {
                    // The folder is deleted with all of its contents and then recreated empty. If
                    // it does not exist, nothing is done, and errors are ignored. The finally
                    // block rescans in every case.
                    Directory.Delete(FtpDir, true);
                    Directory.CreateDirectory(FtpDir);
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                UpdateConvertEnabled();
            }
        }

        // Converting .bin to files

        void StartConvert()
        {
            AddFilesEnabled = false;
            Task.Run(ConvertAll);
        }

        void ConvertAll()
        {
            try
            {
                Convert(Files);
            }
            finally
            {
                AddFilesEnabled = true;
            }
        }

        void Convert(IList<FileViewModel> files)
        {
            // The count is read once, and files are fetched by index. Files that cannot be
            // converted to the chosen format are skipped both when marking them as waiting and
            // when starting tasks.
            int c = files.Count;
            var tasks = new List<Task>();
            var processorsCount = Environment.ProcessorCount;
            var ext = GetExtension(ConvertType);
            var sep = GetSeparator(ConvertType);
            foreach (var f in files)
            {
                if(f.CanConvert(ext, sep))
                    f.Status = "Ожидание...";
            }
            if (!Directory.Exists(DestinationDir))
            {
                // The destination folder is created if missing, before any conversion writes to
                // it.
                Directory.CreateDirectory(DestinationDir);
            }
            for (int i = 0; i < c; i++)
            {
                var file = files[i];
                if (!file.CanConvert(ext, sep))
                {
                    continue;
                }
                // Если достигнут лимит процессоров ждем завершения конвертации
                if (tasks.Count >= processorsCount)
                {
                    // At most ProcessorCount conversions run at once. For example, with 4
                    // processors and 6 files, the first 4 start. The fifth waits until WaitAny
                    // reports a finished task, whose slot is then removed.
                    var index = Task.WaitAny(tasks.ToArray());
                    if (index >= 0)
                    {
                        tasks.RemoveAt(index);
                    }
                }
                // The stop check runs before each start. Once it is true, every remaining
                // convertible file is marked with App.OperationStopped instead of started.
                if (App.Wait(0, false))
                {
                    file.Status = App.OperationStopped;
                    continue;
                }
                tasks.Add(StartTryConvertFile(file, sep));
            }

            Task.WaitAll(tasks.ToArray());
        }

        Task StartTryConvertFile(FileViewModel file, string separator)
        {
            // ConvertType is read when each task starts. The CSV formats pass their separator to
            // the file, and COMTRADE ignores it. An unknown type throws InvalidOperationException,
            // which ends ConvertAll after its finally block restores the controls.
            switch (ConvertType)
            {
                case ComtradeConst:
                    return Task.Run(file.TryConvertToComtrade);

                case CSVSemicolon:
                case CSVComma:
                case CSVTab:
                    file.CSVSeparator = separator;
                    return Task.Run(file.TryConvertToCsv);

                default:
                    throw new InvalidOperationException("Не задан тип выходного файла");
            }
        }

        string GetExtension(string convertType)
        {
            // COMTRADE maps to the CFG extension, and every other value maps to CSV.
            if (convertType == ComtradeConst)
            {
                return ConverterStatic.CFG;
            }
            return ConverterStatic.CSV;
        }

        string GetSeparator(string convertType)
        {
            switch (convertType)
            {
                case CSVSemicolon:
                    return ";";

                case CSVComma:
                    return ",";

                case CSVTab:
                    return "\t";

                // COMTRADE and any unknown value also get ";", so callers always receive a
                // separator.
                default:
                    return ";";
            }
        }

        string GetConvertType(string convertType)
        {
            // Only the four known format names are kept. Anything else, including null, becomes
            // COMTRADE.
            if (convertType == ComtradeConst ||
                convertType == CSVSemicolon ||
                convertType == CSVComma ||
                convertType == CSVTab)
            {
                return convertType;
            }
            return ComtradeConst;
        }

        void AddFiles()
        {
            var dialog = new OpenFileDialog
                         {
                             Filter = OpenFileDialogFilter,
                             Multiselect = true
                         };
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true adds the chosen files.
            if (result == true)
            {
                AddFiles(dialog.FileNames);
            }
        }

        public void RemoveFiles(IList items)
        {
            // Items that are not FileViewModel are skipped.
            foreach (var item in items)
            {
                var fvm = item as FileViewModel;
                if (fvm != null)
                {
                    Files.Remove(fvm);
                }
            }
        }

        public void AddFiles(params string[] fileNames)
        {
            // Adding runs synchronously on the caller's thread. The controls are disabled for its
            // duration, and re-enabling them rescans the list.
            AddFilesEnabled = false;
            foreach (string fileName in fileNames)
            {
                TryAdd(fileName);
            }
            AddFilesEnabled = true;
        }

        bool TryAdd(string path)
        {
            // A path already in the list, as judged by CheckPath, is not added twice.
            if (ContainsPath(path))
            {
                return false;
            }
            FileViewModel fvm;
            try
            {
                // If FileViewModel cannot be built from the path, the exception is swallowed and
                // the file is skipped.
                fvm = new FileViewModel(path);
            }
            catch (Exception)
            {
                return false;
            }
            Files.Add(fvm);

            return true;
        }

        bool ContainsPath(string path)
        {
            return Files.Any(x => x.CheckPath(path));
        }

        bool ContainsFtpPath(string ftpPath)
        {
            // Entries are matched by FTP path through CheckFTP, so a remote file already listed is
            // not added again.
            return Files.Any(x => x.CheckFTP(ftpPath));
        }

        static string CreateOpenFileDialogFilter()
        {
            // The result is a description, then the patterns "*.bin" and ";*.000" through
            // ";*.999", then an all-files entry. D3 pads to three digits, so i = 7 gives ";*.007".
            // The capacity covers 1000 entries of six characters plus the text around them.
            var sb = new System.Text.StringBuilder("Файлы архивов (*.bin, *.[000-999])|*.bin", 6060);
            for (int i = 0; i < 1000; i++)
            {
                sb.Append($";*.{i:D3}");
            }
            sb.Append("|Все файлы (*.*)|*.*");
            return sb.ToString();
        }
    }
}
