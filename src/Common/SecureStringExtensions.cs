/*
 * Builds a new SecureString by appending a string's characters in order; a null string throws
 * NullReferenceException.
 */
using System.Security;

namespace Pegasus.Common.Utilities
{
  public static class SecureStringExtensions
  {
    public static SecureString ToSecureString(this string value)
    {
      var secureString = new SecureString();
      foreach (var character in value)
      {
        secureString.AppendChar(character);
      }
      return secureString;
    }
  }
}
