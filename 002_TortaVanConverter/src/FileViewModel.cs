/*
 * Wraps one archive file, local or on FTP, as a bindable row. ArchiveReader reads the file's
 * header into ArchiveInfo, FtpClient copies an FTP item into a folder under
 * PathManager.FtpDirectory, and the CSV or COMTRADE converter writes output under the destination
 * directory. The public Try methods show the progress bar, lock SyncObject while they work and
 * turn failures into a Status text. Progress events from the four helpers are rescaled into
 * ProgressValue and Status. Setting Status clears the link to the last output, so each successful
 * step sets the status first and then the output path and link.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Es.Common.ViewModel;
using TortaVan;
using TortaVan.Converters;
using TortaVan.FTP;
using TortaVanConverter.Ftp;

namespace TortaVanConverter
{
    public class FileViewModel: BaseViewModel
    {
        private readonly ArchiveReader _reader = new ArchiveReader();
        private readonly ConverterToComtrade _comtrade = new ConverterToComtrade();
        private readonly ConverterToCsv _csv = new ConverterToCsv();
        private readonly FtpClient _ftpClient = new FtpClient();
        /// <summary>
        /// Set only by the FTP constructor and null for local files. Download and CheckDownloaded
        /// read it, so they apply only to FTP items.
        /// </summary>
        private readonly TortaVanConverter.Ftp.FileDirectoryInfo _ftpFileInfo;
        /// <summary>
        /// Empty for local files. For FTP items it is the name of the folder holding the downloaded
        /// copy plus "_", and it is passed to the converters and GetOutFileName as a prefix for
        /// output names.
        /// </summary>
        private readonly string _namePrefix = "";
        /// <summary>
        /// Null for local files. For FTP items it is the first path segment of FullName with ':'
        /// replaced by '_', so "host:21/arc/a.dat" gives "host_21". GetDestinationDir uses it to
        /// choose the output folder.
        /// </summary>
        private readonly string _hostDirName;

        private string _status;
        private object _syncObject;
        private bool _progressCanClick;
        private bool _progressClicked;
        private Visibility _visibleProgressBar = Visibility.Collapsed;
        /// <summary>
        /// Full path of the last converted output. The Status setter empties it. OpenConvertedFile
        /// and CanConvert read it.
        /// </summary>
        private string _convertedPath;
        private double _progressValue;
        private bool _isSelected;
        private string _outFile;
        /// <summary>
        /// True by default, so local files count as present. The FTP constructor recomputes it
        /// through CheckDownloaded.
        /// </summary>
        private bool _downloaded = true;
        /// <summary>
        /// The WritePhasorValues setting used by the last conversion. CanConvert compares it with
        /// the current setting to decide whether an existing output is stale.
        /// </summary>
        private bool _writePhasorValues;

        public ArchiveFile ArchiveInfo { get; private set; }
        /// <summary>
        /// Shows the FTP path when there is one, otherwise the full local path.
        /// </summary>
        public string FileName => string.IsNullOrWhiteSpace(ArchiveInfo.FtpPath) ? Path.GetFullPath(ArchiveInfo.FileName) : ArchiveInfo.FtpPath;
        public string Device => ConverterStatic.GetDeviceName(ArchiveInfo.Device);
        public string SerialNumber => ArchiveInfo.SerialNumber;
        /// <summary>
        /// Takes the "ver" group matched by VersionReg and treats a null Version as empty. With no
        /// match the group's Value is empty, so the result is "".
        /// </summary>
        public string Version => ConverterStatic.VersionReg.Match(ArchiveInfo.Version ?? "").Groups["ver"].Value;
        public string Date => ArchiveInfo.Date;
        public TortaVanConverter.Ftp.FileDirectoryInfo FtpFile => _ftpFileInfo;

        /// <summary>
        /// "?" when the local file is missing. Otherwise one of two labels, chosen by IsAdcArchive.
        /// </summary>
        public string ArchiveType => Exist ? (ArchiveInfo.IsAdcArchive ? "Аварийный" : "Линейный") : "?";
        public string Status
        {
            get { return _status; }
            // Each new status turns the output link off (which also resets ProgressClicked) and
            // empties _convertedPath and OutFile. The progress handlers set Status on every event,
            // so the link is off during any running step.
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));

                ProgressCanClick = false;
                _convertedPath = "";
                OutFile = "";
            }
        }

        public double ProgressValue
        {
            get { return _progressValue; }
            private set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        public Visibility VisibleProgressBar
        {
            get { return _visibleProgressBar; }
            private set
            {
                _visibleProgressBar = value;
                OnPropertyChanged(nameof(VisibleProgressBar));
            }
        }

        public string CSVSeparator { get; set; }

        /// <summary>
        /// Created lazily per instance when nothing was assigned. Assigning one object to several
        /// view models makes their Try methods wait for each other.
        /// </summary>
        public object SyncObject
        {
            get { return _syncObject ?? (_syncObject = new object()); }
            set { _syncObject = value; }
        }

        public bool ProgressCanClick
        {
            get { return _progressCanClick; }
            // Returns early when the value is unchanged. Turning the link off also clears
            // ProgressClicked.
            private set
            {
                if(_progressCanClick == value) return;

                _progressCanClick = value;
                OnPropertyChanged(nameof(ProgressCanClick));

                if(!value) ProgressClicked = false;
            }
        }

        public bool ProgressClicked
        {
            get { return _progressClicked; }
            private set
            {
                _progressClicked = value;
                OnPropertyChanged(nameof(ProgressClicked));
            }
        }

        public ICommand ProgressCommand { get; }

        /// <summary>
        /// Checks ArchiveInfo.FileName on disk. For an FTP item that is the download location, so
        /// the result is false until the file has been fetched.
        /// </summary>
        public bool Exist => File.Exists(ArchiveInfo.FileName);

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public string OutFile
        {
            get { return _outFile; }
            private set
            {
                // Equal values raise no change notification.
                if(value == _outFile) return;

                _outFile = value;
                OnPropertyChanged(nameof(OutFile));
            }
        }

        public bool IsDownloaded => _downloaded;

        /// <summary>
        /// Hooks the progress events of reader, converters and FTP client once. The other
        /// constructors chain to this one.
        /// </summary>
        public FileViewModel()
        {
            _reader.PercentChanged += ReaderPercentChanged;
            _comtrade.PercentChanged += ComtradePercentChanged;
            _csv.PercentChanged += CsvPercentChanged;
            _ftpClient.PercentChanged += FtpClientPercentChanged;

            ProgressCommand = new Command(OpenConvertedFile);
        }

        public FileViewModel(string path)
            : this()
        {
            // ArchiveInfo is still null here, so CheckFile carries over a null FtpPath.
            CheckFile(path);
        }

        /// <summary>
        /// The header is not read yet because the file may not be downloaded. CreateArchiveInfo
        /// supplies the FileName that CheckDownloaded needs, and the header is read only when the
        /// local copy matches the remote size.
        /// </summary>
        public FileViewModel(TortaVanConverter.Ftp.FileDirectoryInfo item)
            : this()
        {
            var path = GetDownloadedPath(item);

            CreateArchiveInfo(path);

            ArchiveInfo.FtpPath = item.FullNameWithProtocol;

            _ftpFileInfo = item;
            // With a download path ending in "\host_21\arc\a.dat" the prefix is "arc_".
            _namePrefix = Path.GetFileName(Path.GetDirectoryName(path)) + "_";
            _hostDirName = Regex.Match(item.FullName, @"(?<host>[^\\\/]+).*").Groups["host"].Value.Replace(':', '_');
            
            CheckDownloaded();

            if(!_downloaded) Status = "Требуется скачивание";
            else CheckFile(path);
        }

        public void CheckFile(string path)
        {
            // FtpPath is saved and put back so the FTP origin survives the re-read that replaces
            // ArchiveInfo.
            var ftpPath = ArchiveInfo?.FtpPath;

            ArchiveInfo = _reader.CheckFile(path);
            ArchiveInfo.FtpPath = ftpPath;

            // The display properties are derived from ArchiveInfo, so each one is notified after
            // it is replaced.
            OnPropertyChanged(nameof(FileName));
            OnPropertyChanged(nameof(Device));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(Version));
            OnPropertyChanged(nameof(Date));
            OnPropertyChanged(nameof(ArchiveType));
        }

        /// <summary>
        /// Builds a header-less ArchiveFile from the path and the current FtpPath, without touching
        /// the file.
        /// </summary>
        public void CreateArchiveInfo(string path)
        {
            var ftpPath = ArchiveInfo?.FtpPath;

            ArchiveInfo = new ArchiveFile { FileName = path, FtpPath = ftpPath };
        }

        private void OpenConvertedFile()
        {
            // Does nothing until a conversion has enabled the link.
            if(!ProgressCanClick) return;

            try
            {
                // Opens the output with its associated program. If that throws, Explorer is opened
                // with the file selected.
                System.Diagnostics.Process.Start(_convertedPath);
            }
            catch(Exception)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select, " + _convertedPath));
            }

            ProgressClicked = true;
        }

        /// <summary>
        /// Shows the progress bar while a download runs. A CancelException message becomes the
        /// status; any other error is logged with the FTP path and gets a generic status. The bar
        /// is hidden in every case.
        /// </summary>
        public void TryDownload()
        {
            ProgressValue = 0;
            VisibleProgressBar = Visibility.Visible;
            try
            {
                lock(SyncObject)
                    Download();
            }
            catch(CancelException ex)
            {
                Status = ex.Message;
            }
            catch(Exception ex)
            {
                Status = "Ошибка скачивания";

                Log.Add("Файл - " + _ftpFileInfo.FullNameWithProtocol, ex);
            }
            finally
            {
                VisibleProgressBar = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The finally block runs after success and after every failure. It hides the bar, calls
        /// Clear on ArchiveInfo and forces a garbage collection.
        /// </summary>
        public void TryConvertToCsv()
        {
            ProgressValue = 0;
            VisibleProgressBar = Visibility.Visible;
            try
            {
                lock(SyncObject)
                    ConvertToCsv();
            }
            catch(EndOfStreamException)
            {
                Status = "Недостаточно данных";
            }
            catch(CancelException ex)
            {
                Status = ex.Message;
            }
            catch
            {
                Status = "Ошибка конвертации";
            }
            finally
            {
                VisibleProgressBar = Visibility.Collapsed;
                ArchiveInfo?.Clear();
                GC.Collect();
            }
        }

        /// <summary>
        /// Same flow and error mapping as TryConvertToCsv, but for COMTRADE output.
        /// </summary>
        public void TryConvertToComtrade()
        {
            ProgressValue = 0;
            VisibleProgressBar = Visibility.Visible;
            try
            {
                lock(SyncObject)
                    ConvertToComtrade();
            }
            catch(EndOfStreamException)
            {
                Status = "Недостаточно данных";
            }
            catch(CancelException ex)
            {
                Status = ex.Message;
            }
            catch(Exception)
            {
                Status = "Ошибка конвертации";
            }
            finally
            {
                VisibleProgressBar = Visibility.Collapsed;
                ArchiveInfo?.Clear();
                GC.Collect();
            }
        }

        /// <summary>
        /// Steps run in this order: take a snapshot of the phasor setting, read the whole archive,
        /// write the output, re-read the header, set Status, then record the output path and enable
        /// the link.
        /// </summary>
        private void ConvertToComtrade()
        {
            _writePhasorValues = ConverterStatic.WritePhasorValues;

            _comtrade.WritePhasorValues = _writePhasorValues;

            var archiveInfo = _reader.ReadFile(ArchiveInfo.FileName);
            
            // FTP items go into a per-host folder named by _hostDirName. Output names start with
            // _namePrefix.
            _comtrade.Convert(archiveInfo, ConverterStatic.GetDestinationDir(PathManager.DestinationDirectory, _hostDirName), _namePrefix);

            CheckFile(ArchiveInfo.FileName);

            // Status must come before OutFile and _convertedPath, because its setter empties both
            // and turns the link off.
            Status = "COMTRADE создан";
            // Path relative to the destination directory, e.g. "C:\Out\host\a.cfg" with "C:\Out"
            // or "C:\Out\" gives "host\a.cfg"; Substring(1) drops the leading separator, so CfgPath
            // must lie under that directory.
            OutFile = _comtrade.CfgPath.Replace(Path.GetFullPath(PathManager.DestinationDirectory).TrimEnd(Path.DirectorySeparatorChar), "").Substring(1);
            _convertedPath = _comtrade.CfgPath;
            // The link was turned off by Status just above, so this always changes it and raises a
            // notification.
            ProgressCanClick = true;
            ProgressClicked = false;
        }

        /// <summary>
        /// Same order as ConvertToComtrade. In addition, the current CSVSeparator is passed to the
        /// converter.
        /// </summary>
        private void ConvertToCsv()
        {
            _writePhasorValues = ConverterStatic.WritePhasorValues;

            _csv.CsvSeparator = CSVSeparator;
            _csv.WritePhasorValues = _writePhasorValues;

            var archiveInfo = _reader.ReadFile(ArchiveInfo.FileName);

            _csv.Convert(archiveInfo, ConverterStatic.GetDestinationDir(PathManager.DestinationDirectory, _hostDirName), _namePrefix);

            CheckFile(ArchiveInfo.FileName);

            Status = "CSV создан";
            // Same relative-path rule as in ConvertToComtrade, applied to CsvPath.
            OutFile = _csv.CsvPath.Replace(Path.GetFullPath(PathManager.DestinationDirectory).TrimEnd(Path.DirectorySeparatorChar), "").Substring(1);
            _convertedPath = _csv.CsvPath;
            ProgressCanClick = true;
            ProgressClicked = false;
        }

        /// <summary>
        /// Points ArchiveInfo at the computed download path and configures the client from the FTP
        /// item. It creates the target folder and downloads only when needed.
        /// </summary>
        private void Download()
        {
            Status = "Ожидание...";

            ArchiveInfo.FileName = GetDownloadedPath(_ftpFileInfo);

            var file = new FileInfo(ArchiveInfo.FileName);

            _ftpClient.Uri = new Uri(_ftpFileInfo.Adress);
            _ftpClient.Login = _ftpFileInfo.Login;
            _ftpClient.Password = _ftpFileInfo.Password;
            _ftpClient.Proxy = _ftpFileInfo.Proxy;

            if(!Directory.Exists(file.DirectoryName)) Directory.CreateDirectory(file.DirectoryName);
            // A local copy whose length equals FileSizeValue is reused without connecting.
            if(!file.Exists || file.Length != _ftpFileInfo.FileSizeValue)
            {
                // Up to 10 attempts, with a 30000 ms App.Wait between them.
                var attempts = 10;

                for(var i = 1; i <= attempts; i++)
                {
                    try
                    {
                        // The path returned by DownloadFile becomes the archive's FileName.
                        ArchiveInfo.FileName = _ftpClient.DownloadFile(_ftpFileInfo.Name, file.DirectoryName);
                    }
                    catch(System.Net.WebException ex)
                    {
                        var webResponse = ex.Response as System.Net.FtpWebResponse;

                        // Only the two FTP "file unavailable" status codes are retried. Anything
                        // else, a response that is not an FtpWebResponse, or a failure on the last
                        // attempt is rethrown.
                        if(i == attempts || webResponse == null || webResponse.StatusCode != System.Net.FtpStatusCode.ActionNotTakenFileUnavailableOrBusy && webResponse.StatusCode != System.Net.FtpStatusCode.ActionNotTakenFileUnavailable)
                            throw ex;

                        // Shows the next attempt number: a failure on attempt 1 displays 2 of 10.
                        Status = $"Скачивание, попытка {i + 1} из {attempts}...";
                        ProgressValue = 0;

                        Log.Add(_ftpFileInfo.FullNameWithProtocol, ex);

                        // When App.Wait returns true the download is abandoned. The method returns
                        // without reading the header or setting _downloaded.
                        if(App.Wait(30000, false))
                        {
                            Status = App.OperationStopped;

                            return;
                        }

                        continue;
                    }
                    catch(SessionRemoteException ex)
                    {
                        if(i == attempts) throw ex;

                        Log.Add(_ftpFileInfo.FullNameWithProtocol, ex);

                        Status = $"Скачивание, попытка {i + 1} из {attempts}...";
                        ProgressValue = 0;

                        if(App.Wait(30000, false))
                        {
                            Status = App.OperationStopped;

                            return;
                        }

                        continue;
                    }
                    catch(Exception ex) { throw ex; }

                    // Reached only after a successful download, so it ends the retry loop.
                    break;
                }
            }

            // Reached after a successful download or when the local copy was already complete.
            Status = "Скачивание завершено";

            CheckFile(ArchiveInfo.FileName);

            _downloaded = true;
        }

        /// <summary>
        /// Reading fills 0–30 % of the bar: a reader value of 50 gives 15. App.Wait(0, true) runs
        /// first on every event.
        /// </summary>
        private void ReaderPercentChanged(object sender, DoubleEventArgs e)
        {
            App.Wait(0, true);

            ProgressValue = e.Value * 0.3;
            Status = $"{_progressValue:F0}% - Чтение...";
        }

        private void ComtradePercentChanged(object sender, DoubleEventArgs e)
        {
            App.Wait(0, true);

            // Writing fills the remaining 30–100 %: a converter value of 50 gives 0.7 × 50 + 30 =
            // 65.
            ProgressValue = e.Value * 0.7 + 30;
            Status = $"{_progressValue:F0}% - Запись COMTRADE...";
        }

        private void CsvPercentChanged(object sender, DoubleEventArgs e)
        {
            App.Wait(0, true);

            ProgressValue = e.Value * 0.7 + 30;
            Status = $"{_progressValue:F0}% - Запись CSV...";
        }

        private void FtpClientPercentChanged(object sender, DoubleEventArgs e)
        {
            App.Wait(0, true);

            // A download uses the whole 0–100 range.
            ProgressValue = e.Value;
            Status = $"{_progressValue:F0}% - Скачивание...";
        }

        /// <summary>
        /// Both sides are normalized with GetFullPath, so relative and absolute forms of the same
        /// path match. The final comparison is a case-sensitive string equality.
        /// </summary>
        public bool CheckPath(string path)
        {
            return Path.GetFullPath(path) == Path.GetFullPath(ArchiveInfo.FileName);
        }

        /// <summary>
        /// Exact string comparison with the stored FTP path.
        /// </summary>
        public bool CheckFTP(string ftpPath)
        {
            return ArchiveInfo.FtpPath == ftpPath;
        }

        /// <summary>
        /// False when the file is missing or an FTP item is not downloaded. Also false when the
        /// same output already exists with the same separator (CSV) and the same phasor setting.
        /// </summary>
        public bool CanConvert(string extension, string csvSeparator)
        {
            var exist = Exist;

            // Re-checks only FTP items still marked as downloaded, so a deleted or resized local
            // copy is noticed. Once false, it stays false until Download succeeds.
            if(!string.IsNullOrEmpty(ArchiveInfo.FtpPath) && _downloaded) CheckDownloaded();

            exist &= _downloaded;

            // Rebuilds the output path the same way the converters are given their folder and
            // prefix.
            var convertedFileName = Path.Combine(ConverterStatic.GetDestinationDir(PathManager.DestinationDirectory, _hostDirName), ConverterStatic.GetOutFileName(_namePrefix, ArchiveInfo.FileName, extension));

            // For CSV the separator takes part in the comparison. After switching from ";" to ",",
            // "x.csv," differs from "x.csv;", so conversion is allowed again.
            if(exist && ((extension == ConverterStatic.CSV && convertedFileName + csvSeparator == _convertedPath + CSVSeparator) || (extension == ConverterStatic.CFG && convertedFileName == _convertedPath)))
            {
                if(File.Exists(convertedFileName) && ConverterStatic.WritePhasorValues == _writePhasorValues) return false;
            }

            return exist;
        }

        /// <summary>
        /// Counts as downloaded only when the local copy exists, its length equals FileSizeValue,
        /// and FileName is still the computed download path.
        /// </summary>
        public void CheckDownloaded()
        {
            var info = new FileInfo(ArchiveInfo.FileName);

            _downloaded = info.Exists && info.Length == _ftpFileInfo.FileSizeValue && ArchiveInfo.FileName == GetDownloadedPath(_ftpFileInfo);
        }

        /// <summary>
        /// Maps an FTP item into PathManager.FtpDirectory by turning ':' into '_' and '/' into '\'.
        /// For example, "host:21/arc/a.dat" becomes "host_21\arc\a.dat" under that folder.
        /// </summary>
        private static string GetDownloadedPath(TortaVanConverter.Ftp.FileDirectoryInfo info)
        {
            if(info == null) throw new ArgumentNullException(nameof(info));

            var path = info.FullName.Replace(':', '_').Replace('/', '\\');

            var result = Path.Combine(PathManager.FtpDirectory, path);

            // An empty FtpDirectory means the current directory. Exactly one trailing separator is
            // appended, so a base "ftp" cannot prefix-match a sibling such as "ftp2".
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(PathManager.FtpDirectory) ? "." : PathManager.FtpDirectory)
                              .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // Names that resolve outside the base folder, for example through ".." segments, throw
            // ArgumentException. The prefix test ignores case.
            if(!Path.GetFullPath(result).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Недопустимое имя файла: " + info.FullName, nameof(info));

            return result;
        }
    }
}
