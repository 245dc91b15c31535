/*
 * Maps the running OS version to OsVersion. Non-NT platforms and versions outside the five listed
 * cases are Unsupported.
 */
using System;

namespace ObnoDex.ServerConfigurator
{
  public static class OsDetection
  {
    /// <summary>Версия Windows по Environment.OSVersion; не Windows и Windows вне списка 2000-7 - Unsupported.</summary>
    public static OsVersion GetOsVersion()
    {
      OperatingSystem os = Environment.OSVersion;
      if (os.Platform != PlatformID.Win32NT)
      {
        return OsVersion.Unsupported;
      }
      // Major*10+Minor packs the version into one number. Version 6.1 gives 61, which is Windows7.
      // Version 10.0 gives 100 and falls to Unsupported.
      switch (os.Version.Major * 10 + os.Version.Minor)
      {
        case 50: return OsVersion.Windows2000;
        case 51: return OsVersion.WindowsXp;
        case 52: return OsVersion.Windows2003;
        case 60: return OsVersion.WindowsVista;
        case 61: return OsVersion.Windows7;
        default: return OsVersion.Unsupported;
      }
    }
  }
}
