/*
 * Holds the proxy settings that FtpClient.CreateOptions passes to WinSCP when Method is not None.
 */
namespace TortaVan.FTP
{
  public class ProxyInfo
  {
    #region Fields

    public ProxyMethod Method { get; set; }

    public string Host { get; set; }

    public int Port { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    #endregion
  }
}
