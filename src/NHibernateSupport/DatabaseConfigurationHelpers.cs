/*
 * Copies any IDatabaseConfiguration into a new NHibernateDatabaseConfiguration, cloning its
 * strings; the account passed on is null unless the source account implements ICloneable. A null
 * source returns null.
 */
namespace Pegasus.Backend.Core.Repositories.NHibernateSupport
{
  public static class DatabaseConfigurationHelpers
  {
    public static object Clone(this IDatabaseConfiguration item)
    {
      if (item == null)
      {
        return null;
      }

      return new NHibernateDatabaseConfiguration
             {
               Address = item.Address?.Clone() as string,
               DatabaseEngine = item.DatabaseEngine,
               DatabaseName = item.DatabaseName?.Clone() as string,
               DatabaseVersion = item.DatabaseVersion?.Clone() as string,
               Port = item.Port,
               UseIntegratedSecurity = item.UseIntegratedSecurity,
               Account = (item.Account as System.ICloneable)?.Clone() as IAccountInfo
             };
    }

  }
}
