/*
 * Wraps a WinSCP remote error, keeping its message and the original as the inner exception.
 */
using System;

namespace TortaVan.FTP
{
  public class SessionRemoteException : Exception
  {
    #region Constructors
 
    public SessionRemoteException(Exception innerException)
        : base(innerException.Message, innerException)
    {
    }

    #endregion
  }
}
