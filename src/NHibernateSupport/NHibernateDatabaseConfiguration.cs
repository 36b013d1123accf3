/*
 * Turns the inherited database settings into an NHibernate Configuration. ApplyConfiguration sets
 * the connection string and chooses a SQL dialect, and for Oracle a driver, from the engine and
 * its version string. BuildConnectionString dispatches on the engine to one builder per
 * connection-string format. The SQL Server, Oracle and MySQL-style builders use either integrated
 * security or the Account's user name and decrypted password, while the Brimerel builder fetches
 * its password from a password management client. Validate applies the settings to a fresh
 * Configuration and opens one session to prove the connection works, and wraps any failure in
 * NHibernateException.
 */
using System;
using System.Linq;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Principal;
using System.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using MySql.Data.MySqlClient;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Cfg;
using NHibernate.Cfg.Loquacious;
using Oracle.ManagedDataAccess.Client;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using PasswordManagementClient;
using NorleriaWin32;

namespace Pegasus.Backend.Core.Repositories.NHibernateSupport
{
    /// <summary>
    /// Encapsulates database configuration settings and how to apply them.
    /// </summary>
    public sealed class NHibernateDatabaseConfiguration : DatabaseConfiguration, IDisposable
    {
        /// <summary>
        /// Used only by the Brimerel builder, which connects it to Address and asks it for the
        /// database user's password.
        /// </summary>
        private readonly IPasswordManagementClient _passwordManagementClient;
        private ILogger _logger;

        /// <summary>
        /// Passes the real file system and a new password client to the internal constructor, so
        /// its null check applies, then takes a logger named after this class.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public NHibernateDatabaseConfiguration()
            : this(new FileSystem(), new PasswordManagementClient.PasswordManagementClient())
        {
            _logger = CommonLogger.GetCurrent(nameof(NHibernateDatabaseConfiguration));
        }

        /// <summary>
        /// Creates a <see cref="NHibernateDatabaseConfiguration"/> from the specified values.
        /// </summary>
        /// <param name="initialValues">
        /// If not null, the initial values for the configuration.
        /// </param>
        /// <param name="fileSystem">
        /// An <see cref="IFileSystem"/> implementation to use.
        /// </param>
        public NHibernateDatabaseConfiguration(IDatabaseConfiguration initialValues, IFileSystem fileSystem)
            : base(initialValues, fileSystem)
        {
            // This constructor passes initial values to the base and always creates its own
            // password client; no client can be supplied through it.
            _passwordManagementClient = new PasswordManagementClient.PasswordManagementClient();
        }

        internal NHibernateDatabaseConfiguration(IFileSystem fileSystem, IPasswordManagementClient passwordManagementClient)
            : base(fileSystem)
        {
            // The internal constructor rejects a null client, so Dispose and the Brimerel lookup
            // can rely on it.
            _passwordManagementClient = passwordManagementClient ?? throw new ArgumentNullException(nameof(passwordManagementClient));
        }

