/*
 * Holds a user name and a secure password, and frees the password on Dispose. Both Equals
 * overloads share one check: null is unequal, the same instance is equal, otherwise name and
 * password must match.
 */
using Newtonsoft.Json;
using Client.Utilities;
using System;
using System.Security;

namespace Pegasus.Backend.Core.Repositories
{
  public class AccountInfo : IAccountInfo, IEquatable<AccountInfo>
  {
    public string UserName { get; set; }

    [JsonConverter(typeof(SecureStringJsonConverter))]
    public SecureString Password { get; set; }

    public void Dispose()
    {
      Password?.Dispose();
    }

    public bool Equals(AccountInfo other)
    {
      return Equals((IAccountInfo)other);
    }

    public bool Equals(IAccountInfo other)
    {
      if (other == null)
      {
        return false;
      }
      if (object.ReferenceEquals(this, other))
      {
        return true;
      }
      return UserName == other.UserName && Password.AreEqual(other.Password);
    }
  }
}
