/*
 * Integration tests that run the repository against real databases: a MariaDB server reached with
 * the default account, and a default SQLite file. Settings are loaded from an empty mock file
 * system, so no settings file exists for them, and passwords come from the password client.
 * StoreReadAndRemove runs one shared sequence of add, read, query, update and removal against
 * whichever repository a test builds, and it ends with the store empty. One test points at port 1
 * to check that an unreachable server leaves the repository not ready instead of throwing.
 */
using System;
using System.IO.Abstractions.TestingHelpers;
using System.Linq;
using PasswordManagementClient;
using Pegasus.Backend.Core.Repositories.NHibernateSupport;
using Pegasus.Common.Utilities;
using Xunit;
using Configuration = NHibernate.Cfg.Configuration;
using Environment = NHibernate.Cfg.Environment;

namespace Pegasus.Backend.Core.Repositories.Tests
{
  /// <summary>
  /// Runs against the local MariaDB that .ci/start-mariadb starts, and the default SQLite file.
  /// </summary>
  public class DatabaseTests
  {
    private static NHibernateDatabaseConfiguration DefaultSettings()
    {
      return new NHibernateDatabaseConfiguration(new MockFileSystem(), new PasswordManagementClient.PasswordManagementClient());
    }

    /// <summary>
    /// The port defaults to 0; RepositoryIsNotReadyWhileTheServerIsDown passes 1 so that connecting
    /// fails.
    /// </summary>
    private static NHibernateDatabaseConfiguration MariaDbSettings(string password, ushort port = 0)
    {
      var configuration = DefaultSettings();
      configuration.DatabaseEngine = SupportedDatabaseEngines.MariaDB;
      configuration.Port = port;
      // The user name is always the default one, so only the password decides whether the server
      // accepts the connection.
      configuration.Account = new AccountInfo { UserName = DatabaseHelper.DefaultUserName, Password = password.ToSecureString() };
      return configuration;
    }

    private static string DefaultUserPassword()
    {
      // Decrypt turns the SecureString back into plain text so it can be passed to MariaDbSettings
      // or compared.
      return DatabaseHelper.PasswordForDefaultUser(new PasswordManagementClient.PasswordManagementClient()).Decrypt();
    }

    private static void StoreReadAndRemove(IRepository<TestItem> repository)
    {
      Assert.True(repository.IsReady);
      // Clears rows left by earlier runs, because the counts asserted below assume an empty table
      // at the start.
      repository.RemoveAll();
      var alpha = new TestItem { Name = "Alpha" };
      var beta = new TestItem { Name = "Beta" };
      repository.Add(alpha);
      repository.Add(beta);

      Assert.Equal("Alpha", repository.Get(alpha.Id).Name);
      // An unknown id gives null rather than throwing.
      Assert.Null(repository.Get(Guid.NewGuid()));
      Assert.Equal(new[] { "Alpha", "Beta" }, repository.GetAll().Select(item => item.Name).OrderBy(name => name));
      Assert.Equal(beta.Id, Assert.Single(repository.FindBy(item => item.Name == "Beta")).Id);
      // The second argument projects each match: Beta comes back as BETA and keeps beta's Id.
      Assert.Equal("BETA", Assert.Single(repository.FindBy(item => item.Name == "Beta", item => new TestItem { Id = item.Id, Name = item.Name.ToUpperInvariant() })).Name);

      alpha.Name = "Alpha 2";
      repository.AddOrUpdate(alpha);
      // AddOrUpdate on an item without an Id inserts it, so three rows exist afterwards: Alpha 2,
      // Beta and Gamma.
      repository.AddOrUpdate(new TestItem { Name = "Gamma" });
      Assert.Equal("Alpha 2", repository.Get(alpha.Id).Name);
      Assert.Equal(3, repository.GetAll().Count());

      // The Get after this block checks that a change saved through the caller's own session is
      // visible outside it.
      using (var session = repository.OpenSession())
      {
        var item = repository.GetWithSession(session, beta.Id);
        item.Name = "Beta 2";
        repository.SaveOrUpdateWithSession(session, item);
      }
      Assert.Equal("Beta 2", repository.Get(beta.Id).Name);

      repository.Remove(alpha.Id);
      Assert.Null(repository.Get(alpha.Id));
      Assert.Equal(2, repository.GetAll().Count());
      repository.RemoveAll();
      Assert.Empty(repository.GetAll());
    }

    [Fact]
    public void ValidateConnectsWithTheDefaultSettingsAndRejectsAWrongPassword()
    {
      // With no settings file the defaults validate, and no message is reported.
      Assert.True(DefaultSettings().Validate(out var errorMessage));
      Assert.Null(errorMessage);

      // A wrong password makes Validate throw instead of returning false; the message carries the
      // server's access-denied text.
      var failure = Assert.Throws<NHibernateException>(() => MariaDbSettings("wrong password").Validate(out _));
      Assert.Contains("Access denied", failure.Message);
    }

    [Fact]
    public void RepositoryOnMariaDbFromTheSettings()
    {
      var configuration = MariaDbSettings(DefaultUserPassword());
      var factory = new SessionFactoryBuilder().Config(configuration.ApplyConfiguration)
                                               .AddMapping(typeof(TestItemMapping))
                                               .Build(configuration);

      StoreReadAndRemove(new GenericRepositorySupportedByNHibernate<TestItem>(factory));
    }

    [Fact]
    public void RepositoryOnTheDefaultSqLiteDatabase()
    {
      // The SQLite setup brings its own configuration, so Build takes no settings here.
      var factory = DatabaseHelper.SelectAndSetupDefaultSqLiteDB().AddMapping(typeof(TestItemMapping)).Build();

      StoreReadAndRemove(new GenericRepositorySupportedByNHibernate<TestItem>(factory));
    }

    [Fact]
    public void TheDefaultMariaDbTakesTheDefaultUsersPassword()
    {
      // The password service must hold different passwords for the root and default users.
      Assert.NotEqual(DefaultUserPassword(), DatabaseHelper.PasswordForRootUser(new PasswordManagementClient.PasswordManagementClient()).Decrypt());

      // Unlike StoreReadAndRemove, this removes only its own item and leaves other rows in place.
      var factory = DatabaseHelper.SelectAndSetupDefaultMariaDB().AddMapping(typeof(TestItemMapping)).Build();
      var repository = new GenericRepositorySupportedByNHibernate<TestItem>(factory);
      var item = new TestItem { Name = "Default" };
      repository.Add(item);
      Assert.Equal("Default", repository.Get(item.Id).Name);
      repository.Remove(item.Id);
    }

    [Fact]
    public void RepositoryIsNotReadyWhileTheServerIsDown()
    {
      var configuration = MariaDbSettings(DefaultUserPassword(), port: 1);
      // Setting Hbm2ddlKeyWords to none stops NHibernate from connecting to read reserved words
      // while building, so the build succeeds and the failure shows up only when the repository
      // checks the connection.
      var factory = configuration.ApplyConfiguration(new Configuration())
                                 .SetProperty(Environment.Hbm2ddlKeyWords, "none")
                                 .BuildSessionFactory();
      var repository = new GenericRepositorySupportedByNHibernate<TestItem>(factory);

      Assert.False(repository.IsReady);
      // This is the same prefix that SessionFactoryBuilder reports after a failed build.
      Assert.StartsWith("Failed to connect to database. ", repository.LastError);
    }
  }
}
