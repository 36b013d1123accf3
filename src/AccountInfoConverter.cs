using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json.Converters;

namespace Pegasus.Backend.Core.Repositories
{
  [ExcludeFromCodeCoverage]
  public class AccountInfoConverter : CustomCreationConverter<IAccountInfo>
  {
    /// <summary>
    /// Json.NET cannot create an interface, so every IAccountInfo is created as an AccountInfo. The
    /// objectType argument is ignored.
    /// </summary>
    public override IAccountInfo Create(System.Type objectType)
    {
      // This is an interface, so needs to create an instance of a concrete class which implements it.
      // For now with only one option of AccountInfo, just return a new one here.
      return new AccountInfo();
    }
  }
}
