/*
 * Converts database engine values to and from display text held in resources, looked up under keys
 * like SupportedDatabaseEngines_BrimerelDatabase, and lists each engine's supported versions. A
 * missing resource or an unmatched text throws ArgumentOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using Pegasus.Backend.Core.Repositories.Properties;

namespace Pegasus.Backend.Core.Repositories
{
  public static class SupportedDatabaseEnginesHelpers
  {
    public static string ToDisplayString(this SupportedDatabaseEngines value)
    {
      return Resources.ResourceManager.GetString($"SupportedDatabaseEngines_{value}") ?? throw new ArgumentOutOfRangeException(nameof(value), value, null);
    }

    public static SupportedDatabaseEngines ToDatabaseEngine(this string value)
    {
      // Compares against each engine's display text, exactly and with case, and returns the first
      // match.
      foreach (SupportedDatabaseEngines enumValue in Enum.GetValues(typeof(SupportedDatabaseEngines)))
      {
        var displayValue = Resources.ResourceManager.GetString($"SupportedDatabaseEngines_{enumValue}") ?? throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null);
        if (value == displayValue)
        {
          return enumValue;
        }
      }
      throw new ArgumentOutOfRangeException(nameof(value), value, null);
    }

    public static IEnumerable<string> SupportedVersions(this SupportedDatabaseEngines engine)
    {
      var versions =  Resources.ResourceManager.GetString($"SupportedVersions_{engine}") ?? throw new ArgumentOutOfRangeException(nameof(engine), engine, null);
      // Each newline character splits on its own, and empty pieces are dropped, e.g. between
      // carriage return and line feed.
      return versions.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
    }
  }
}
