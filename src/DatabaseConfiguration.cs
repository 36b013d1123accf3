/*
 * Base for database connection settings kept in a JSON file under the common application folder.
 * The default and file-system constructors read that file while constructing, writing its values
 * onto this instance; the copy constructor only copies another configuration and does not read the
 * file. The account is held as a private copy made by the Account setter, so the secure password
 * is not shared with the caller, and Dispose frees it. Equality checks engine and address first,
 * then the other fields unless the engine is BrimerelDatabase. Serializer trace messages reach the
 * logger through a nested writer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using System.IO.Abstractions;

namespace Pegasus.Backend.Core.Repositories
{
  public abstract class DatabaseConfiguration : IDatabaseConfiguration
  {
    // ReSharper disable MemberCanBeProtected.Global
    // ReSharper disable UnusedMember.Global
    // ReSharper disable PropertyCanBeMadeInitOnly.Global
    // ReSharper disable MemberCanBePrivate.Global

    protected const string DefaultDatabaseName = "NanoDropOneData";
    protected const string DatabaseUserName = "PegasusUser";
    /// <summary>
    /// Single file location: the constructors load from it and SaveConfiguration writes to it.
    /// </summary>
    protected internal static readonly string SettingsFilePath = Path.Combine(SystemConstants.CommonAppFolder, "RepositoryConfig.json");
    private readonly IFileSystem _fileSystem;

    public abstract bool Validate(out string errorMessage);

    /// <summary>
    /// Chains to the file-system constructor, so even a plain new instance reads the settings file.
    /// </summary>
    public DatabaseConfiguration() : this (new FileSystem())
    {
    }

    /// <summary>
    /// Set by a field initializer, which runs before the constructor body, so an account exists
    /// when LoadConfigFromFile checks Account.Password.
    /// </summary>
    private AccountInfo _account = new AccountInfo();

    /// <summary>
    /// Routes Json.NET trace messages to the logger by level; errors and warnings get a common
    /// prefix, and errors keep the exception when there is one.
    /// </summary>
    private class JsonLogWriter : ITraceWriter
    {
      public void Trace(TraceLevel level, string message, Exception ex)
      {
        var log = CommonLogger.GetCurrent(nameof(JsonLogWriter));
        switch (level)
        {
          case TraceLevel.Error:
            if (ex == null)
            {
              log.LogError("Problem with JSON (de)serialization: {message}", message);
            }
            else
            {
              log.LogError(ex, "Problem with JSON (de)serialization: {message}", message);
            }
            break;
          case TraceLevel.Warning:
            log.LogWarning("Problem with JSON (de)serialization: {message}", message);
            break;
          case TraceLevel.Info:
            log.LogInformation(message);
            break;
          case TraceLevel.Verbose:
            log.LogTrace(message);
            break;
          case TraceLevel.Off:
            // Logging is disabled
            break;
          default:
            // Any level outside the five listed throws rather than being dropped; Off is handled
            // above and logs nothing.
            throw new ArgumentOutOfRangeException(nameof(level), level, null);
        }
      }

      /// <summary>
      /// Verbose lets every level through to Trace, so the filtering is left to the logger.
      /// </summary>
      public TraceLevel LevelFilter => TraceLevel.Verbose;
    }

    private ILogger _logger = CommonLogger.GetCurrent(nameof(DatabaseConfiguration));

    public string DatabaseVersion { get; set; } = string.Empty;

    public string DatabaseName { get; set; } = DefaultDatabaseName;

    public string Address { get; set; } = "localhost";

    /// <summary>
    /// Loads during construction, so a derived constructor body runs after the load and can
    /// overwrite the loaded values.
    /// </summary>
    protected DatabaseConfiguration(IFileSystem fileSystem)
    {
      _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
      LoadConfigFromFile(SettingsFilePath);
    }

    protected internal void LoadConfigFromFile(string filepath)
    {
      if (_fileSystem.File.Exists(filepath))
      {
        var settings = new JsonSerializerSettings()
        {
          TraceWriter = new JsonLogWriter()
        };
        // PopulateObject writes only the properties present in the file onto this instance, so
        // missing ones keep their initial values, e.g. a file without Address leaves it as
        // localhost.
        JsonConvert.PopulateObject(_fileSystem.File.ReadAllText(filepath), this, settings);

        // this is needed to migrate from the earlier versions, where we used to save the password as clear text string.
        // When password is read from the json file, if it is available in clear text format, it will use it but do not
        // write to the json file again. "Password" field will be lost after converting to secure string, as we explicitly assign it to null in the next line.
        if (Account.Password == null || Account.Password.Length <= 0)
        {
          // Runs only when the secure password is null or empty, so a plain Password left in the
          // file never replaces a stored secure one.
          if (!string.IsNullOrEmpty(Password))
          {
            Account.Password = Password.ToSecureString();
            Password = null;
          }
        }
      }
    }

    protected DatabaseConfiguration(IDatabaseConfiguration initialValues, IFileSystem fileSystem)
    {
      if (initialValues == null)
      {
        throw new ArgumentNullException(nameof(initialValues));
      }

      _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
      Address = initialValues.Address?.Clone() as string;
      DatabaseEngine = initialValues.DatabaseEngine;
      DatabaseName = initialValues.DatabaseName?.Clone() as string;
      DatabaseVersion = initialValues.DatabaseVersion?.Clone() as string;
      Port = initialValues.Port;
      UseIntegratedSecurity = initialValues.UseIntegratedSecurity;
      // Strings are cloned and the password copied, so disposing either configuration leaves the
      // other's password intact; a null source account gives an account with null name and
      // password.
      Account = new AccountInfo{UserName = initialValues.Account?.UserName?.Clone() as string, Password = initialValues.Account?.Password?.Copy()};
    }

    public SupportedDatabaseEngines DatabaseEngine { get; set; }

    public bool UseIntegratedSecurity { get; set; }

    public ushort Port { get; set; }

    public string Password { get; set; }

    public IAccountInfo Account
    {
      get => _account;
      // A null value still produces a new, empty account, so this setter never leaves _account
      // null.
      set => _account = new AccountInfo{UserName = value?.UserName?.Clone() as string, Password = value?.Password?.Copy()};
    }

    public void Dispose()
    {
      _account?.Dispose();
    }

    public bool Equals(IDatabaseConfiguration other)
    {
      if (other == null)
      {
        return false;
      }

      if (ReferenceEquals(this, other))
      {
        return true;
      }

      // Addresses match ignoring case under the current culture, e.g. LOCALHOST equals localhost.
      if (DatabaseEngine != other.DatabaseEngine || !Address.Equals(other.Address, StringComparison.CurrentCultureIgnoreCase))
      {
        return false;
      }
      // For BrimerelDatabase only the engine and the address decide equality. Port, name, version
      // and credentials are ignored.
      if (DatabaseEngine == SupportedDatabaseEngines.BrimerelDatabase)
      {
        return true;
      }

      // Account comparison goes through AccountInfo.Equals, which compares the user name and the
      // password contents.
      return Port == other.Port &&
        DatabaseName == other.DatabaseName &&
        UseIntegratedSecurity == other.UseIntegratedSecurity &&
        DatabaseVersion == other.DatabaseVersion &&
        _account.Equals(other.Account);
    }

    public void SaveConfiguration()
    {
      // Properties holding their default value are left out of the file, e.g. a Port of 0, a false
      // UseIntegratedSecurity or a Password set to null by the migration. The file is always
      // SettingsFilePath, even if the values were loaded from another path.
      _fileSystem.File.WriteAllText(SettingsFilePath,JsonConvert.SerializeObject(
                       this,
                       Formatting.Indented,
                       new JsonSerializerSettings
                       {
                         TraceWriter = new JsonLogWriter(),
                         DefaultValueHandling = DefaultValueHandling.Ignore
                       }));
    }

    // ReSharper restore MemberCanBeProtected.Global
    // ReSharper restore UnusedMember.Global
    // ReSharper restore PropertyCanBeMadeInitOnly.Global
    // ReSharper restore MemberCanBePrivate.Global
  }
}
