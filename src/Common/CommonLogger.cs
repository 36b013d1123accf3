using Microsoft.Extensions.Logging;

namespace Pegasus.Common.Utilities
{
  /// <summary>
  /// One logger factory for the whole process, writing to the console.
  /// </summary>
  public static class CommonLogger
  {
    private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder => builder.AddConsole());

    public static ILogger GetCurrent(string categoryName)
    {
      return Factory.CreateLogger(categoryName);
    }

    public static ILogger GetCurrent<T>()
    {
      return Factory.CreateLogger<T>();
    }
  }
}
