using System;
using System.IO;
using Microsoft.Win32;

namespace ObnoDex.ServerConfigurator
{
  public static class IisDetection
  {
    /// <summary>
    /// Each member's integer value indexes FAspNetKeyNames, so members and key names must be added
    /// in the same order.
    /// </summary>
    public enum FrameworkVersion
    {
      Fx40
    }

    // Ключи HKLM\SOFTWARE\Microsoft\ASP.NET по FrameworkVersion.
    private static readonly string[] FAspNetKeyNames = {"4.0.30319.0"};

    /// <summary>Версия IIS из HKLM\SOFTWARE\Microsoft\InetStp; false, если IIS не установлен.</summary>
    public static bool TryGetIisVersion(out IisVersion version)
    {
      using (RegistryKey key = OpenLocalMachineKey(@"SOFTWARE\Microsoft\InetStp"))
      {
        object major = key == null ? null : key.GetValue("MajorVersion");
        // MajorVersion is read as a DWORD. With no key or no value, Major is 0 and the method
        // returns false.
        version = new IisVersion(major == null ? 0 : (int) major);
        return major != null;
      }
    }

    /// <summary>
    /// Throws when IIS is absent, so callers need no separate check.
    /// </summary>
    public static int NeedIisMajorVersion()
    {
      IisVersion version;
      if (!TryGetIisVersion(out version))
      {
        throw new Exception("Iis не установлен");
      }
      return version.Major;
    }

    /// <summary>Asp установлен, если в system32\inetsrv есть asp.dll (IIS 7 и выше кладёт её туда только вместе с компонентом ASP).</summary>
    public static bool IsAspRegistered()
    {
      return File.Exists(Path.Combine(Path.Combine(Environment.SystemDirectory, "inetsrv"), "asp.dll"));
    }

    /// <summary>Asp.Net данной версии установлен, если есть ключ HKLM\SOFTWARE\Microsoft\ASP.NET\&lt;версия&gt;.</summary>
    public static bool IsAspNetRegistered(FrameworkVersion version)
    {
      using (RegistryKey key = OpenLocalMachineKey(@"SOFTWARE\Microsoft\ASP.NET\" + FAspNetKeyNames[(int) version]))
      {
        return key != null;
      }
    }

    // 64-битное представление реестра и для 32-битного процесса: IIS пишет свои ключи туда.
    private static RegistryKey OpenLocalMachineKey(string name)
    {
      // A 32-bit OS has only one view, so Default is used there.
      RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
      using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
      {
        // The returned subkey is the caller's to dispose. Null means the key does not exist.
        return localMachine.OpenSubKey(name);
      }
    }
  }
}
