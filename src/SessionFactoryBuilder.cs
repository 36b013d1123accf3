/*
 * Fluent builder that collects an NHibernate configuration and entity mappings and turns them into
 * a session factory. The constructor turns on SQL logging and schema update; Config, AddMapping,
 * AddMappings and UseInterceptor must be called before Build, which compiles the mappings and adds
 * them to the configuration. If building fails, a SessionFactoryInErrorState carrying the message
 * is returned instead of an exception. With integrated security the factory is built while
 * impersonating the configured account.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Cfg.MappingSchema;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Utilities;
using NorleriaWin32;

namespace Pegasus.Backend.Core.Repositories
{
  public class SessionFactoryBuilder
  {
    private readonly ModelMapper _mapper;
    private Configuration _config;
    private ILogger _logger;

    public SessionFactoryBuilder()
    {
      _config = new Configuration().DataBaseIntegration(c =>
                                                        {
                                                          c.LogFormattedSql = true;
                                                          c.LogSqlInConsole = true;
                                                          // Update makes NHibernate adjust the schema to the
                                                          // mappings when the factory is built.
                                                          c.SchemaAction = SchemaAutoAction.Update;
                                                        });
      _mapper = new ModelMapper();

      _logger = CommonLogger.GetCurrent<SessionFactoryBuilder>();
    }

    public SessionFactoryBuilder Config(Func<Configuration, Configuration> nhibernateConfigExpression)
    {
      // The delegate's result replaces the configuration, so it must return one; a null result
      // would break every later call.
      _config = nhibernateConfigExpression.Invoke(_config);
      return this;
    }

    public SessionFactoryBuilder AddMapping(Type type)
    {
      _mapper.AddMapping(type);
      return this;
    }

    public SessionFactoryBuilder AddMappings(IEnumerable<Type> types)
    {
      _mapper.AddMappings(types);
      return this;
    }

    public SessionFactoryBuilder UseInterceptor(IInterceptor interceptor)
    {
      _config.SetInterceptor(interceptor);
      return this;
    }

    public ISessionFactory Build(IDatabaseConfiguration databaseConfiguration)
    {
      HbmMapping mapping = _mapper.CompileMappingForAllExplicitlyAddedEntities();
      _config.AddMapping(mapping);

      if (!databaseConfiguration.UseIntegratedSecurity)
      {
        return BuildSessionFactory();
      }

      // The logon token for the account's name and password is disposed once the factory has been
      // built.
      using (var token = NetworkHelper.LogonUser(databaseConfiguration.Account.UserName, databaseConfiguration.Account.Password, Logon32Type.NewCredentials))
      {
        // NewCredentials keeps the local identity and uses the given account for outgoing network
        // connections while the factory is built.
        return WindowsIdentity.RunImpersonated(token, BuildSessionFactory);
      }
    }

    public ISessionFactory Build()
    {
      HbmMapping mapping = _mapper.CompileMappingForAllExplicitlyAddedEntities();
      _config.AddMapping(mapping);

      // This overload builds the mappings before the factory; the overload taking a configuration
      // does not.
      _config.BuildMapping();
      return BuildSessionFactory();
    }

    private ISessionFactory BuildSessionFactory()
    {
      try
      {
        return _config.BuildSessionFactory();
      }
      catch (Exception e)
      {
        _logger.LogError(e, "Failed to create session factory");
        // Appends the inner message after two spaces, e.g. "Failed to connect to database. timeout
        // refused".
        LastErrorMessage = "Failed to connect to database. " + e.Message;

        if (e.InnerException != null)
        {
          LastErrorMessage += "  " + e.InnerException.Message;
        }
        
        return new SessionFactoryInErrorState { FailedReason = LastErrorMessage};
      }
    }

    public string LastErrorMessage { get; private set; }

    public void UpdateSchema()
    {
      // Schema changes are written to the trace log and, with true, also applied to the database.
      new SchemaUpdate(_config).Execute(s =>
                                        {
                                          _logger.LogTrace("{sql}", s);
                                        },
                                        true);
    }
  }
}
