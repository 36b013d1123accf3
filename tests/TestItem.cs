/*
 * A minimal entity with a Guid id and a name, mapped for NHibernate so the repository tests can
 * store it.
 */
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Pegasus.Backend.Core.DataObjects;

namespace Pegasus.Backend.Core.Repositories.Tests
{
  public class TestItem : IEntity
  {
    public virtual Guid Id { get; set; }

    public virtual string Name { get; set; }
  }

  public class TestItemMapping : ClassMapping<TestItem>
  {
    public TestItemMapping()
    {
      // GuidComb has NHibernate assign the Id on save, so tests read an item's Id only after
      // adding it.
      Id(x => x.Id, m => m.Generator(Generators.GuidComb));
      Property(x => x.Name);
    }
  }
}
