// Loads the database settings, checks them, stores one note for each name given and prints all
// notes stored.
using System;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Backend.Core.Repositories.NHibernateSupport;

// The configuration is disposed when this block is left, including by the early returns with exit
// code 1.
using (var configuration = new NHibernateDatabaseConfiguration())
{
  Console.WriteLine($"Database engine: {configuration.DatabaseEngine.ToDisplayString()}");
  try
  {
    // Validate's result and message are discarded; a failure arrives as the NHibernateException
    // caught below.
    configuration.Validate(out _);
  }
  catch (NHibernateException e)
  {
    Console.Error.WriteLine(e.Message);
    return 1;
  }

  var factory = new SessionFactoryBuilder().Config(configuration.ApplyConfiguration)
                                           .AddMapping(typeof(NoteMapping))
                                           .Build(configuration);
  var repository = new GenericRepositorySupportedByNHibernate<Note>(factory);
  // A factory that failed to build still gives a repository, which reports the failure through
  // IsReady and LastError.
  if (!repository.IsReady)
  {
    Console.Error.WriteLine(repository.LastError);
    return 1;
  }

  foreach (var name in args)
  {
    // Id is left unset; NoteMapping has NHibernate assign it on save.
    repository.Add(new Note { Name = name });
  }
  foreach (var note in repository.GetAll())
  {
    Console.WriteLine($"Stored: {note.Name}");
  }
}
return 0;

/// <summary>
/// Properties are virtual so NHibernate can build lazy-loading proxies of Note.
/// </summary>
public class Note : IEntity
{
  public virtual Guid Id { get; set; }

  public virtual string Name { get; set; }
}

public class NoteMapping : ClassMapping<Note>
{
  public NoteMapping()
  {
    Id(x => x.Id, m => m.Generator(Generators.GuidComb));
    Property(x => x.Name);
  }
}
