/*
 * Defines how a database setup is described: an engine enum that Newtonsoft.Json reads and writes
 * by member name, an account holding a user name and a SecureString password, and the settings
 * interface for engine, version, name, address, port, security mode and account.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Security;

namespace Pegasus.Backend.Core.Repositories
{
    /// <summary>
    /// Enumerates the supported database backends.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SupportedDatabaseEngines
    {
        /// <summary>
        /// Because JSON stores these names as text, renaming a member breaks saved configurations
        /// that use it.
        /// </summary>
        BrimerelDatabase,

        MariaDB,

        SQLServer,

        Oracle,

        AuroraDB,
    }

    [JsonConverter(typeof(AccountInfoConverter))]
    public interface IAccountInfo
    {
        string UserName { get; set; }

        SecureString Password { get; set; }
    }

    public interface IDatabaseConfiguration
    {
        SupportedDatabaseEngines DatabaseEngine { get; set; }

        string DatabaseVersion { get; set; }

        string DatabaseName { get; set; }

        bool UseIntegratedSecurity { get; set; }

        /// <summary>
        /// A Port of 0 makes the NHibernate connection-string builders leave the port out.
        /// </summary>
        ushort Port { get; set; }

        string Address { get; set; }

        IAccountInfo Account { get; set; }
    }
}
