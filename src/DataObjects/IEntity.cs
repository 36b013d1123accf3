namespace Pegasus.Backend.Core.DataObjects
{
  /// <summary>
  /// Marks a class that the repositories can store. It declares no members.
  /// </summary>
  public interface IEntity
  {
  }
}
