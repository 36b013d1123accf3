/*
 * Unit tests of the database settings that need no database server. Each test builds settings over
 * a mock file system that holds either a given JSON settings file or none. The tests then check
 * loading, saving, equality, copying, and how settings become NHibernate properties.
 * ApplyConfiguration is checked by reading the connection string back with each engine's own
 * connection string builder and by resolving the dialect property to a type. The last test builds
 * a session factory with nothing configured and follows the failure from the builder through the
 * factory to the repository.
 */
using System;
using System.IO;
using System.IO.Abstractions.TestingHelpers;
using System.Linq;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using NHibernate.Dialect;
using NHibernate.Driver;
using Oracle.ManagedDataAccess.Client;
using PasswordManagementClient;
using Pegasus.Backend.Core.Repositories.NHibernateSupport;
using Pegasus.Common.Utilities;
using Xunit;
using Configuration = NHibernate.Cfg.Configuration;
using Environment = NHibernate.Cfg.Environment;

namespace Pegasus.Backend.Core.Repositories.Tests
{
  public class SettingsTests
  {
    /// <summary>
    /// Always creates the settings folder, so only the file's presence differs; null gives a folder
    /// without a settings file, which loads as defaults.
    /// </summary>
    private static MockFileSystem FileSystemWith(string settingsJson)
    {
      var fileSystem = new MockFileSystem();
      fileSystem.AddDirectory(Path.GetDirectoryName(DatabaseConfiguration.SettingsFilePath));
      if (settingsJson != null)
      {
        fileSystem.AddFile(DatabaseConfiguration.SettingsFilePath, new MockFileData(settingsJson));
      }
      return fileSystem;
    }

    private static NHibernateDatabaseConfiguration Load(MockFileSystem fileSystem)
    {
      return new NHibernateDatabaseConfiguration(fileSystem, new PasswordManagementClient.PasswordManagementClient());
    }

    /// <summary>
    /// Fills every connection field with a distinct value so each one can be found again in the
    /// connection string.
    /// </summary>
    private static NHibernateDatabaseConfiguration Settings(SupportedDatabaseEngines engine, string version = "")
    {
      var configuration = Load(FileSystemWith(null));
      configuration.DatabaseEngine = engine;
      configuration.DatabaseVersion = version;
      configuration.Address = "db.lab";
      configuration.Port = 4000;
      configuration.DatabaseName = "Lab";
      configuration.Account = new AccountInfo { UserName = "analyst", Password = "s3cret".ToSecureString() };
      return configuration;
    }

    /// <summary>
    /// Type.GetType gives null when the dialect name doesn't resolve to a loaded type, which the
    /// NotNull check in the first test catches.
    /// </summary>
    private static Type DialectOf(Configuration configuration)
    {
      return Type.GetType(configuration.GetProperty(Environment.Dialect));
    }

    [Fact]
    public void EveryEngineHasADisplayNameAndVersionsThatApply()
    {
      foreach (SupportedDatabaseEngines engine in Enum.GetValues(typeof(SupportedDatabaseEngines)))
      {
        // Each display name must parse back to the same engine.
        Assert.Equal(engine, engine.ToDisplayString().ToDatabaseEngine());
        Assert.NotEmpty(engine.SupportedVersions());
        foreach (var version in engine.SupportedVersions())
        {
          // Every listed version of every engine must map to a dialect type that resolves.
          Assert.NotNull(DialectOf(Settings(engine, version).ApplyConfiguration(new Configuration())));
        }
      }
      // The engines' display names must come to five distinct strings, so adding an engine means
      // updating this count.
      Assert.Equal(5, Enum.GetValues(typeof(SupportedDatabaseEngines)).Cast<SupportedDatabaseEngines>().Select(e => e.ToDisplayString()).Distinct().Count());
      // A name that matches no engine throws rather than falling back to a default.
      Assert.Throws<ArgumentOutOfRangeException>(() => "Unknown engine".ToDatabaseEngine());
    }

