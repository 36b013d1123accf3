/*
 * Builds session factory builders for two fixed local databases: a MariaDB server on localhost,
 * using the default user whose password is fetched from a password management client, and a SQLite
 * file in the common application data folder. Each method configures the NHibernate dialect and
 * connection string and returns the builder for the caller to add mappings and build.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Security;
using MySql.Data.MySqlClient;
using NHibernate.Cfg;
using NHibernate.Dialect;
using PasswordManagementClient;
using PasswordManagementCommon;
using Environment = System.Environment;

namespace Pegasus.Backend.Core.Repositories
{
  public static class DatabaseHelper
  {
    public const string DefaultDatabaseName = "NanoDropOneData";
    public const string DefaultUserName = "PegasusUser";
    public const string RootUserName = "root";

    public const string DefaultServerName = "localhost";

    /// <summary>
    /// Connects the client to the local server first, then asks for the database password of the
    /// default user.
    /// </summary>
    public static SecureString PasswordForDefaultUser(IPasswordManagementClient client)
    {
      client.Connect(DefaultServerName);
      return client.GetPasswordForUser(Target.Database, DefaultUserName);
    }

    public static SecureString PasswordForRootUser(IPasswordManagementClient client)
    {
      client.Connect(DefaultServerName);
      return client.GetPasswordForUser(Target.Database, RootUserName);
    }

    public static SessionFactoryBuilder SelectAndSetupDefaultMariaDB()
    {
      // The client is disposed when this block ends, after the password has been fetched and
      // placed in the connection string.
      using (var pwClient = new PasswordManagementClient.PasswordManagementClient())
      {
        var connectionStringBuilder = new MySqlConnectionStringBuilder
        {
          Database = DefaultDatabaseName,
          PersistSecurityInfo = false,
          Server = DefaultServerName,
          UserID = DefaultUserName,
          Password = PasswordForDefaultUser(pwClient).Decrypt()
        };

        // Config runs its delegate at once, so the connection string is read here while still
        // inside the using block.
        return new SessionFactoryBuilder().Config(cfg => cfg.DataBaseIntegration(c =>
                                                                                 {
                                                                                   c.Dialect<MySQL57Dialect>();
                                                                                   c.ConnectionString = connectionStringBuilder.ConnectionString;
                                                                                 }));
      }
    }

    public static SessionFactoryBuilder SelectAndSetupDefaultSqLiteDB()
    {
      var commonDbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                      "Brimerel Scientific",
                                      "Pegasus");
      // The folder is created on first use so SQLite can create the database file in it.
      if (!Directory.Exists(commonDbPath))
      {
        Directory.CreateDirectory(commonDbPath);
      }
      var dbFilePath = Path.Combine(commonDbPath, "ndo_data.db");

      // Version 3 selects the SQLite 3 file format for the file at dbFilePath.
      var connectionStringBuilder = new SQLiteConnectionStringBuilder { DataSource = dbFilePath, Version = 3 };
      return new SessionFactoryBuilder().Config(cfg => cfg.DataBaseIntegration(c =>
                                                                               {
                                                                                 c.Dialect<SQLiteDialect>();
                                                                                 c.ConnectionString = connectionStringBuilder.ConnectionString;
                                                                               }));
    }
  }
}
