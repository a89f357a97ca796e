using System;
using System.Windows.Input;
using TortaVan.FTP;

namespace TortaVanConverter.Ftp
{
    public class FileDirectoryInfo : BaseViewModel
    {
        public const string DirType = "DIR";
        public const string FileType = "File";
        long _fileSize;
        string _type;
        string _name;
        string _date;
        private string _address;
        private ICommand _clickCommand;

        public string Ftp { get; set; }
        public string Password { get; set; }
        public string Login { get; set; }

        public string Adress
        {
            get => _address;
            set
            {
                _address = value;
                // FullName is built from Adress, so a bound full path must be told to refresh here
                // as well.
                OnPropertyChanged(nameof(Adress));
                OnPropertyChanged(nameof(FullName));
            }
        }

        /// <summary>
        /// Only FileType entries show a size, and integer division truncates it to whole kilobytes:
        /// 1500 bytes gives "1" and 1023 bytes gives "0" before the unit suffix. Directories, or
        /// any other Type, show an empty string.
        /// </summary>
        public string FileSize => Type == FileType ? $"{_fileSize / 1024} кБ" : "";
        public long FileSizeValue
        {
            get => _fileSize;
            set
            {
                _fileSize = value;
                OnPropertyChanged(nameof(FileSizeValue));
                // FileSize is computed from _fileSize, so it is refreshed along with the raw
                // value.
                OnPropertyChanged(nameof(FileSize));
            }
        }
        /// <summary>
        /// Only an exact DirType match gets the directory icon; any other Type, including null,
        /// gets the file icon.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource Icon => Type == DirType ? Images.DirIcon : Images.FileIcon;
        public System.Windows.Media.Imaging.BitmapSource SelectedIcon => Type == DirType ? Images.DirIcon : Images.FileIcon;
        public string Type
        {
            get => _type;
            set
            { 
                _type = value;
                OnPropertyChanged(nameof(Type));
                // Icon is computed from Type, so the view is told to re-read it.
                OnPropertyChanged(nameof(Icon));
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(FullName));
            }
        }

        /// <summary>
        /// The path joining is done by FtpClient.Combine; this property passes Adress first and
        /// Name second.
        /// </summary>
        public string FullNameWithProtocol => FtpClient.Combine(Adress, Name);

        public string FullName => FullNameWithProtocol.Replace("ftp://", "");

        public string Date
        {
            get => _date;
            set
            {
                _date = value;
                OnPropertyChanged(nameof(Date));
            }
        }

        public ICommand ClickCommand
        {
            get => _clickCommand;
            set
            {
                _clickCommand = value;
                OnPropertyChanged(nameof(ClickCommand));
                // CanClick only tests ClickCommand for null, so it must be refreshed whenever the
                // command is replaced.
                OnPropertyChanged(nameof(CanClick));
            }
        }

        public bool CanClick => ClickCommand != null;
        public ProxyInfo Proxy { get; set; }

        public FileDirectoryInfo()
        {
        }

        /// <summary>
        /// Each value goes through its property setter, so the matching change notifications fire
        /// during construction too.
        /// </summary>
        public FileDirectoryInfo(long fileSize, string type, string name, string date, string adress)
        {
            FileSizeValue = fileSize;
            Type = type;
            Name = name;
            Date = date;
            Adress = adress;
        }

        public override int GetHashCode()
        {
            // This uses the same key as Equals, so equal entries always produce equal hash codes.
            return FullName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Null and objects of any other type fail the pattern match and compare unequal.
            if (obj is FileDirectoryInfo fileDirectory)
            {
                return FullName == fileDirectory.FullName;
            }
            return false;
        }
    }
}
