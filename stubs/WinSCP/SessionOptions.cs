// Stand-in for the WinSCP .NET assembly: only the members that TortaVan.FTP calls.
using System;
using System.Collections.Generic;

namespace WinSCP
{
  public enum Protocol { Ftp }

  public enum FtpMode { Passive, Active }

  public enum FtpSecure { None, Explicit }

  /// <summary>An existing local file is always overwritten.</summary>
  public enum OverwriteMode { Overwrite }

  public enum TransferMode { Binary, Ascii }

  public enum TransferResumeSupportState { On }

  /// <summary>Accepted as given; a download always starts anew.</summary>
  public class TransferResumeSupport
  {
    public TransferResumeSupportState State { get; set; }

    public int Threshold { get; set; }
  }

  public class TransferOptions
  {
    public OverwriteMode OverwriteMode { get; set; }

    public TransferMode TransferMode { get; set; }

    public TransferResumeSupport ResumeSupport { get; set; }
  }

  /// <summary>Connection settings: plain FTP, or FTP over explicit TLS.</summary>
  public class SessionOptions
  {
    public Protocol Protocol { get; set; }

    public string HostName { get; set; }

    public int PortNumber { get; set; }

    public FtpMode FtpMode { get; set; }

    public FtpSecure FtpSecure { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public TimeSpan Timeout { get; set; }

    /// <summary>ProxyMethod (1 SOCKS4, 2 SOCKS5, 3 HTTP), ProxyHost, ProxyPort, ProxyUsername, ProxyPassword.</summary>
    internal Dictionary<string, string> RawSettings { get; } = new Dictionary<string, string>();

    public void AddRawSettings(string setting, string value)
    {
      RawSettings[setting] = value;
    }
  }

  public class RemoteFileInfo
  {
    public string Name { get; internal set; }

    public string FullName { get; internal set; }

    /// <summary>'d' directory, 'l' link, '-' file.</summary>
    public char FileType { get; internal set; }

    public long Length { get; internal set; }

    /// <summary>Throws OverflowException for a file of 2 GiB or more.</summary>
    public int Length32 => checked((int)Length);

    public DateTime LastWriteTime { get; internal set; }

    public string Owner { get; internal set; }

    public string Group { get; internal set; }

    public bool IsDirectory => FileType == 'd';

    public bool IsThisDirectory => IsDirectory && Name == ".";

    public bool IsParentDirectory => IsDirectory && Name == "..";
  }

  public class RemoteDirectoryInfo
  {
    internal RemoteDirectoryInfo(IList<RemoteFileInfo> files)
    {
      Files = files;
    }

    public IList<RemoteFileInfo> Files { get; }
  }
}