    [Fact]
    public void LoadingMovesALegacyClearTextPasswordIntoTheAccount()
    {
      // The JSON holds a top-level Password, as older settings did, and an Account with only a
      // user name.
      var configuration = Load(FileSystemWith("{\"DatabaseEngine\":\"MariaDB\",\"Address\":\"db.lab\",\"Port\":3307,\"Password\":\"legacy\",\"Account\":{\"UserName\":\"analyst\"}}"));

      Assert.Equal(SupportedDatabaseEngines.MariaDB, configuration.DatabaseEngine);
      Assert.Equal("db.lab", configuration.Address);
      Assert.Equal(3307, configuration.Port);
      // DatabaseName is absent from the JSON, so the default name is filled in.
      Assert.Equal(DatabaseHelper.DefaultDatabaseName, configuration.DatabaseName);
      Assert.Equal("analyst", configuration.Account.UserName);
      Assert.Equal("legacy", configuration.Account.Password.Decrypt());
      // After loading, the top-level password has been moved into Account and cleared.
      Assert.Null(configuration.Password);

      var withAccountPassword = Load(FileSystemWith("{\"Password\":\"legacy\",\"Account\":{\"UserName\":\"analyst\",\"Password\":\"current\"}}"));
      // When the account already has a password, that one wins: current, not legacy.
      Assert.Equal("current", withAccountPassword.Account.Password.Decrypt());

      var defaults = Load(FileSystemWith(null));
      Assert.Equal(SupportedDatabaseEngines.BrimerelDatabase, defaults.DatabaseEngine);
      Assert.Equal("localhost", defaults.Address);
    }

    [Fact]
    public void SavedSettingsReadBackEqualWithoutTheLegacyPassword()
    {
      var fileSystem = FileSystemWith("{\"DatabaseEngine\":\"AuroraDB\",\"DatabaseVersion\":\"5.7.12\",\"Password\":\"legacy\",\"Account\":{\"UserName\":\"analyst\"}}");
      var configuration = Load(fileSystem);

      // Saving writes to the same mock file that was loaded, at SettingsFilePath.
      configuration.SaveConfiguration();

      var saved = JObject.Parse(fileSystem.File.ReadAllText(DatabaseConfiguration.SettingsFilePath));
      // The saved file no longer has a top-level Password; the legacy value now sits under Account
      // as a readable JSON string.
      Assert.Null(saved["Password"]);
      Assert.Equal("legacy", (string)saved["Account"]["Password"]);
      var readBack = Load(fileSystem);
      // Equals includes the password, so this also checks that the password read back matches.
      Assert.True(readBack.Equals(configuration));
      Assert.Equal("legacy", readBack.Account.Password.Decrypt());
    }

