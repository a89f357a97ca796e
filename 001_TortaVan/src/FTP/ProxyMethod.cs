/*
 * Byte-backed proxy choices for FTP connections, numbered from zero.
 */
using WinSCP;

namespace TortaVan.FTP {
  public enum ProxyMethod : byte {
    /// <summary>Прокси-сервер не используется.</summary>
    None,
    SOCKS4,
    SOCSK5,
    HTTP,
    Telnet,
    Local
  };
}
