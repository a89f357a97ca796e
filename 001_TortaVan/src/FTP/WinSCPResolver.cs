using System;
using System.IO;
using System.Reflection;

namespace TortaVan.FTP
{
  /// <summary>
  /// AssemblyResolve handler that the program hooks at start, so that the WinSCP .NET assembly is
  /// found in the program's folder.
  /// </summary>
  public static class WinSCPResolver
  {
    private const string WinSCPName = "WinSCPnet";

    /// <summary>
    /// Returns null for any other assembly, so that the other handlers can look for it.
    /// </summary>
    public static Assembly ResolveWinSCP(object sender, ResolveEventArgs args)
    {
      if (new AssemblyName(args.Name).Name != WinSCPName)
        return null;
      var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, WinSCPName + ".dll");
      return File.Exists(path) ? Assembly.LoadFrom(path) : null;
    }
  }
}
