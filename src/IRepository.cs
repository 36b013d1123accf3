/*
 * Declares a generic store for Guid-keyed entities with lookup, listing, adding, add-or-update,
 * removal and predicate queries. It also has calls that open an NHibernate ISession and load or
 * save through it, plus a readiness flag and the last error text.
 */
using Pegasus.Backend.Core.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using NHibernate;

namespace Pegasus.Backend.Core.Repositories
{
    public interface IRepository<T> where T: IEntity
    {
        T Get(Guid id);
        IEnumerable<T> GetAll();
        void Add(T item);
        void AddOrUpdate(T item);
        void RemoveAll();
        void Remove(Guid id);
        IEnumerable<T> FindBy(Expression<Func<T, bool>> predicate);
        IEnumerable<T> FindBy(Expression<Func<T, bool>> predicate, Func<T, T> process);
        ISession OpenSession();
        T GetWithSession(ISession session, Guid id);
        void SaveOrUpdateWithSession(ISession session, T item);
        bool IsReady { get; }
        string LastError { get; }
    }
}
