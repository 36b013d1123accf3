// Stand-in for the Windows logon library, which can't be had here. Windows logon and
// impersonation can't run off Windows, so LogonUser logs nobody on and returns an invalid token.
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace NorleriaWin32
{
  public enum Logon32Type
  {
    NewCredentials,
    Service
  }

  public static class NetworkHelper
  {
    public static SafeAccessTokenHandle LogonUser(string userName, SecureString password, Logon32Type type)
    {
      return SafeAccessTokenHandle.InvalidHandle;
    }
  }
}
