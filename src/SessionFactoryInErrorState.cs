using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Metadata;
using NHibernate.Stat;

namespace Pegasus.Backend.Core.Repositories
{
  public class SessionFactoryInErrorState : ISessionFactory
  {
    /// <summary>
    /// Does nothing, so disposing the factory while cleaning up never throws.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// These methods are not async, so they throw directly when called instead of returning a
    /// faulted task.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictAsync(Type persistentClass, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictAsync(Type persistentClass, object id, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictEntityAsync(string entityName, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictEntityAsync(string entityName, object id, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictCollectionAsync(string roleName, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictCollectionAsync(string roleName, object id, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictQueriesAsync(CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    public Task EvictQueriesAsync(string cacheRegion, CancellationToken cancellationToken = default)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Session options cannot be configured, for the same reason no session can be opened.
    /// </summary>
    public ISessionBuilder WithOptions()
    {
      throw new NotImplementedException();
    }

    public ISession OpenSession(DbConnection connection)
    {
      throw new NotImplementedException();
    }

    public ISession OpenSession(IInterceptor sessionLocalInterceptor)
    {
      throw new NotImplementedException();
    }

    public ISession OpenSession(DbConnection conn, IInterceptor sessionLocalInterceptor)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Throws NotImplementedException, which the repository methods do not catch, so a call reaches
    /// the caller unless IsReady was checked first.
    /// </summary>
    public ISession OpenSession()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Plain property with no statistics behind it; it stays null unless a caller sets it.
    /// </summary>
    public IStatistics Statistics { get; set; }

    public IStatelessSessionBuilder WithStatelessOptions()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Stateless sessions are unavailable too, whichever overload is used.
    /// </summary>
    public IStatelessSession OpenStatelessSession()
    {
      throw new NotImplementedException();
    }

    public IStatelessSession OpenStatelessSession(DbConnection connection)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// No metadata exists because no mappings were built into this object.
    /// </summary>
    public IClassMetadata GetClassMetadata(Type persistentClass)
    {
      throw new NotImplementedException();
    }

    public IClassMetadata GetClassMetadata(string entityName)
    {
      throw new NotImplementedException();
    }

    public ICollectionMetadata GetCollectionMetadata(string roleName)
    {
      throw new NotImplementedException();
    }

    public IDictionary<string, IClassMetadata> GetAllClassMetadata()
    {
      throw new NotImplementedException();
    }

    public IDictionary<string, ICollectionMetadata> GetAllCollectionMetadata()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Close throws even though Dispose does not.
    /// </summary>
    public void Close()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Cache eviction has no cache to act on, so every Evict overload throws.
    /// </summary>
    public void Evict(Type persistentClass)
    {
      throw new NotImplementedException();
    }

    public void Evict(Type persistentClass, object id)
    {
      throw new NotImplementedException();
    }

    public void EvictEntity(string entityName)
    {
      throw new NotImplementedException();
    }

    public void EvictEntity(string entityName, object id)
    {
      throw new NotImplementedException();
    }

    public void EvictCollection(string roleName)
    {
      throw new NotImplementedException();
    }

    public void EvictCollection(string roleName, object id)
    {
      throw new NotImplementedException();
    }

    public void EvictQueries()
    {
      throw new NotImplementedException();
    }

    public void EvictQueries(string cacheRegion)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Starts false, even though no session can be opened.
    /// </summary>
    public bool IsClosed { get; set; }

    public FilterDefinition GetFilterDefinition(string filterName)
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Null unless set, so callers enumerating filter names must expect null.
    /// </summary>
    public ICollection<string> DefinedFilterNames { get; set; }

    public ISession GetCurrentSession()
    {
      throw new NotImplementedException();
    }

    /// <summary>
    /// Set from SessionFactoryBuilder.LastErrorMessage and copied into the repository's LastError
    /// by IsReady.
    /// </summary>
    public string FailedReason { get; set; }
  }
}