    [Fact]
    public void EqualsCopyAndClone()
    {
      var brimerel = Load(FileSystemWith(null));
      var otherBrimerel = Load(FileSystemWith(null));
      otherBrimerel.Address = "LOCALHOST";
      otherBrimerel.Port = 3306;
      otherBrimerel.DatabaseName = "Other";
      // For the default engine, Equals ignores the port, the database name and the letter case of
      // the address, since all three differ here.
      Assert.True(brimerel.Equals(otherBrimerel));

      var mariaDb = Settings(SupportedDatabaseEngines.MariaDB);
      Assert.True(mariaDb.Equals(Settings(SupportedDatabaseEngines.MariaDB)));
      // The same fields with a different engine compare unequal.
      Assert.False(mariaDb.Equals(Settings(SupportedDatabaseEngines.AuroraDB)));
      var otherPort = Settings(SupportedDatabaseEngines.MariaDB);
      otherPort.Port = 3306;
      // For MariaDB the port does count, unlike for the default engine above.
      Assert.False(mariaDb.Equals(otherPort));
      var otherPassword = Settings(SupportedDatabaseEngines.MariaDB);
      otherPassword.Account = new AccountInfo { UserName = "analyst", Password = "other".ToSecureString() };
      Assert.False(mariaDb.Equals(otherPassword));
      // Equals with null gives false rather than throwing.
      Assert.False(mariaDb.Equals(null));

      // The copy constructor takes the settings to copy and a file system for the copy.
      var copy = new NHibernateDatabaseConfiguration(mariaDb, new MockFileSystem());
      Assert.True(copy.Equals(mariaDb));

      var clone = (NHibernateDatabaseConfiguration)mariaDb.Clone();
      Assert.Equal(mariaDb.Address, clone.Address);
      Assert.Equal(mariaDb.Port, clone.Port);
      Assert.Equal(mariaDb.DatabaseName, clone.DatabaseName);
      // Clone copies address, port and database name, but the clone's account has no user name.
      Assert.Null(clone.Account.UserName);
      // Calling Clone on a null configuration returns null without throwing, so Clone is an
      // extension method that checks for null.
      Assert.Null(((IDatabaseConfiguration)null).Clone());

      // The copy must still read its password after the source is disposed, so it holds its own
      // SecureString.
      mariaDb.Dispose();
      Assert.Equal("s3cret", copy.Account.Password.Decrypt());
    }

    [Fact]
    public void AccountsCompareUserNameAndPassword()
    {
      var account = new AccountInfo { UserName = "analyst", Password = "s3cret".ToSecureString() };

      // Passwords are compared by content, since each side holds a separate SecureString instance.
      Assert.True(account.Equals(new AccountInfo { UserName = "analyst", Password = "s3cret".ToSecureString() }));
      // User names are compared with case, unlike the address in the settings test.
      Assert.False(account.Equals(new AccountInfo { UserName = "Analyst", Password = "s3cret".ToSecureString() }));
      Assert.False(account.Equals(new AccountInfo { UserName = "analyst", Password = "other".ToSecureString() }));
      // A password on one side only makes the accounts unequal, while two missing passwords
      // compare equal.
      Assert.False(account.Equals(new AccountInfo { UserName = "analyst" }));
      Assert.True(new AccountInfo { UserName = "analyst" }.Equals(new AccountInfo { UserName = "analyst" }));
    }

