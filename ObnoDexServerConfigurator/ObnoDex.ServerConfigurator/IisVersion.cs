/*
 * Holds the IIS major version. IisDetection stores zero here when the registry value is absent.
 */
namespace ObnoDex.ServerConfigurator
{
  /// <summary>Версия установленного IIS (HKLM\SOFTWARE\Microsoft\InetStp\MajorVersion).</summary>
  public struct IisVersion
  {
    public readonly int Major;

    public IisVersion(int major)
    {
      Major = major;
    }
  }
}
