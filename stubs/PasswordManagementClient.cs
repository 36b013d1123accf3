// Stand-in for the password service client, which can't be had here. It keeps its passwords in a
// plain file, passwords.txt beside this assembly: one line a password, "Target user password".
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using PasswordManagementCommon;

namespace PasswordManagementClient
{
  public interface IPasswordManagementClient
  {
    void Connect(string server);

    SecureString GetPasswordForUser(Target target, string userName);
  }

  public class PasswordManagementClient : IPasswordManagementClient, IDisposable
  {
    private static readonly string PasswordFile = Path.Combine(AppContext.BaseDirectory, "passwords.txt");
    private string _server;

    public void Connect(string server)
    {
      _server = server ?? throw new ArgumentNullException(nameof(server));
    }

    public SecureString GetPasswordForUser(Target target, string userName)
    {
      if (_server == null)
      {
        throw new InvalidOperationException("Not connected to a password service.");
      }

      foreach (var line in File.ReadAllLines(PasswordFile))
      {
        var fields = line.Split(' ', 3);
        if (fields.Length == 3 && fields[0] == target.ToString() && fields[1] == userName)
        {
          return fields[2].Encrypt();
        }
      }
      throw new KeyNotFoundException($"The password service on {_server} holds no {target} password for {userName}.");
    }

    public void Dispose()
    {
      _server = null;
    }
  }

  public static class SecureStringExtensions
  {
    internal static SecureString Encrypt(this string value)
    {
      var secureString = new SecureString();
      foreach (var character in value)
      {
        secureString.AppendChar(character);
      }
      return secureString;
    }

    public static string Decrypt(this SecureString value)
    {
      var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
      try
      {
        return Marshal.PtrToStringUni(pointer);
      }
      finally
      {
        Marshal.ZeroFreeGlobalAllocUnicode(pointer);
      }
    }
  }
}