    [Fact]
    public void ApplyingSettingsGivesEachEngineItsConnectionStringAndDialect()
    {
      var mariaDb = Settings(SupportedDatabaseEngines.MariaDB).ApplyConfiguration(new Configuration());
      var mariaDbConnection = new MySqlConnectionStringBuilder(mariaDb.GetProperty(Environment.ConnectionString));
      // Each MariaDB setting appears field for field in a MySQL connection string, and the port
      // comes back as a uint.
      Assert.Equal(("db.lab", 4000u, "Lab", "analyst", "s3cret"), (mariaDbConnection.Server, mariaDbConnection.Port, mariaDbConnection.Database, mariaDbConnection.UserID, mariaDbConnection.Password));
      Assert.Equal(typeof(MySQL57Dialect), DialectOf(mariaDb));

      // Aurora 5.6.10a gets MySQL55Dialect, while 5.7.12 and the short form 5.7 get
      // MySQL57Dialect.
      Assert.Equal(typeof(MySQL55Dialect), DialectOf(Settings(SupportedDatabaseEngines.AuroraDB, "5.6.10a").ApplyConfiguration(new Configuration())));
      Assert.Equal(typeof(MySQL57Dialect), DialectOf(Settings(SupportedDatabaseEngines.AuroraDB, "5.7.12").ApplyConfiguration(new Configuration())));
      Assert.Equal(typeof(MySQL57Dialect), DialectOf(Settings(SupportedDatabaseEngines.AuroraDB, "5.7").ApplyConfiguration(new Configuration())));

      var sqlServer = Settings(SupportedDatabaseEngines.SQLServer).ApplyConfiguration(new Configuration());
      var sqlServerConnection = new SqlConnectionStringBuilder(sqlServer.GetProperty(Environment.ConnectionString));
      // SQL Server takes the port after a comma in the data source, here db.lab,4000, and
      // integrated security is off so the user and password are used.
      Assert.Equal(("db.lab,4000", "Lab", "analyst", "s3cret", false), (sqlServerConnection.DataSource, sqlServerConnection.InitialCatalog, sqlServerConnection.UserID, sqlServerConnection.Password, sqlServerConnection.IntegratedSecurity));
      Assert.Equal(typeof(MsSql2012Dialect), DialectOf(sqlServer));

      var oracle = Settings(SupportedDatabaseEngines.Oracle, "12c").ApplyConfiguration(new Configuration());
      var oracleConnection = new OracleConnectionStringBuilder(oracle.GetProperty(Environment.ConnectionString));
      // Oracle packs address, port and database name into one data source, db.lab:4000/Lab, and
      // uses the managed driver.
      Assert.Equal(("db.lab:4000/Lab", "analyst", "s3cret"), (oracleConnection.DataSource, oracleConnection.UserID, oracleConnection.Password));
      Assert.Equal(typeof(Oracle12cDialect), DialectOf(oracle));
      Assert.Equal(typeof(OracleManagedDataClientDriver), Type.GetType(oracle.GetProperty(Environment.ConnectionDriver)));
      // A version of Oracle 11g gets Oracle10gDialect, while 12c and 19 get Oracle12cDialect.
      Assert.Equal(typeof(Oracle10gDialect), DialectOf(Settings(SupportedDatabaseEngines.Oracle, "Oracle 11g").ApplyConfiguration(new Configuration())));
      Assert.Equal(typeof(Oracle12cDialect), DialectOf(Settings(SupportedDatabaseEngines.Oracle, "19").ApplyConfiguration(new Configuration())));

      // For the default engine the given database name and account are replaced by the default
      // database, the default user and that user's password from the password service, but the
      // address is still taken from the settings.
      var brimerel = Settings(SupportedDatabaseEngines.BrimerelDatabase).ApplyConfiguration(new Configuration());
      var brimerelConnection = new MySqlConnectionStringBuilder(brimerel.GetProperty(Environment.ConnectionString));
      var servicePassword = DatabaseHelper.PasswordForDefaultUser(new PasswordManagementClient.PasswordManagementClient()).Decrypt();
      Assert.Equal(("db.lab", DatabaseHelper.DefaultDatabaseName, DatabaseHelper.DefaultUserName, servicePassword), (brimerelConnection.Server, brimerelConnection.Database, brimerelConnection.UserID, brimerelConnection.Password));
      Assert.Equal(typeof(MySQL57Dialect), DialectOf(brimerel));

      var noUser = Settings(SupportedDatabaseEngines.MariaDB);
      noUser.Account = new AccountInfo();
      // An account with neither user name nor password makes ApplyConfiguration throw
      // ArgumentNullException.
      Assert.Throws<ArgumentNullException>(() => noUser.ApplyConfiguration(new Configuration()));
    }

    [Fact]
    public void AFailedBuildLeavesTheRepositoryNotReady()
    {
      var builder = new SessionFactoryBuilder();

      // Build with nothing configured fails, and the failure is returned as a factory object
      // rather than thrown.
      var factory = builder.Build();

      var failed = Assert.IsType<SessionFactoryInErrorState>(factory);
      Assert.StartsWith("Failed to connect to database. ", builder.LastErrorMessage);
      // The builder, the failed factory and the repository all keep the same message, so any of
      // them can report it.
      Assert.Equal(builder.LastErrorMessage, failed.FailedReason);
      var repository = new GenericRepositorySupportedByNHibernate<TestItem>(factory);
      Assert.False(repository.IsReady);
      Assert.Equal(builder.LastErrorMessage, repository.LastError);
    }
  }
}