        /// <summary>
        /// Base state is disposed first, then the client, which is disposed only if its runtime
        /// type implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            base.Dispose();
            (_passwordManagementClient as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Inside the lambda the connection string is built before the dialect switch, so an engine
        /// outside the enum throws in BuildConnectionString first, and the Brimerel engine contacts
        /// the password client during this call.
        /// </summary>
        public Configuration ApplyConfiguration(Configuration originalConfiguration)
        {
            return originalConfiguration.DataBaseIntegration(c =>
            {
                c.ConnectionString = BuildConnectionString();
                switch (DatabaseEngine)
                {
                    // Both engines get the MySQL 5.7 dialect without DatabaseVersion being read.
                    case SupportedDatabaseEngines.BrimerelDatabase:
                    case SupportedDatabaseEngines.MariaDB:
                        c.Dialect<MySQL57Dialect>();
                        break;
                    case SupportedDatabaseEngines.SQLServer:
                        c.Dialect<MsSql2012Dialect>();
                        break;
                    case SupportedDatabaseEngines.Oracle:
                        // The first run of digits in DatabaseVersion is the major version: "Oracle
                        // 19.3.0" and "19" give 19. If there are no digits, Result throws a
                        // NotSupportedException.
                        var majorVersion = int.Parse(Regex.Match(DatabaseVersion, @"^\D*(\d+)(\D.*)?$").Result("$1"));
                        // Version 12 and later get the 12c dialect; "11.2" parses to 11 and
                        // selects the 10g dialect.
                        if (majorVersion >= 12)
                        {
                            c.Dialect<Oracle12cDialect>();
                        }
                        else
                        {
                            c.Dialect<Oracle10gDialect>();
                        }
                        // The Oracle case is the only one that names a driver here.
                        c.Driver<OracleManagedDataClientDriver>();
                        break;
                    case SupportedDatabaseEngines.AuroraDB:
                        // Major and minor digits are joined before comparing: "5.7.12" and "5.7"
                        // give "57", "5,6" gives "56". A version with a two-digit minor such as
                        // "5.10.1" joins to "510", which is treated as at least 57.
                        var majorAndMinor = Regex.Match(DatabaseVersion, @"^\D*(\d+)[\.,](\d+)(\D.*)?$").Result("$1$2");
                        // "5.6.10" joins to 56 and selects the 5.5 dialect; a version with no
                        // minor part, such as "5", does not match, and Result throws.
                        if (int.Parse(majorAndMinor) >= 57)
                        {
                            c.Dialect<MySQL57Dialect>();
                        }
                        else
                        {
                            c.Dialect<MySQL55Dialect>();
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            });
        }

        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private string BuildConnectionString()
        {
            switch (DatabaseEngine)
            {
                // The Brimerel builder does not read Account or UseIntegratedSecurity; its user
                // comes from DatabaseUserName and its password from the password client.
                case SupportedDatabaseEngines.BrimerelDatabase:
                    return BrimerelDatabaseConnectionString();
                case SupportedDatabaseEngines.MariaDB:
                    return MariaDbConnectionString(Account);
                case SupportedDatabaseEngines.SQLServer:
                    return SqlServerConnectionString(Account);
                case SupportedDatabaseEngines.Oracle:
                    return OracleConnectionString(Account);
                case SupportedDatabaseEngines.AuroraDB:
                    return MariaDbConnectionString(Account); // Aurora shares a connection string with MariaDB.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Builds a connection string for Oracle. This builder makes a lot of assumptions based
        /// on current assumptions (e.g. service accounts are "bound"/managed, etc).
        /// </summary>
        /// <param name="accountInfo"></param>
        /// <returns></returns>
        private string OracleConnectionString(IAccountInfo accountInfo)
        {
            // UserID "/" is Oracle's form for an operating-system authenticated login, kept when
            // integrated security is on; address db1, port 1521 and name ORCL give the data source
            // "db1:1521/ORCL".
            var connectionBuilder = new OracleConnectionStringBuilder
            {
                // Easy Connect syntax (EZCONNECT). Port is optional.
                DataSource = Port > 0 ? $"{Address}:{Port}/{DatabaseName}" : $"{Address}/{DatabaseName}",
                PersistSecurityInfo = false,
                UserID = "/"
            };

            // Returning here before Account is read means Account may be null under integrated
            // security; the same holds in the SQL Server and MySQL builders.
            if (UseIntegratedSecurity)
            {
                return connectionBuilder.ConnectionString;
            }

            if (accountInfo == null)
            {
                throw new ArgumentNullException(nameof(accountInfo));
            }

            connectionBuilder.UserID = accountInfo.UserName ?? throw new ArgumentNullException(nameof(IAccountInfo.UserName));
            // Only the user name is required: a null Password is not checked, and null is passed
            // to the builder.
            connectionBuilder.Password = accountInfo.Password?.Decrypt();

            return connectionBuilder.ConnectionString;
        }

        /// <summary>
        /// Build a connection string for MS SQL
        /// </summary>
        /// <returns></returns>
        private string SqlServerConnectionString(IAccountInfo accountInfo)
        {
            // Address sql1 and port 1433 give "sql1,1433"; port 0 leaves just the address.
            var connectionBuilder = new SqlConnectionStringBuilder
            {
                // Server,port syntax. Port is optional.
                DataSource = Port > 0 ? $"{Address},{Port}" : Address,
                InitialCatalog = DatabaseName,
                IntegratedSecurity = UseIntegratedSecurity,
                PersistSecurityInfo = false
            };

            // The initializer above has already set IntegratedSecurity, so nothing else is needed
            // in this mode.
            if (UseIntegratedSecurity)
            {
                return connectionBuilder.ConnectionString;
            }

            if (accountInfo == null)
            {
                throw new ArgumentNullException(nameof(accountInfo));
            }

            connectionBuilder.UserID = accountInfo.UserName ?? throw new ArgumentNullException(nameof(IAccountInfo.UserName));
            connectionBuilder.Password = accountInfo.Password?.Decrypt();

            return connectionBuilder.ConnectionString;
        }

        /// <summary>
        /// Builds a connection string for MariaDB/AuroraDb (apparently they're compatible).
        /// </summary>
        /// <returns>
        /// The connection string.
        /// </returns>
        private string MariaDbConnectionString(IAccountInfo accountInfo)
        {
            // Shared by MariaDB and Aurora; the port is written only when nonzero, so port 0
            // leaves the builder's default.
            var connectionBuilder = new MySqlConnectionStringBuilder
            {
                Database = DatabaseName,
                PersistSecurityInfo = false,
                Server = Address,
            };

            if (Port > 0)
            {
                connectionBuilder.Port = Port;
            }

            if (UseIntegratedSecurity)
            {
                // Unlike the SQL Server builder, integrated security is set only in this branch.
                connectionBuilder.IntegratedSecurity = true;
                return connectionBuilder.ConnectionString;
            }
            
            if (accountInfo == null)
            {
                throw new ArgumentNullException(nameof(accountInfo));
            }

            connectionBuilder.UserID = accountInfo.UserName ?? throw new ArgumentNullException(nameof(IAccountInfo.UserName));
            connectionBuilder.Password = accountInfo.Password?.Decrypt();

            return connectionBuilder.ConnectionString;
        }

        /// <summary>
        /// Special connection builder for Brimerel's database.
        /// </summary>
        /// <returns></returns>
        private string BrimerelDatabaseConnectionString()
        {
            // Reads DefaultDatabaseName and DatabaseUserName from the base class instead of
            // DatabaseName and Account, and sets no port.
            var connectionBuilder = new MySqlConnectionStringBuilder
            {
                Database = DefaultDatabaseName,
                PersistSecurityInfo = false,
                Server = Address,
                UserID = DatabaseUserName
            };

            _passwordManagementClient.Connect(Address);
            // The password is requested for the Database target and the user name set just above,
            // after the client has connected to Address, then decrypted into the builder.
            connectionBuilder.Password = _passwordManagementClient.GetPasswordForUser(PasswordManagementCommon.Target.Database, connectionBuilder.UserID).Decrypt();

            return connectionBuilder.ConnectionString;
        }

        /// <summary>
        /// Success is the return value: true when the session's connection is Open. errorMessage is
        /// always set to null, and failures are thrown as NHibernateException with the original
        /// message appended instead of returning false.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public override bool Validate(out string errorMessage)
        {
            errorMessage = null;

            try
            {
                // Build a new configuration and connect
                Configuration config = ApplyConfiguration(new Configuration());

                // Reading Connection opens it, so a wrong address or account fails here.
                bool ConnectionOpens()
                {
                    // Each call builds and disposes a whole session factory, so nothing from
                    // validation stays cached.
                    using (var factory = config.BuildSessionFactory())
                    using (var session = factory.OpenSession())
                    {
                        return session.Connection.State == ConnectionState.Open;
                    }
                }

                if (UseIntegratedSecurity)
                {
                    // The connection is opened while impersonating a Windows service logon of
                    // Account, so the database sees that identity and not the process's; a null
                    // Account fails here and is wrapped below.
                    using (SafeAccessTokenHandle token = NetworkHelper.LogonUser(Account.UserName, Account.Password, Logon32Type.Service))
                    {
                        return WindowsIdentity.RunImpersonated(token, ConnectionOpens);
                    }
                }

                return ConnectionOpens();
            }
            catch (Exception ex)
            {
                // Any exception from configuration, logon or connecting ends here, for example the
                // NotSupportedException from a version string that does not match.
                throw new NHibernateException("Unable to validate configuration" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Thrown by Validate; the constructors follow the standard Exception set, including the
    /// serialization one.
    /// </summary>
    public class NHibernateException : Exception
    {
        public NHibernateException()
        {
        }

        public NHibernateException(string message)
            : base(message)
        {
        }

        public NHibernateException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected NHibernateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
