/*
 * Lists, downloads and measures files in the remote directory given by Uri, and tests connections.
 * Each public operation calls CreateOptions, opens a Session from GetSession, makes one request
 * and disposes the session. Downloads report progress through OnPercentChanged, and WinSCP remote
 * errors are rethrown as this namespace's SessionRemoteException. Sessions run a WinSCP.exe
 * expected next to the entry assembly.
 */
using System;
using System.IO;
using System.Linq;
using WinSCP;

namespace TortaVan.FTP
{
  /// <summary>
  /// Wraps the WinSCP .NET assembly for FTP, over explicit TLS when EnableSsl is set. Every public
  /// operation builds fresh session options from the current properties and opens its own session,
  /// so property changes take effect on the next call.
  /// </summary>
  public class FtpClient : BasePercentChanged
  {
    #region Const

    /// <summary>
    /// Used as both user name and password when Login is empty.
    /// </summary>
    protected const string Anonymous = "anonymous";

    #endregion

    #region Fields

    /// <summary>
    /// Rebuilt by CreateOptions before every session, so it always reflects the properties at the
    /// latest call.
    /// </summary>
    protected SessionOptions _options;

    #endregion

    #region Properties

    public string Password { get; set; }

    public string Login { get; set; }

    /// <summary>
    /// Supplies the host, port and directory path (LocalPath) for every operation. Connect replaces
    /// it.
    /// </summary>
    public Uri Uri { get; set; }

    public bool Passive { get; set; } = true;

    /// <summary>
    /// Read only by DownloadFile, to pick binary or ASCII transfer.
    /// </summary>
    public bool Binary { get; set; } = true;

    public bool EnableSsl { get; set; }

    public int Timeout { get; set; } = 1000;

    public bool Hash { get; set; }

    public ProxyInfo Proxy { get; set; }

    public string[] GetDirectories()
    {
      // Names come from RemoteFileInfo.ToString, which returns Name.
      return ListDirectory().Where(x => x.IsDirectory).Select(x => x.ToString()).ToArray();
    }

    public string[] GetFiles()
    {
      return ListDirectory().Where(x => !x.IsDirectory).Select(x => x.ToString()).ToArray();
    }

    /// <summary>
    /// Only the parent-directory entry is filtered out. Every entry is copied into this namespace's
    /// RemoteFileInfo.
    /// </summary>
    public RemoteFileInfo[] ListDirectory()
    {
      CreateOptions();
      using (var session = GetSession())
      {
        session.Open(_options);

        return session
          .ListDirectory(Uri.LocalPath).Files
          .Where(x => !x.IsParentDirectory)
          .Select(x => new RemoteFileInfo(x))
          .ToArray();
      }
    }

    public string DownloadFile(string fileName, string destinationDirectory)
    {
      CreateOptions();
      // Combine adds a trailing slash first, so "/data" plus "rec.arc" resolves to "/data/rec.arc"
      // rather than "/rec.arc".
      var fileUri = new Uri(Combine(Uri.AbsoluteUri, fileName));
      using (var session = GetSession())
      {
        // The handler is attached before Open, so progress events during the transfer reach
        // OnPercentChanged.
        session.FileTransferProgress += SessionFileTransferProgress;

        try
        {
          session.Open(_options);

          // Local files are overwritten, and resume support is on for files above WinSCP's
          // threshold of 100 kilobytes.
          var transferOptions = new TransferOptions
                                {
                                  OverwriteMode = OverwriteMode.Overwrite,
                                  TransferMode = Binary ? TransferMode.Binary : TransferMode.Ascii,
                                  ResumeSupport = new TransferResumeSupport { State = TransferResumeSupportState.On, Threshold = 100 }
                                };

          // false keeps the remote file. The returned string is the local path of the downloaded
          // file.
          return session.GetFileToDirectory(fileUri.LocalPath, destinationDirectory, false, transferOptions).Destination;
        }
        catch (WinSCP.SessionRemoteException e)
        {
          // Only remote errors are wrapped, with the original as inner exception. Other failures
          // propagate unchanged.
          throw new FTP.SessionRemoteException(e);
        }
      }
    }

    public long GetFileSize(string fileName)
    {
      CreateOptions();
      var fileUri = new Uri(Combine(Uri.AbsoluteUri, fileName));
      using (var session = GetSession())
      {
        session.Open(_options);
        return session.GetFileInfo(fileUri.LocalPath).Length;
      }
    }

    protected void SessionFileTransferProgress(object sender, FileTransferProgressEventArgs e)
    {
      // FileProgress runs from 0 to 1, so it is scaled to a percentage.
      OnPercentChanged(e.FileProgress * 100);
    }

    #endregion

    #region Methods

    protected virtual void CreateOptions()
    {
      // The session timeout is fixed at 60 seconds here.
      _options = new SessionOptions
      {
        Protocol = Protocol.Ftp,
        HostName = Uri.Host,
        PortNumber = Uri.Port,
        FtpMode = Passive ? FtpMode.Passive : FtpMode.Active,
        FtpSecure = EnableSsl ? FtpSecure.Explicit : FtpSecure.None,
        UserName = Login,
        Password = Password,
        Timeout = TimeSpan.FromSeconds(60)
      };
      if (string.IsNullOrEmpty(Login))
      {
        _options.UserName = Anonymous;
        _options.Password = Anonymous;
      }

      var proxy = Proxy;
      if (proxy != null && proxy.Method != ProxyMethod.None)
      {
        // The proxy method is passed as its numeric value. Credentials are added only when a proxy
        // user name is set.
        _options.AddRawSettings("ProxyMethod", ((byte)proxy.Method).ToString());
        _options.AddRawSettings("ProxyHost", proxy.Host);
        _options.AddRawSettings("ProxyPort", proxy.Port.ToString());
        if (!string.IsNullOrEmpty(proxy.UserName))
        {
          _options.AddRawSettings("ProxyUsername", proxy.UserName);
          _options.AddRawSettings("ProxyPassword", proxy.Password);
        }
      }
    }

    public static string Combine(string path1, string path2)
    {
      if (!path1.EndsWith("/"))
        path1 += "/";
      // Relative resolution means a path2 starting with "/" replaces the whole path of path1.
      return new Uri(new Uri(path1), path2).AbsoluteUri;
    }

    /// <summary>
    /// Uri is stored even when opening fails. Any exception during Open turns into false.
    /// </summary>
    public bool Connect(Uri uri)
    {
      Uri = uri;
      CreateOptions();
      using (var session = GetSession())
      {
        try
        {
          session.Open(_options);
          return true;
        }
        catch (Exception)
        {
          return false;
        }
      }
    }

    /// <summary>
    /// Version checking is disabled, and WinSCP.exe is looked up in the entry assembly's folder.
    /// </summary>
    protected static Session GetSession()
    {
      return new Session
      {
        DisableVersionCheck = true,
        ExecutablePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\WinSCP.exe"
      };
    }

    #endregion
  }
}
