/*
 * Generic NHibernate repository for entities keyed by Guid. Most operations open their own session
 * from the factory, do their work and dispose it; callers that need several steps in one session
 * use OpenSession with the WithSession methods and dispose that session themselves. Deletes run in
 * a transaction and are rolled back on NHibernate errors. IsReady reports whether the database can
 * be reached and leaves the reason in LastError.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Pegasus.Backend.Core.DataObjects;
using NHibernate;
using NHibernate.Linq;
using Microsoft.Extensions.Logging;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Core.Repositories.NHibernateSupport
{
  public class GenericRepositorySupportedByNHibernate<T> : IRepository<T>
    where T : class, IEntity
  {
    private readonly ISessionFactory _sessionFactory;
    private ILogger _logger;

    public GenericRepositorySupportedByNHibernate(ISessionFactory sessionFactory)
    {
      _sessionFactory = sessionFactory;
      // The logger is named after the runtime type, so each closed generic gets its own category.
      _logger = CommonLogger.GetCurrent(GetType().Name);
    }

    public T Get(Guid id)
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        return session.Get<T>(id);
      }
    }

    /// <summary>
    /// Uses the caller's session, which stays open, so lazily loaded members can still be read
    /// afterwards.
    /// </summary>
    public T GetWithSession(ISession session, Guid id)
    {
      return session.Get<T>(id);
    }

    public IEnumerable<T> GetAll()
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        // ToList runs the query before the session is disposed; returning the bare query would
        // fail once the session is closed.
        return session.Query<T>().ToList();
      }
    }

    public void Add(T item)
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        session.Save(item);
        // Flush sends the pending insert to the database before the session is disposed, because
        // no transaction is committed here.
        session.Flush();
      }
    }

    public void AddOrUpdate(T item)
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        // SaveOrUpdate inserts a new entity or updates one that already exists, decided by
        // NHibernate from the entity's identifier.
        session.SaveOrUpdate(item);
        session.Flush();
      }
    }

    public void RemoveAll()
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        using (var transaction = session.BeginTransaction())
        {
          try
          {
            // A bulk delete of every row of T, issued as one statement rather than loading each
            // entity.
            session.Query<T>().Delete();
            transaction.Commit();
          }
          catch (NHibernateException)
          {
            transaction.Rollback();
            // Only NHibernateException leads to the explicit rollback; it is replaced by a new
            // exception with a fixed message, and other exceptions pass through unchanged.
            throw new NHibernateException("RemoveAll failed");
          }
        }
      }
    }

    public void Remove(Guid id)
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        using (var transaction = session.BeginTransaction())
        {
          try
          {
            // Load gives a reference without querying first; the row is read when Delete needs it.
            var item = session.Load<T>(id);
            session.Delete(item);
            transaction.Commit();
          }
          catch (NHibernateException)
          {
            transaction.Rollback();
            throw new NHibernateException("Remove failed");
          }
        }
      }
    }

    public IEnumerable<T> FindBy(Expression<Func<T, bool>> predicate)
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        return session.Query<T>().Where(predicate).ToList();
      }
    }

    public IEnumerable<T> FindBy(Expression<Func<T, bool>> predicate, Func<T, T> process)
    {
      using (var session = _sessionFactory.OpenSession())
      {
        if (session == null)
        {
          throw new NHibernateException("Session is failed to open");
        }
        IQueryable<T> items = session.Query<T>().Where(predicate);
        // A null process returns the plain filtered list, the same as the overload above.
        if (items == null || process == null)
        {
          return items?.ToList();
        }
        var list = new List<T>();
        // Enumerating runs the query inside the open session, and process is applied to each
        // entity before the session closes.
        foreach (var item in items)
        {
          list.Add(process(item));
        }
        return list;
      }
    }

    /// <summary>
    /// The caller owns the returned session and must dispose it; it pairs with GetWithSession and
    /// SaveOrUpdateWithSession.
    /// </summary>
    public ISession OpenSession()
    {
      return _sessionFactory.OpenSession();
    }

    public void SaveOrUpdateWithSession(ISession session, T item)
    {
      session.SaveOrUpdate(item);
      // Flushes at once so the change is written even if the caller's session is never flushed
      // later.
      session.Flush();
    }

    public bool IsReady
    {
      get
      {
        // A factory built after a failure cannot open sessions, so its stored reason is reported
        // instead of trying.
        if (_sessionFactory is SessionFactoryInErrorState sessionFactoryInErrorState)
        {
          LastError = sessionFactoryInErrorState.FailedReason;
          return false;
        }

        try
        {
          using (var session = _sessionFactory.OpenSession())
          {
            // Ready only if a session opens and its connection is neither broken nor closed.
            return session.Connection.State != ConnectionState.Broken && session.Connection.State != ConnectionState.Closed;
          }
        }
        catch (Exception e)
        {
          // Combines outer and inner messages, e.g. outer timeout and inner refused gives "Failed
          // to connect to database. timeout  refused". On success LastError keeps its previous
          // value.
          LastError = "Failed to connect to database. " + e.Message;
          if (e.InnerException != null)
          {
            LastError += "  " + e.InnerException.Message;
          }
          _logger.LogError(e, "Database connection is down.");
          return false;
        }
      }
    }

    public string LastError { get; private set; }
  }
}
