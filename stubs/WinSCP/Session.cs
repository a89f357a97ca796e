// Stand-in for the WinSCP .NET assembly: only the members that TortaVan.FTP calls. The FTP work is
// handed on to the FluentFTP package; no WinSCP.exe is started.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;

namespace WinSCP
{
  /// <summary>An error that the server reports.</summary>
  public class SessionRemoteException : Exception
  {
    public SessionRemoteException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

  public class FileTransferProgressEventArgs : EventArgs
  {
    internal FileTransferProgressEventArgs(double fileProgress)
    {
      FileProgress = fileProgress;
    }

    /// <summary>0..1</summary>
    public double FileProgress { get; }
  }

  public class TransferResult
  {
    internal TransferResult(string destination)
    {
      Destination = destination;
    }

    /// <summary>The local path written.</summary>
    public string Destination { get; }
  }

  public class Session : IDisposable
  {
    private FtpClient _client;
    private Exception _handlerError;

    /// <summary>Kept for the caller; there is no executable to check.</summary>
    public bool DisableVersionCheck { get; set; }

    /// <summary>Kept for the caller; no executable is started.</summary>
    public string ExecutablePath { get; set; }

    public event EventHandler<FileTransferProgressEventArgs> FileTransferProgress;

    /// <summary>
    /// Open does not check for an open session; WinSCP throws InvalidOperationException when Open
    /// is called on a session that is already opened.
    /// </summary>
    public void Open(SessionOptions options)
    {
      _client = CreateClient(options);
      var timeout = (int)options.Timeout.TotalMilliseconds;
      _client.Config.ConnectTimeout = timeout;
      _client.Config.ReadTimeout = timeout;
      _client.Config.DataConnectionConnectTimeout = timeout;
      _client.Config.DataConnectionReadTimeout = timeout;
      _client.Config.DataConnectionType = options.FtpMode == FtpMode.Passive ? FtpDataConnectionType.PASV : FtpDataConnectionType.PORT;
      _client.Config.EncryptionMode = options.FtpSecure == FtpSecure.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
      Remote(() => { _client.Connect(); return true; });
    }

    public RemoteDirectoryInfo ListDirectory(string path)
    {
      return new RemoteDirectoryInfo(Remote(() => _client.GetListing(path)).Select(x => new RemoteFileInfo
      {
        Name = x.Name,
        FullName = x.FullName,
        FileType = x.Type == FtpObjectType.Directory ? 'd' : x.Type == FtpObjectType.Link ? 'l' : '-',
        Length = x.Size,
        LastWriteTime = x.Modified,
        Owner = x.RawOwner,
        Group = x.RawGroup
      }).ToList());
    }

    public RemoteFileInfo GetFileInfo(string path)
    {
      var length = Remote(() => _client.GetFileSize(path, -1));
      if (length < 0)
        throw new SessionRemoteException("No such file: " + path, null);
      // Only the name and length are filled, and FileType is always '-'. WinSCP's GetFileInfo
      // returns the server's full attributes, such as LastWriteTime.
      return new RemoteFileInfo { Name = path.Substring(path.LastIndexOf('/') + 1), FullName = path, FileType = '-', Length = length };
    }

    public TransferResult GetFileToDirectory(string remoteFilePath, string localDirectory, bool remove, TransferOptions options)
    {
      var destination = Path.Combine(localDirectory, remoteFilePath.Substring(remoteFilePath.LastIndexOf('/') + 1));
      // A null options throws here, whereas WinSCP takes null as default transfer options.
      _client.Config.DownloadDataType = options.TransferMode == TransferMode.Ascii ? FtpDataType.ASCII : FtpDataType.Binary;
      _handlerError = null;
      try
      {
        var status = Remote(() => _client.DownloadFile(destination, remoteFilePath, FtpLocalExists.Overwrite, FtpVerify.None, ReportProgress));
        if (status != FtpStatus.Success)
          throw new SessionRemoteException("Download failed: " + remoteFilePath, null);
      }
      catch (FtpException) when (_handlerError != null)
      {
        // An exception thrown by a FileTransferProgress handler stops the download as it is.
        ExceptionDispatchInfo.Capture(_handlerError).Throw();
      }
      if (remove)
        Remote(() => { _client.DeleteFile(remoteFilePath); return true; });
      return new TransferResult(destination);
    }

    public void Dispose()
    {
      _client?.Dispose();
    }

    private void ReportProgress(FtpProgress progress)
    {
      if (progress.Progress < 0)
        return;
      try
      {
        FileTransferProgress?.Invoke(this, new FileTransferProgressEventArgs(progress.Progress / 100));
      }
      catch (Exception e)
      {
        _handlerError = e;
        throw;
      }
    }

    private static FtpClient CreateClient(SessionOptions options)
    {
      var credentials = new NetworkCredential(options.UserName, options.Password);
      var raw = options.RawSettings;
      if (!raw.TryGetValue("ProxyMethod", out var method) || method == "0")
        return new FtpClient(options.HostName, credentials, options.PortNumber);

      var profile = new FtpProxyProfile
      {
        ProxyHost = raw["ProxyHost"],
        ProxyPort = int.Parse(raw["ProxyPort"]),
        ProxyCredentials = raw.TryGetValue("ProxyUsername", out var user) ? new NetworkCredential(user, raw["ProxyPassword"]) : null,
        FtpHost = options.HostName,
        FtpPort = options.PortNumber,
        FtpCredentials = credentials
      };
      switch (method)
      {
        case "1": return new FtpClientSocks4Proxy(profile);
        case "2": return new FtpClientSocks5Proxy(profile);
        case "3": return new FtpClientHttp11Proxy(profile);
        default: throw new NotSupportedException("Proxy method " + method + " is not supported");
      }
    }

    /// <summary>Errors that the server answers with become SessionRemoteException.</summary>
    private static T Remote<T>(Func<T> action)
    {
      try
      {
        return action();
      }
      catch (FtpCommandException e)
      {
        throw new SessionRemoteException(e.Message, e);
      }
      catch (FtpException e) when (e.InnerException is FtpCommandException)
      {
        throw new SessionRemoteException(e.InnerException.Message, e);
      }
    }
  }
}
