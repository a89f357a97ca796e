using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Es.Common.ViewModel;
using TortaVan.FTP;

namespace TortaVanConverter.Ftp
{
    public class FtpFileEventArgs : EventArgs
    {
        public FtpFileEventArgs(FileDirectoryInfo ftpFile)
        {
            FtpFile = ftpFile;
        }

        public FileDirectoryInfo FtpFile { get; }
    }

    /// <summary>
    /// The device's FTP server: the folder shown in the FTP grid, and the files picked from it
    /// for download. Listing runs on worker threads; Files is replaced whole, never changed in place.
    /// </summary>
    public class FtpViewModel : BaseViewModel
    {
        public const string Protocol = "ftp://";
        public const string ParentName = "..";

        private string _address;
        private string _login;
        private bool _startConvert;
        private string _status;
        private string _root;
        private IList<FileDirectoryInfo> _files = new List<FileDirectoryInfo>();

        public FtpViewModel()
        {
            RefreshCommand = new Command(() => Run(Connect));
        }

        public event EventHandler<FtpFileEventArgs> AddFtpFile;

        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                OnPropertyChanged(nameof(Address));
            }
        }

        public string Login
        {
            get => _login;
            set
            {
                _login = value;
                OnPropertyChanged(nameof(Login));
            }
        }

        /// <summary>
        /// Set from the window's password box, which cannot be bound.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Convert each file as soon as it is downloaded.
        /// </summary>
        public bool StartConvert
        {
            get => _startConvert;
            set
            {
                _startConvert = value;
                OnPropertyChanged(nameof(StartConvert));
            }
        }

        public string Status
        {
            get => _status;
            private set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// The current folder: a ".." row first when it lies below the root, then folders, then files.
        /// </summary>
        public IList<FileDirectoryInfo> Files
        {
            get => _files;
            private set
            {
                _files = value;
                OnPropertyChanged(nameof(Files));
            }
        }

        public List<FileDirectoryInfo> SelectedFiles { get; private set; } = new List<FileDirectoryInfo>();

        /// <summary>
        /// Connects to Address and lists its root folder.
        /// </summary>
        public ICommand RefreshCommand { get; }

        public void AddToSelectedFiles(List<FileDirectoryInfo> items)
        {
            SelectedFiles = items;
        }

        /// <summary>
        /// Adds each file, and every file under each folder, to the converter's list.
        /// </summary>
        public void AddToDownloaded(List<FileDirectoryInfo> items)
        {
            Run(() => items.ForEach(Add));
        }

        /// <summary>
        /// With open, a folder is opened in the grid instead of being added; null does nothing.
        /// </summary>
        public void AddToDownloaded(FileDirectoryInfo item, bool open)
        {
            if (item == null)
            {
                return;
            }
            if (open && item.Type == FileDirectoryInfo.DirType)
            {
                Run(() => Open(FolderOf(item)));
            }
            else
            {
                Run(() => Add(item));
            }
        }

        void Connect()
        {
            var address = (Address ?? "").Trim();
            if (!address.StartsWith(Protocol, StringComparison.OrdinalIgnoreCase))
            {
                address = Protocol + address;
            }
            Status = "Подключение...";
            var root = FtpClient.Combine(address, "");
            if (!new FtpClient { Login = Login, Password = Password }.Connect(new Uri(root)))
            {
                Status = "Сервер недоступен";
                return;
            }
            _root = root;
            Open(root);
        }

        void Open(string folder)
        {
            var rows = List(folder);
            if (folder != _root)
            {
                rows.Insert(0, Row(FileDirectoryInfo.DirType, ParentName, folder, 0, ""));
            }
            Files = rows;
            Status = folder;
        }

        void Add(FileDirectoryInfo item)
        {
            if (item.Name == ParentName)
            {
                return;
            }
            if (item.Type == FileDirectoryInfo.DirType)
            {
                List(FolderOf(item)).ForEach(Add);
            }
            else
            {
                AddFtpFile?.Invoke(this, new FtpFileEventArgs(item));
            }
        }

        List<FileDirectoryInfo> List(string folder)
        {
            var client = new FtpClient { Uri = new Uri(folder), Login = Login, Password = Password };
            return client.ListDirectory()
                         .OrderByDescending(x => x.IsDirectory)
                         .ThenBy(x => x.Name)
                         .Select(x => Row(x.IsDirectory ? FileDirectoryInfo.DirType : FileDirectoryInfo.FileType, x.Name, folder, x.Length, $"{x.LastWriteTime:dd.MM.yyyy HH:mm:ss}"))
                         .ToList();
        }

        FileDirectoryInfo Row(string type, string name, string folder, long size, string date)
        {
            return new FileDirectoryInfo(size, type, name, date, folder) { Login = Login, Password = Password };
        }

        /// <summary>
        /// A folder's address ends with "/", e.g. "ftp://host/rec/" for ".." in "ftp://host/rec/old/".
        /// </summary>
        static string FolderOf(FileDirectoryInfo item)
        {
            return FtpClient.Combine(item.FullNameWithProtocol, "");
        }

        /// <summary>
        /// Runs on a worker thread; a failure is logged and shown as the status.
        /// </summary>
        void Run(Action action)
        {
            Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Status = "Ошибка FTP: " + ex.Message;
                    Log.Add(ex);
                }
            });
        }
    }
}
