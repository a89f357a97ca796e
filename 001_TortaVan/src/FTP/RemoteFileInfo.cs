using System;
using WinSCP;

namespace TortaVan.FTP
{
  /// <summary>
  /// A copy of a WinSCP directory entry made at listing time. It does not change when the remote
  /// file changes.
  /// </summary>
  public class RemoteFileInfo
  {
    internal RemoteFileInfo(global::WinSCP.RemoteFileInfo info)
    {
      Name = info.Name;
      FullName = info.FullName;
      FileType = info.FileType;
      Length = info.Length;
      // WinSCP's Length32 throws for 2 GiB and more, so it is taken from Length, capped at
      // int.MaxValue; use Length for files that may exceed the int range.
      Length32 = (int)Math.Min(info.Length, int.MaxValue);
      LastWriteTime = info.LastWriteTime;
      Owner = info.Owner;
      Group = info.Group;
      IsDirectory = info.IsDirectory;
      IsThisDirectory = info.IsThisDirectory;
      IsParentDirectory = info.IsParentDirectory;
    }

    #region Properties

    public string Name { get; }

    public string FullName { get; }

    public char FileType { get; }

    public long Length { get; }

	  public int Length32 { get; set; }

    public DateTime LastWriteTime { get; }

    public string Owner { get; }

    public string Group { get; }

    public bool IsDirectory { get; }

    public bool IsThisDirectory { get; }

    public bool IsParentDirectory { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Returns only the bare name, which GetDirectories and GetFiles depend on.
    /// </summary>
    public override string ToString()
    {
      return Name;
    }

    #endregion
  }
}
