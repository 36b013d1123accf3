using System;
using System.IO;

namespace Pegasus.Common.Constants
{
  public static class SystemConstants
  {
    /// <summary>
    /// The machine-wide application folder, shared by all users.
    /// </summary>
    public static readonly string CommonAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                                 "Brimerel Scientific",
                                                                 "Pegasus");
  }
}
