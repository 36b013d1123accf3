// Stand-in for the client utilities library, which can't be had here. Only the members that
// Back end calls are declared.
using System;
using System.Security;
using Newtonsoft.Json;
using PasswordManagementClient;

namespace Client.Utilities
{
  /// <summary>
  /// Writes a SecureString as a JSON string and reads it back; null stays null.
  /// </summary>
  public class SecureStringJsonConverter : JsonConverter<SecureString>
  {
    public override void WriteJson(JsonWriter writer, SecureString value, JsonSerializer serializer)
    {
      writer.WriteValue(value?.Decrypt());
    }

    public override SecureString ReadJson(JsonReader reader, Type objectType, SecureString existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
      return (reader.Value as string)?.Encrypt();
    }
  }

  public static class SecureStringComparison
  {
    /// <summary>
    /// True when both hold the same characters, or both are null.
    /// </summary>
    public static bool AreEqual(this SecureString value, SecureString other)
    {
      if (value == null || other == null)
      {
        return value == other;
      }
      return value.Decrypt() == other.Decrypt();
    }
  }
}
